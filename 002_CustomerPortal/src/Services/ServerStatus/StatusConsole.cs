/*
 * Renders a server dashboard as plain console text and runs a small command loop around it.
 * RunAsync calls the supplied build delegate on each pass and hands the result to Write. Unless
 * once is set, it then reads one line: Q or end of input returns, T resets a staff member's
 * two-factor sign-in through IStatusActions, and anything else simply redraws. Write prints fixed
 * sections in a set order and leaves out the lines whose data is null or empty. The static path
 * helpers produce the command shown in WriteHelp, and every label goes through the injected
 * localizer.
 */
using System.Diagnostics;
using System.Globalization;
using Microsoft.Extensions.Localization;

namespace CustomerPortal.Services.ServerStatus;

/// <summary>
/// The <c>status</c> command: the server's dashboard as text in the console, for whoever is at the
/// server when the web pages can't be reached. Shown once, or until it is left, with a key to look
/// again and one to reset an administrator's two-factor sign-in.
/// </summary>
public sealed class StatusConsole(IStringLocalizer<SharedResource> L)
{
    /// <summary>The program that runs the portal: the portal's own executable, or the dotnet host.</summary>
    public static string ProgramPath() => Environment.ProcessPath ?? Process.GetCurrentProcess().MainModule?.FileName ?? "CustomerPortal";

    /// <summary>Whether the program is started through the dotnet host, which then needs the portal's assembly first.</summary>
    public static bool RunsThroughDotnet() =>
        Path.GetFileNameWithoutExtension(ProgramPath()).Equals("dotnet", StringComparison.OrdinalIgnoreCase);

    /// <summary>How to start the portal's program, as a person types it.</summary>
    public static string ShownProgramPath() =>
        RunsThroughDotnet() ? $"{ProgramPath()} {typeof(StatusConsole).Assembly.Location}" : ProgramPath();

    public void WriteHelp(TextWriter output)
    {
        // The prefix is worked out once so every help line shows the same start command, including
        // the assembly path when the dotnet host runs the portal.
        var program = ShownProgramPath();
        output.WriteLine(L["Commands of the portal on this server:"]);
        // The command texts are padded with literal spaces so the localized descriptions start in
        // about one column; a changed command text needs its padding adjusted.
        output.WriteLine($"  {program} status            " + L["the server's state, until you leave it with Q"]);
        output.WriteLine($"  {program} status --once     " + L["the server's state, once"]);
        output.WriteLine($"  {program} reset-two-factor <email>  " + L["lets a staff member set up the authenticator app again"]);
        output.WriteLine($"  {program} admin-networks off        " + L["switches off \"admin only from these networks\""]);
        output.WriteLine($"  {program} manual-export <folder>    " + L["writes the manual as web pages into a folder"]);
        output.WriteLine($"  {program} help              " + L["this list"]);
    }

    /// <summary>Shows the dashboard; interactively, R looks again, T resets two-factor sign-in and Q leaves.</summary>
    public async Task RunAsync(Func<Task<StatusDashboard>> build, TextReader input, TextWriter output,
        IStatusActions actions, bool once, CancellationToken ct)
    {
        // Each pass rebuilds the dashboard from the delegate, so R needs no handling of its own:
        // it falls through to the next iteration.
        while (true)
        {
            Write(await build(), output);
            // With once set, nothing is read from the input, so a caller without a keyboard never
            // waits on it.
            if (once)
                return;

            output.WriteLine();
            output.WriteLine(L["[R] look again   [T] reset two-factor sign-in   [Q] leave"]);
            // ReadLineAsync gives null at end of input; trimming and upper-casing make " q" and
            // "Q" the same choice.
            var choice = (await input.ReadLineAsync(ct))?.Trim().ToUpperInvariant();
            // An ended input counts as Q, so a closed or redirected stdin leaves the loop instead
            // of redrawing forever.
            if (choice is null or "Q")
                return;
            if (choice != "T")
                continue;

            // Elevation is checked before any email address is asked for; without it the message
            // is shown and the dashboard redraws.
            if (!actions.IsElevated)
            {
                output.WriteLine(L["Run this in PowerShell opened as administrator on the web PC."]);
                continue;
            }

            output.Write(L["Email address of the staff member: "]);
            var email = (await input.ReadLineAsync(ct))?.Trim();
            // An empty answer drops the reset and redraws; a null one (input ended) also lands
            // here, and the next read then returns null and leaves.
            if (string.IsNullOrEmpty(email))
                continue;
            // The action gives an exit code and a message; the message is always printed, and a
            // non-zero code adds the localized failure line.
            var (code, text) = await actions.ResetTwoFactorAsync(email, ct);
            output.WriteLine(text);
            if (code != 0)
                output.WriteLine(L["The reset did not succeed (code {0}).", code]);
        }
    }

