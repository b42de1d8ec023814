/*
 * Four Windows server checks. Each rates facts taken from the context's Windows data and returns
 * Server rows. BitLockerCheck yields a row for the system drive, plus one for the data drive when
 * that differs. Each row finds the matching volume and rates its encryption state, using the
 * Windows edition to choose advice. DefenderCheck rates real-time protection and the age of the
 * virus definitions, and gives way to another antivirus that is on. WindowsUpdateCheck rates the
 * days since the last installed update against 35- and 60-day thresholds. The static Evaluate and
 * For methods take every input as an argument, so they can be called without running a check.
 */
namespace CustomerPortal.Services.Security.Checks;

/// <summary>BitLocker on the system drive and on the drive with the portal's data.</summary>
public sealed class BitLockerCheck : ISecurityCheck
{
    /// <summary>
    /// There are two keys so the system and data rows stay distinct. Drive also compares against
    /// SystemKey to tell ForVolume which command set to offer.
    /// </summary>
    public const string SystemKey = "bitlocker.system";
    public const string DataKey = "bitlocker.data";

    public Task<IReadOnlyList<SecurityCheckResult>> RunAsync(SecurityCheckContext context, CancellationToken ct)
    {
        return Task.FromResult(Evaluate(context));
    }

    public static IReadOnlyList<SecurityCheckResult> Evaluate(SecurityCheckContext context)
    {
        var system = context.Host.SystemDrive;
        // The system drive row always comes first; the data drive row, when present, follows it.
        var results = new List<SecurityCheckResult> { Drive(context, SystemKey, "BitLocker on the system drive", system) };

        // The portal's data normally lives where Windows is: then this row would add nothing
        var data = context.Host.DataDrive;
        // Letters compare ignoring case, so c: and C: are one drive and give a single row. A null
        // data drive also gives only the system row.
        if (data is not null && !data.Equals(system, StringComparison.OrdinalIgnoreCase))
        {
            results.Add(Drive(context, DataKey, "BitLocker on the drive with the portal's data", data));
        }

        return results;
    }

    private static SecurityCheckResult Drive(SecurityCheckContext context, string key, string title, string drive)
    {
        // The selector takes the volume whose letter matches the drive, ignoring case; a missing
        // volume list yields null for FromWindows to handle. The edition comes from the same fact
        // set when it has one, else from the edition that Pick finds.
        return CheckHelpers.FromWindows(
            context,
            key,
            SecurityGroup.Server,
            title,
            facts => facts.Volumes?.FirstOrDefault(v => v.Letter.Equals(drive, StringComparison.OrdinalIgnoreCase)),
            ["bitlockerWmi", "bitlockerShell"],
            (volume, from) => ForVolume(key, title, volume, drive, from.Edition ?? context.Windows.Pick(f => f.Edition)?.Facts, systemDrive: key == SystemKey));
    }

