using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace CustomerPortal.Services.Kvk.Dataservice;

/// <summary>
/// Represents the KvKInschrijving complex type.
/// </summary>
public sealed record KvkInschrijving
{
    /// <summary>
    /// A date in combination with a time in YYYYMMDDHHMMSS format.
    /// </summary>
    public string Peilmoment { get; init; }

    public List<KvkMelding> Meldingen { get; init; } = new();

    public bool HasProduct { get; init; }

    public string KvkNumber { get; init; }

    public string Name { get; init; }

    public KvkDate RegisteredSince { get; init; }

    public KvkDate RegisteredUntil { get; init; }

    public bool? NonMailing { get; init; }

    public List<string> TradeNames { get; init; } = new();

    public List<KvkDsSbi> Activities { get; init; } = new();

    public int? FullTime { get; init; }

    public int? PartTime { get; init; }

    public int? Employees { get; init; }

    public KvkDate EnterpriseSince { get; init; }

    public KvkDsAddress VisitingAddress { get; init; }

    public KvkDsAddress PostalAddress { get; init; }

    /// <summary>
    /// Defaults to KvkContact.Empty rather than null, so readers need no null check unless a caller
    /// sets null explicitly.
    /// </summary>
    public KvkDsContact Contact { get; init; } = KvkDsContact.Empty;

    public List<KvkDsBranch> Branches { get; init; } = new();

    public KvkDsPerson Owner { get; init; }

    public string Rsin { get; init; }

    public KvkCode LegalForm { get; init; }

    public string PersonLegalForm { get; init; }

    public string ExtendedLegalForm { get; init; }

    public string StatutoryName { get; init; }

    public string StatutorySeat { get; init; }

    public KvkDate DeedDate { get; init; }

    public KvkDate FoundedDate { get; init; }

    public KvkDate FirstRegistration { get; init; }

    public KvkDate LastStatutesChange { get; init; }

    public KvkCode Structure { get; init; }

    public KvkDsCapital AuthorisedCapital { get; init; }

    public KvkDsCapital IssuedCapital { get; init; }

    public KvkDsCapital PaidUpCapital { get; init; }

    public List<KvkDsFunction> Functions { get; init; } = new();

    public KvkNode Tree { get; init; }

    /// <summary>
    /// Picks the branch flagged as main; when none is flagged, falls back to the first branch in
    /// list order. Yields null only when Branches is empty.
    /// </summary>
    public KvkDsBranch MainBranch =>
        Branches.FirstOrDefault(b => b.IsMain) ?? Branches.FirstOrDefault();

    /// <summary>
    /// Date part of Peilmoment, or null when the value is absent, shorter than eight characters or
    /// not a valid calendar date.
    /// </summary>
    public DateOnly? PeilDate
    {
        get
        {
            var moment = Peilmoment;
            // Only the first eight characters (yyyyMMdd) are parsed, so the time part is ignored
            // and never causes a failure. For example, "20240131153000" gives 31 January 2024. The
            // invariant culture keeps the parse independent of server locale.
            if (moment == null || moment.Length < 8 ||
                !DateOnly.TryParseExact(moment.Substring(0, 8), "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
            {
                return null;
            }
            return date;
        }
    }
}