    public void Write(StatusDashboard d, TextWriter output)
    {
        // Times are converted to the server's local zone and current culture; a missing time shows
        // as "-".
        string When(DateTimeOffset? at) => at is { } t
            ? TimeZoneInfo.ConvertTime(t, TimeZoneInfo.Local).ToString("d MMM yyyy HH:mm", CultureInfo.CurrentCulture)
            : "-";
        // Bytes become megabytes with one decimal, e.g. 5,242,880 gives "5.0 MB"; null gives "-".
        string Size(long? bytes) => bytes is { } b ? (b / 1024d / 1024d).ToString("0.0", CultureInfo.CurrentCulture) + " MB" : "-";
        // Labels are left-aligned in 28 characters so the values form a column; a longer label
        // pushes its value right.
        void Line(string label, object? value) => output.WriteLine($"  {label,-28} {value}");

        output.WriteLine(L["Customer portal on {0} - {1}", d.MachineName, When(d.Now)]);
        output.WriteLine();
        output.WriteLine(L["Program"]);
        Line(L["Version"], d.Version);
        Line(".NET", d.RuntimeVersion);
        // The update line appears only when checking is enabled, advice exists and the level is
        // not up to date; a security update gets its own wording.
        if (d.Updates is { Enabled: true, Advice: { } advice } && advice.Level != Updates.UpdateLevel.UpToDate)
            Line(L["Update"], advice.Level == Updates.UpdateLevel.SecurityUpdate
                ? L["security update: version {0}", advice.LatestVersion]
                : L["version {0} is available", advice.LatestVersion]);
        Line(L["Program path"], d.ProgramPath);
        Line(L["Data folder"], d.DataDirectory);
        Line(L["Database"], $"{d.DatabasePath} ({Size(d.DatabaseBytes)})");
        // DatabaseError is used as a localizer key, so a text without a resource shows as itself.
        if (d.DatabaseError is not null)
            Line("", "⚠ " + L[d.DatabaseError]);
        Line(L["Portal service"], d.PortalService);
        Line(L["Caddy service"], d.CaddyService);
        if (d.PublicBaseUrl is not null)
            Line(L["Address"], d.PublicBaseUrl);
        // A working health check shows its time in whole milliseconds; a failed one shows the
        // error, or the answer when there is no error.
        if (d.Live is { } live)
            Line(L["Answers on /health"], live.Ok ? $"ok ({live.Took?.TotalMilliseconds:0} ms)" : "⚠ " + (live.Error ?? live.Answer));
        if (d.Disk is { } disk)
            Line(L["Free disk space"], $"{disk.Drive}: {disk.FreeBytes / 1024d / 1024d / 1024d:0.0} GB ({disk.FreePercent:0}%)");

        output.WriteLine();
        output.WriteLine(L["Backups"]);
        Line(L["Nightly copy"], d.LatestLocalBackup is { } local ? $"{When(local.WrittenAt)} ({Size(local.Bytes)})" : L["none yet"]);
        Line(L["Off-site backup"], d.OffsiteEnabled ? d.OffsiteDestinations : L["off"]);
        // A destination counts as failing when it has an error and its last failure is at or after
        // its last success; with no success yet, the comparison is against the minimum time, so
        // any dated failure wins.
        foreach (var offsite in d.Offsite)
            Line("  " + offsite.Destination, offsite.LastError is not null && offsite.LastFailureUtc >= offsite.LastSuccessUtc.GetValueOrDefault()
                ? "⚠ " + offsite.LastError
                : $"{When(offsite.LastSuccessUtc)} {offsite.LastSuccessFile}");
        if (d.RestoreTest is { } test)
            Line(L["Restore test"], $"{When(test.AtUtc)} {(test.Ok ? "ok" : "⚠ " + test.Summary)}");

        output.WriteLine();
        output.WriteLine(L["Staff accounts"]);
        // Role comes first and then only the flags that apply, since nulls are dropped before
        // joining: an inactive owner without two-factor reads "owner, inactive, no two-factor
        // sign-in".
        foreach (var staff in d.Staff)
            Line(staff.Email, string.Join(", ", new[]
            {
                staff.IsOwner ? L["owner"].Value : L["staff"].Value,
                staff.Active ? null : L["inactive"].Value,
                staff.TwoFactor ? null : L["no two-factor sign-in"].Value,
                staff.LockedOut ? L["locked out"].Value : null,
            }.Where(s => s is not null)));
        if (d.Counts is { } counts)
        {
            output.WriteLine();
            // The total is the sum of both kinds: 12 business and 30 private clients give "42
            // (business 12, private 30)".
            Line(L["Clients"], $"{counts.BusinessClients + counts.PrivateClients} ({L["business"]} {counts.BusinessClients}, {L["private"]} {counts.PrivateClients})");
            Line(L["Persons"], counts.Persons);
            Line(L["Emails waiting / failed"], $"{counts.MailsWaiting} / {counts.MailsFailed}");
        }

        if (d.License is { } license)
            Line(L["Licence"], $"{license.Status} {license.Problem}");
        // Expiry and log names are localized as keys, like DatabaseError.
        foreach (var expiry in d.Expiries)
            Line(L[expiry.Name], When(expiry.At));
        if (d.Logs.Count > 0)
        {
            output.WriteLine();
            output.WriteLine(L["Logs"]);
            foreach (var log in d.Logs)
                Line(L[log.Name], log.Exists ? $"{log.Path} ({When(log.ChangedAt)})" : L["none"]);
        }

        // Problems are printed as given, without localization, at the very end of the output.
        if (d.Problems.Count > 0)
        {
            output.WriteLine();
            output.WriteLine(L["Problems"]);
            foreach (var problem in d.Problems)
                output.WriteLine("  ⚠ " + problem);
        }
    }
}