    /// <summary>
    /// Maps one volume's state to a row. systemDrive picks the command set for the off case. On the
    /// system drive the commands add a recovery password, enable BitLocker with the TPM, and print
    /// the recovery key. On other drives they use a recovery password with auto-unlock instead.
    /// </summary>
    public static SecurityCheckResult ForVolume(
        string key, string title, VolumeFacts volume, string drive, EditionFacts? edition, bool systemDrive)
    {
        var more = "https://support.microsoft.com/windows/turn-on-device-encryption-0c453637-bc88-5f74-5105-741561aae838";
        // Every row from this method links to the help page in more; branches add Steps or a
        // Command with a with expression.
        SecurityCheckResult Line(SecurityLevel level, SecurityText status) =>
            new(key, SecurityGroup.Server, title, level, status) { MoreHref = more };

        // On, Encrypting, Suspended and Unknown each have their own arm, and the last arm catches
        // every other state, including Decrypting. On Windows Home that arm is Critical with
        // device encryption steps and no command. Elsewhere it is Critical with BitLocker steps
        // and PowerShell commands. For Encrypting, a percent of 42.6 is rounded to 43 and printed
        // in the invariant culture.
        return volume.State switch
        {
            BitLockerState.On =>
                Line(SecurityLevel.Ok, new SecurityText("BitLocker is on for drive {0}, so a stolen disk can't be read.", drive)),

            BitLockerState.Encrypting => Line(SecurityLevel.Warning,
                volume.Percent is { } percent
                    ? new SecurityText("BitLocker is encrypting {0} ({1} % done).", drive, Math.Round(percent).ToString(System.Globalization.CultureInfo.InvariantCulture))
                    : new SecurityText("BitLocker is encrypting {0}.", drive)) with
            {
                Steps = ["Nothing to do: leave the PC on until it is done. This page turns green by itself."],
            },

            BitLockerState.Suspended => Line(SecurityLevel.Warning,
                new SecurityText("BitLocker on drive {0} is suspended: the disk is encrypted, but the key is readable, for example after an update of the BIOS.", drive)) with
            {
                Steps =
                [
                    new SecurityText("Resume it: Start > type \"Manage BitLocker\" > \"Resume protection\" at {0}. Or run the command below in PowerShell as administrator.", drive),
                ],
                Command = $"Resume-BitLocker -MountPoint \"{drive}\"",
            },

            BitLockerState.Unknown => Line(SecurityLevel.Unknown,
                new SecurityText("Can't be determined: Windows did not say whether BitLocker is on for {0}.", drive)) with
            {
                Steps = ["Look yourself: Start > type \"Manage BitLocker\"."],
            },

            _ => edition?.IsHome == true
                ? Line(SecurityLevel.Critical,
                        new SecurityText("{0} is not encrypted. This PC has Windows Home, which has no BitLocker.", drive)) with
                {
                    Steps =
                    [
                        "Turn on Device encryption if Windows offers it: Start > Settings > Privacy & security > Device encryption.",
                        "No Device encryption there? Upgrade to Windows Pro (Start > Settings > System > Activation) and then turn on BitLocker.",
                        "Keep the recovery key outside this PC (for example in your Microsoft account, or on paper in the safe).",
                    ],
                }
                : Line(SecurityLevel.Critical,
                        volume.State == BitLockerState.Decrypting
                            ? new SecurityText("BitLocker is being turned off for drive {0}; the disk is being decrypted.", drive)
                            : new SecurityText("BitLocker is off for drive {0}, so whoever takes the disk can read the portal's data.", drive)) with
                {
                    Steps = BitLockerSteps(drive, edition?.IsServer == true),
                    Command = systemDrive
                        ? $"Add-BitLockerKeyProtector -MountPoint \"{drive}\" -RecoveryPasswordProtector\n" +
                          $"Enable-BitLocker -MountPoint \"{drive}\" -EncryptionMethod XtsAes256 -UsedSpaceOnly -TpmProtector\n" +
                          $"(Get-BitLockerVolume -MountPoint \"{drive}\").KeyProtector | Where-Object KeyProtectorType -eq RecoveryPassword | Format-List KeyProtectorId, RecoveryPassword"
                        : $"Enable-BitLocker -MountPoint \"{drive}\" -EncryptionMethod XtsAes256 -UsedSpaceOnly -RecoveryPasswordProtector\n" +
                          $"Enable-BitLockerAutoUnlock -MountPoint \"{drive}\"\n" +
                          $"(Get-BitLockerVolume -MountPoint \"{drive}\").KeyProtector | Where-Object KeyProtectorType -eq RecoveryPassword | Format-List KeyProtectorId, RecoveryPassword",
                },
        };
    }

    /// <summary>
    /// Builds the manual steps. On Windows Server the feature install step is inserted at index 0,
    /// ahead of the Manage BitLocker step, giving four steps instead of three. The last step points
    /// at the commands set in ForVolume.
    /// </summary>
    private static List<SecurityText> BitLockerSteps(string drive, bool server)
    {
        var steps = new List<SecurityText>();
        steps.Add(new SecurityText("Turn on BitLocker: Start > type \"Manage BitLocker\" > \"Turn on BitLocker\" at {0}.", drive));
        if (server)
        {
            steps.Insert(0, "On Windows Server, first add the BitLocker feature: Install-WindowsFeature BitLocker -IncludeAllSubFeature -IncludeManagementTools -Restart");
        }

        steps.Add("Keep the recovery key outside this PC (for example in your Microsoft account, or on paper in the safe).");
        steps.Add("Or use the PowerShell commands below (as administrator). The last line shows the recovery key to write down.");
        return steps;
    }
}

