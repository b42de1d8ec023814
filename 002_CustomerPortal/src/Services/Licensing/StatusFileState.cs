namespace CustomerPortal.Services.Licensing;

/// <summary>
/// The recorded licence status of this portal, and the restriction it implies for a licence.
///
/// <para>Restriction is computed from the record, never stored: dated entries, an administrator
/// unlock and the offline clock together decide what a read returns.</para>
/// </summary>
public sealed record StatusFileState(
    DateTimeOffset? LastAttemptUtc,
    DateTimeOffset? LastSuccessUtc,
    string? LastError,
    DateTimeOffset? Issued,
    IReadOnlyList<StatusEntry> Entries,
    UnlockGrant? Unlock,
    RestrictionLevel RecordedLevel = RestrictionLevel.None)
{
    public static readonly StatusFileState Empty =
        new(null, null, null, null, [], null, RestrictionLevel.None);

    public DateTimeOffset? LastAttemptUtc { get; init; } = LastAttemptUtc;
    public DateTimeOffset? LastSuccessUtc { get; init; } = LastSuccessUtc;
    public string? LastError { get; init; } = LastError;
    public DateTimeOffset? Issued { get; init; } = Issued;
    public IReadOnlyList<StatusEntry> Entries { get; init; } = Entries;
    public UnlockGrant? Unlock { get; init; } = Unlock;
    public RestrictionLevel RecordedLevel { get; init; } = RecordedLevel;

    /// <summary>Whether the most recent attempt failed.</summary>
    [System.Text.Json.Serialization.JsonIgnore] public bool LastFailed => LastError is not null;

    /// <summary>The last successful confirmation of the licence.</summary>
    public DateTimeOffset? LastGoodCheckUtc { get; init; }
    /// <summary>When the current run of failed attempts began.</summary>
    public DateTimeOffset? OfflineClockStartUtc { get; init; }
    /// <summary>Extends the offline window so that it does not end before this point.</summary>
    public DateTimeOffset? OfflineGraceUntilUtc { get; init; }
    /// <summary>The activation codes this portal has acknowledged.</summary>
    public IReadOnlyList<string> UsedUnlockCodes { get; init; } = [];
    /// <summary>Whether the record marks the portal as offline.</summary>
    public bool RecordedOffline { get; init; }

    /// <summary>
    /// The offline check for a licence; null when no licence is given or no alert is due yet.
    /// </summary>
    public OfflineCheck? Offline(Guid? licenseId, DateTimeOffset now)
        => licenseId is { } _ ? OfflineIfLicensed(now) : null;

    /// <summary>
    /// The offline window computed from the record alone: a warning after two weeks without a
    /// successful check, a restriction after four.
    /// </summary>
    public OfflineCheck? OfflineIfLicensed(DateTimeOffset now)
    {
        // With no failed run recorded there is nothing to time, however old the last good check
        // is.
        if (OfflineClockStartUtc is not { } start)
        {
            return null;
        }

        var duration = TimeSpan.FromDays(28);
        // The window counts from the later of the run's start and the last good check, so a
        // success after the failures began restarts it.
        var latest = LastGoodCheckUtc is { } g && g > start ? g : start;
        // Grace moves the window start to 28 days before the grace end when that is later.
        // Example: with latest on day 0 and grace until day 40, until is day 12, so the warning
        // starts on day 26 and the restriction on day 40.
        var until = OfflineGraceUntilUtc is { } u && u - duration > latest ? u - duration : latest;
        var elapsed = now - until;
        if (elapsed < TimeSpan.FromDays(14))
        {
            return null;
        }

        var restricted = elapsed >= duration;
        return new OfflineCheck(
            restricted ? RestrictionLevel.Restricted : RestrictionLevel.Warning,
            (int)Math.Floor((now - latest).TotalDays),
            restricted ? 0 : (int)Math.Ceiling((until + duration - now).TotalDays),
            LastGoodCheckUtc);
    }

    /// <summary>
    /// Combines the dated restriction with the offline window and keeps the offline check on the
    /// result so the banner can show it.
    /// </summary>
    public Restriction For(Guid? licenseId, DateOnly today, DateTimeOffset now)
    {
        var byDate = For(licenseId, today);
        var offline = Offline(licenseId, now);
        if (offline is null)
        {
            return byDate;
        }

        // A date-based restriction explains itself exactly, so it wins. A failure with time left in
        // it is not a restriction: carrying it on NONE just leaves the banner to the window and
        // cannot turn anything away. One at its end restricts, whatever the record recorded,
        // because the licence no longer qualifies.
        return byDate.IsRestricted || !offline.IsRestricted
            ? byDate with { Offline = offline }
            : new Restriction(RestrictionLevel.Restricted)
            {
                Cause = RestrictionCause.LicenseCheck,
                Offline = offline,
            };
    }

    public Restriction For(Guid? licenseId, DateOnly today)
    {
        // Without a licence nothing restricts, even if the record has entries.
        if (licenseId is not { } id)
        {
            return Restriction.None;
        }

        // Only the first entry for a licence counts, and later duplicates are ignored.
        var entry = Entries.FirstOrDefault(e => e.LicenseId == id);
        if (entry is null)
        {
            return Restriction.None;
        }

        // An unlock issued no earlier than the record lifts the restriction but keeps the
        // entry's date and reason.
        if (Unlock is { } u && u.LicenseId == id && (Issued is { } issued ? u.Issued >= issued : true))
        {
            return new Restriction(RestrictionLevel.None, entry.From, entry.Reason, AdminUnlocked: true);
        }

        // An entry's own date restricts from that day on, and the warning only runs in the
        // fourteen days before it.
        if (today >= entry.From)
        {
            return new Restriction(RestrictionLevel.Restricted, entry.From, entry.Reason);
        }

        return today >= entry.From.AddDays(-14)
            ? new Restriction(RestrictionLevel.Warning, entry.From, entry.Reason)
            : Restriction.None;
    }
}
