/*
 * Holds one registration record for a company: identity, dates, addresses, activities, capital,
 * officers and branches, all as settable properties. Collection properties start as empty lists
 * and Contact starts as KvkDsContact.Empty, so a fresh instance has no null lists. Two read-only
 * members derive values: the main branch from Branches, and a date from Peilmoment.
 */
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
    public string Peilmoment { get; set; }

    /// <summary>
    /// Meldingen, TradeNames, Activities, Branches and Functions all begin as empty lists rather
    /// than null, though a setter can still replace them.
    /// </summary>
    public List<KvkMelding> Meldingen { get; set; } = new();

    public bool HasProduct { get; set; }

    public string KvkNumber { get; set; }

    public string Name { get; set; }

    public KvkDate RegisteredSince { get; set; }

    public KvkDate RegisteredUntil { get; set; }

    public bool? NonMailing { get; set; }

    public List<string> TradeNames { get; set; } = new();

    public List<KvkDsSbi> Activities { get; set; } = new();

    public int? FullTime { get; set; }

    public int? PartTime { get; set; }

    public int? Employees { get; set; }

    public KvkDate EnterpriseSince { get; set; }

    public KvkDsAddress VisitingAddress { get; set; }

    public KvkDsAddress PostalAddress { get; set; }

    public KvkDsContact Contact { get; set; } = KvkDsContact.Empty;

    public List<KvkDsBranch> Branches { get; set; } = new();

    public KvkDsPerson Owner { get; set; }

    public string Rsin { get; set; }

    public KvkCode LegalForm { get; set; }

    public string PersonLegalForm { get; set; }

    public string ExtendedLegalForm { get; set; }

    public string StatutoryName { get; set; }

    public string StatutorySeat { get; set; }

    public KvkDate DeedDate { get; set; }

    public KvkDate FoundedDate { get; set; }

    public KvkDate FirstRegistration { get; set; }

    public KvkDate LastStatutesChange { get; set; }

    public KvkCode Structure { get; set; }

    public KvkDsCapital AuthorisedCapital { get; set; }

    public KvkDsCapital IssuedCapital { get; set; }

    public KvkDsCapital PaidUpCapital { get; set; }

    public List<KvkDsFunction> Functions { get; set; } = new();

    public KvkNode Tree { get; set; }

    /// <summary>
    /// Prefers the first branch flagged IsMain; with no flagged branch it falls back to the first
    /// branch, and an empty Branches list gives null.
    /// </summary>
    public KvkDsBranch MainBranch =>
        Branches.FirstOrDefault(b => b.IsMain) ?? Branches.FirstOrDefault();

    public DateOnly? PeilDate
    {
        get
        {
            var moment = Peilmoment;
            // Only the first eight characters are parsed as yyyyMMdd with the invariant culture,
            // so the time part is ignored and never checked. A null value, one shorter than eight
            // characters, or an impossible day such as month 13 gives null.
            if (moment == null || moment.Length < 8 ||
                !DateOnly.TryParseExact(moment.Substring(0, 8), "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
            {
                return null;
            }
            return date;
        }
    }
}