/// <summary>Microsoft Defender's virus scanner: running at all, and its definitions fresh.</summary>
public sealed class DefenderCheck : ISecurityCheck
{
    public const string Key = "defender";
    private const string Title = "Virus scanner";

    /// <summary>
    /// Definitions older than 3 days give Warning, and older than 10 days Critical. Both
    /// comparisons are strict, so exactly 3 days old is still Ok.
    /// </summary>
    public static readonly TimeSpan DefinitionsOldAfter = TimeSpan.FromDays(3);
    public static readonly TimeSpan DefinitionsVeryOldAfter = TimeSpan.FromDays(10);

    public Task<IReadOnlyList<SecurityCheckResult>> RunAsync(SecurityCheckContext context, CancellationToken ct)
    {
        return Task.FromResult<IReadOnlyList<SecurityCheckResult>>([Evaluate(context)]);
    }

    public static SecurityCheckResult Evaluate(SecurityCheckContext context)
    {
        // Another antivirus that is on makes Microsoft Defender step aside: that is healthy
        var other = context.Windows.Pick(f => f.Antivirus?.FirstOrDefault(a => !a.IsDefender && a.IsOn));
        var result = CheckHelpers.FromWindows(
            context,
            Key,
            SecurityGroup.Server,
            Title,
            f => f.Defender,
            [Key],
            (defender, _) => ForDefender(defender, other?.Facts, context.Now));
        // If the Defender facts gave Unknown on Windows but another antivirus is on, the row
        // becomes Ok for that product, stamped with its own collection time and source. Off
        // Windows, the Unknown row stays.
        return result.Level == SecurityLevel.Unknown && context.Windows.IsWindows && other is { } from
            ? Ok(from.Facts) with { CheckedAt = from.Item2.CollectedAt, Source = from.Item2.Source }
            : result;
    }

    private static SecurityCheckResult Ok(AntivirusFacts other) =>
        new(Key, SecurityGroup.Server, Title, SecurityLevel.Ok,
            new SecurityText("{0} protects this PC (Microsoft Defender steps aside).", other.Name));

    /// <summary>
    /// The order matters. A passive or disabled Defender with another product present is Ok. After
    /// that, real-time protection or antivirus being off is Critical, a missing definitions date is
    /// Warning, and then age decides.
    /// </summary>
    public static SecurityCheckResult ForDefender(DefenderFacts defender, AntivirusFacts? other, DateTimeOffset now)
    {
        if ((defender.Passive || !defender.AntivirusEnabled) && other is not null)
        {
            return Ok(other);
        }

        if (!defender.RealTimeProtectionEnabled || !defender.AntivirusEnabled)
        {
            return new SecurityCheckResult(Key, SecurityGroup.Server, Title, SecurityLevel.Critical,
                "Microsoft Defender's real-time protection is off: new files are not checked for viruses.")
            {
                Steps =
                [
                    "Turn it on: Start > Windows Security > Virus & threat protection > Manage settings > Real-time protection: On.",
                    "Or run the command below in PowerShell as administrator.",
                ],
                Command = "Set-MpPreference -DisableRealtimeMonitoring $false",
                Page = "/Admin/SecurityAlerts/Index",
                PageLabel = "Settings > Security alerts",
            };
        }

        if (defender.SignaturesUpdated is not { } updated)
        {
            return new SecurityCheckResult(Key, SecurityGroup.Server, Title, SecurityLevel.Warning,
                "Microsoft Defender's real-time protection is on, but the date of its virus definitions is unknown.")
            {
                Steps = ["Update them: Start > Windows Security > Virus & threat protection > Protection updates > Check for updates."],
                Command = "Update-MpSignature",
            };
        }

        // age is the exact elapsed time. Definitions 5 days old pass 3 but not 10, giving Warning,
        // while 12 days gives Critical. The day count shown comes from CheckHelpers.DaysSince.
        var age = now - updated;
        if (age > DefinitionsOldAfter)
        {
            return new SecurityCheckResult(Key, SecurityGroup.Server, Title,
                age > DefinitionsVeryOldAfter ? SecurityLevel.Critical : SecurityLevel.Warning,
                new SecurityText("Microsoft Defender is on, but its virus definitions are {0} days old (from {1}).",
                    CheckHelpers.Number(CheckHelpers.DaysSince(updated, now)), CheckHelpers.Day(updated)))
            {
                Steps =
                [
                    "Update them: Start > Windows Security > Virus & threat protection > Protection updates > Check for updates. Or run the command below.",
                    "Still old tomorrow? Check that Windows Update works (see Windows updates).",
                ],
                Command = "Update-MpSignature",
            };
        }

        return new SecurityCheckResult(Key, SecurityGroup.Server, Title, SecurityLevel.Ok,
            new SecurityText("Microsoft Defender is on and its virus definitions are recent ({0}).", CheckHelpers.Day(updated)));
    }
}

/// <summary>Windows updates: how long ago the last one was installed.</summary>
public sealed class WindowsUpdateCheck : ISecurityCheck
{
    public const string Key = "windows-update";
    private const string Title = "Windows updates";

    /// <summary>Microsoft's security patches come out every month.</summary>
    public const int WarnAfterDays = 35;
    /// <summary>
    /// Under 35 days is Ok, 35 to 59 days is Warning, and 60 or more is Critical. Unlike the
    /// Defender thresholds, these bounds are inclusive.
    /// </summary>
    public const int CriticalAfterDays = 60;

    public Task<IReadOnlyList<SecurityCheckResult>> RunAsync(SecurityCheckContext context, CancellationToken ct)
    {
        return Task.FromResult<IReadOnlyList<SecurityCheckResult>>([Evaluate(context)]);
    }

    public static SecurityCheckResult Evaluate(SecurityCheckContext context)
    {
        // The selector offers a LastUpdate only when it has an InstalledOn date, which is what the
        // callback's ! relies on. Without a date, the row is left to FromWindows.
        return CheckHelpers.FromWindows(
            context,
            Key,
            SecurityGroup.Server,
            Title,
            f => f.LastUpdate?.InstalledOn is not null ? f.LastUpdate : null,
            ["updates"],
            (update, _) => ForLastUpdate(update.InstalledOn!.Value, update.Id, context.Now));
    }

    public static SecurityCheckResult ForLastUpdate(DateTimeOffset installed, string? id, DateTimeOffset now)
    {
        // With days from CheckHelpers.DaysSince, 10 days gives Ok with the update id (or ? when
        // there is none), 40 gives Warning and 61 gives Critical.
        var days = CheckHelpers.DaysSince(installed, now);
        if (days < WarnAfterDays)
        {
            return new SecurityCheckResult(Key, SecurityGroup.Server, Title, SecurityLevel.Ok,
                new SecurityText("The last Windows update was installed on {0} ({1}).", CheckHelpers.Day(installed), id ?? "?"));
        }

        return new SecurityCheckResult(
            Key,
            SecurityGroup.Server,
            Title,
            days >= CriticalAfterDays ? SecurityLevel.Critical : SecurityLevel.Warning,
            new SecurityText("The last Windows update was installed {0} days ago ({1}). Microsoft releases security updates every month.", CheckHelpers.Number(days), CheckHelpers.Day(installed)))
        {
            Steps =
            [
                "Start > Settings > Windows Update > Check for updates, and install what it finds.",
                "Restart the PC when Windows asks for it, outside office hours (the portal starts again by itself).",
                "Updates paused or managed by your IT supplier? Ask them to check this PC.",
            ],
        };
    }
}
