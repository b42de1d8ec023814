/*
 * Converts a decoded KvK inschrijving into the portal's KvkExtract, made of a person list, a
 * company block and the branches still open on a given day. ToExtract drives the conversion. It
 * calls Entry for a natural-person owner and for each current "heeft" function, and RoleOf and
 * AuthorityOf classify each function by its Dutch kind and text. Address and Text normalise
 * addresses and capital amounts. The caller's "today" decides which functions and branches count
 * as ended, and it is also the extract date when the inschrijving has no peil date.
 */
using CustomerPortal.Services.Companies;
using CustomerPortal.Services.Persons;

namespace CustomerPortal.Services.Kvk.Dataservice;

/// <summary>
/// Maps the decoded inschrijving onto the application's own company/person
/// model (<see cref="KvkExtract"/>). KvK's function vocabulary becomes
/// <see cref="ExtractRole"/>/<see cref="ExtractAuthority"/> here.
/// </summary>
public static class KvkInschrijvingExtract
{
    /// <summary>
    /// Stamped on each extract that ToExtract builds, as its SourceName.
    /// </summary>
    public const string SourceName = "KVK Dataservice";

    /// <summary>
    /// The result depends on the day passed in. Functions are dropped when f.Ended(today) is true.
    /// Branches are kept when they have no Until date or when until &gt;= today, so a branch ending
    /// today still appears.
    /// </summary>
    public static KvkExtract ToExtract(KvkInschrijving x, DateOnly today)
    {
        var persons = new List<KvkExtractEntry>();

        // An organisation owner gets no person entry here. A natural-person owner is added as
        // Owner under the heading "Eigenaar" with no function, so AuthorityOf gives it Unknown.
        if (x.Owner is { Kind: KvkPersonKind.NaturalPerson } c)
            persons.Add(Entry(ExtractRole.Owner, "Eigenaar", c, f: null));

        // Only functions with relation "heeft" that name a person pass this filter, and the
        // Person! below relies on it.
        foreach (var f in x.Functions.Where(f => !f.Ended(today) && f.Person is not null && f.Relation == "heeft"))
        {
            var role = RoleOf(f);
            // The heading is the function's text when present, otherwise its kind, for example
            // "bestuursfunctie".
            persons.Add(Entry(role, f.Function?.Text ?? f.Kind, f.Person!, f));
        }

        var main  = x.MainBranch;
        // CompanyName falls back from statutory name to the owner's full name, then to the
        // inschrijving's name. Inside Company, StatutoryName is filled only for an organisation
        // owner that is not a partnership, and Name only for a partnership, so at most one of the
        // two is set. StartDate prefers EnterpriseSince over RegisteredSince.
        var result = new KvkExtract(
            KvkNumber:        x.KvkNumber,
            CompanyName:      x.StatutoryName ?? x.Owner?.FullName ?? x.Name,
            LegalForm:        LegalFormText(x),
            Entries:          persons,
            LooksLikeExtract: true)
            {
                Company = new KvkExtractCompany
                {
                    StatutoryName  = x.Owner is not { IsOrganisation: true } or { Kind: KvkPersonKind.Partnership }
                                         ? null : x.StatutoryName ?? x.Owner!.FullName,
                    TradeNames     = x.TradeNames,
                    Name           = x.Owner?.Kind == KvkPersonKind.Partnership
                                         ? x.StatutoryName ?? x.Owner.FullName : null,
                    Rsin           = x.Rsin,
                    LegalFormText  = LegalFormText(x),
                    Seat           = x.StatutorySeat,
                    DeedDate       = x.DeedDate?.Date,
                    FoundedDate    = x.FoundedDate?.Date,
                    StartDate      = x.EnterpriseSince?.Date ?? x.RegisteredSince?.Date,
                    FirstRegistration = x.FirstRegistration?.Date,
                    AuthorisedCapital = Text(x.AuthorisedCapital),
                    IssuedCapital     = Text(x.IssuedCapital),
                    PaidUpCapital     = Text(x.PaidUpCapital),
                    Activities     = x.Activities.Select(a => new SbiEntry(a.Code, a.Text, a.IsMain)).ToList(),
                    ActivityText   = main?.ActivityText,
                    Employees      = x.Employees,
                    VisitingAddress = Address(x.VisitingAddress),
                    PostalAddress   = Address(x.PostalAddress),
                    Phone          = x.Contact.Phones.FirstOrDefault(),
                    Email          = x.Contact.Emails.FirstOrDefault(),
                    Website        = x.Contact.Domains.FirstOrDefault(),
                },
                Branches = x.Branches
                    .Where(b => b.Until?.Date is not { } until || until >= today)
                    .Select(b => new KvkExtractBranch
                    {
                        Heading        = b.IsMain ? "Hoofdvestiging" : "Nevenvestiging",
                        Vestigingsnummer = b.Vestigingsnummer,
                        IsMain         = b.IsMain,
                        TradeNames     = b.TradeNames.Count > 0 ? b.TradeNames
                                                                : b.FirstTradeName is { } n ? [n] : [],
                        VisitingAddress = Address(b.VisitingAddress),
                        PostalAddress   = Address(b.PostalAddress),
                        Phone          = b.Contact.Phones.FirstOrDefault(),
                        Email          = b.Contact.Emails.FirstOrDefault(),
                        Website        = b.Contact.Domains.FirstOrDefault(),
                        Activities     = b.Activities.Select(a => new SbiEntry(a.Code, a.Text, a.IsMain)).ToList(),
                        ActivityText   = b.ActivityText,
                        Employees      = b.Employees,
                        Since          = b.Since?.Date,
                    }).ToList(),
                ExtractDate = x.PeilDate ?? today,
                SourceName  = SourceName,
            };
        return result;
    }

    /// <summary>
    /// The inschrijving's own words for its legal form, if it carried them.
    /// </summary>
    public static string? LegalFormText(KvkInschrijving x) =>
        x.LegalForm?.Text ?? x.PersonLegalForm ?? x.ExtendedLegalForm;

    /// <summary>KvK's own title, translated into the portal vocabulary.</summary>
    public static ExtractRole RoleOf(KvkDsFunction f) => f.Kind switch
    {
        "bestuursfunctie" when (f.Function?.Text ?? "")
            .Contains("commissaris", StringComparison.OrdinalIgnoreCase)
                => ExtractRole.SupervisoryDirector,
        "bestuursfunctie" => ExtractRole.Director,
        "aansprakelijke" when (f.Function?.Text ?? "")
            .Contains("commanditair", StringComparison.OrdinalIgnoreCase)
                => ExtractRole.LimitedPartner,
        "aansprakelijke" when (f.Function?.Text ?? "")
            .Contains("eigenaar", StringComparison.OrdinalIgnoreCase)
                => ExtractRole.Owner,
        "aansprakelijke" => ExtractRole.Partner,
        "gemachtigde"    => ExtractRole.AuthorisedSignatory,
        "overigeFunctionaris" when (f.Function?.Text ?? "")
            .Contains("enig aandeelhouder", StringComparison.OrdinalIgnoreCase)
                => ExtractRole.SoleShareholder,
        "overigeFunctionaris" when (f.Function?.Text ?? "")
            .Contains("aandeelhouder", StringComparison.OrdinalIgnoreCase)
                => ExtractRole.Shareholder,
        "overigeFunctionaris" when (f.Function?.Text ?? "")
            .Contains("commissaris", StringComparison.OrdinalIgnoreCase)
                => ExtractRole.SupervisoryDirector,
        _                => ExtractRole.Other,
    };

    /// <summary>
    /// A null function or blank authority text gives Unknown. Otherwise the first matching keyword
    /// wins, so "alleen/zelfstandig bevoegd" gives Sole even if later keywords also occur.
    /// </summary>
    public static ExtractAuthority AuthorityOf(KvkDsFunction? f)
    {
        var t = (f?.AuthorityText ?? "").ToLowerInvariant();
        if (t.Length == 0)                                 return ExtractAuthority.Unknown;
        if (t.Contains("alleen") || t.Contains("zelfstandig")) return ExtractAuthority.Sole;
        if (t.Contains("gezamenlijk"))                         return ExtractAuthority.Joint;
        // This check must run before the "beperkt" one, because "onbeperkt" contains "beperkt".
        // "onbeperkt bevoegd" therefore gives Full, not Limited.
        if (t.Contains("volledig") || t.Contains("onbeperkt")) return ExtractAuthority.Full;
        if (t.Contains("beperkt"))                             return ExtractAuthority.Limited;
        return ExtractAuthority.Unknown;
    }

    /// <summary>
    /// Organisations keep their display name and their own KvK number. Natural persons get a
    /// rebuilt name split into parts and an empty KvK number. PlaceOfBirth is null in both
    /// branches.
    /// </summary>
    static KvkExtractEntry Entry(
        ExtractRole   role,
        string        heading,
        KvkDsPerson   p,
        KvkDsFunction? f)
    {
        if (p.IsOrganisation)
            return new KvkExtractEntry(
                role, heading, Name: p.DisplayName, IsOrganisation: true,
                FirstName: null, Initials: null, NamePrefix: null, LastName: null,
                DateOfBirth: null, PlaceOfBirth: null,
                Since: f?.Since?.Date, Title: f?.Title,
                AuthorityText: f?.AuthorityText, Authority: AuthorityOf(f),
                KvkNumber: p.KvkNumber ?? "");

        // Rebuild the name as "prefix surname, given names".
        var surname = p.Surname ?? p.SurnameAsPrinted;
        // For example, prefix "van", surname "Dijk" and given names "Jan Piet" give "van Dijk, Jan
        // Piet". With no given names, "Dijk, " is trimmed to "Dijk". With neither Surname nor
        // SurnameAsPrinted, the display name is used unchanged.
        var name = surname is not null
            ? ((p.Prefix is { Length: > 0 } pre ? pre + " " : "") + surname + ", " + p.GivenNames)
                .TrimEnd(' ', ',')
            : p.DisplayName;
        // The split runs on the rebuilt name, and an empty first name is stored as null below.
        var (first, initials, prefix, last) = KvkExtractParser.SplitName(name);

        return new KvkExtractEntry(
            role, heading, Name: name, IsOrganisation: false,
            FirstName: first.Length == 0 ? null : first, Initials: initials, NamePrefix: prefix, LastName: last,
            DateOfBirth: p.BirthDate?.Date, PlaceOfBirth: null,
            Since: f?.Since?.Date, Title: f?.Title,
            AuthorityText: f?.AuthorityText, Authority: AuthorityOf(f),
            KvkNumber: "");
    }

    /// <summary>
    /// A missing or shielded address becomes null, so shielded addresses never reach the extract.
    /// The postcode is normalised with the country defaulting to "NL", and the raw postcode is kept
    /// when normalisation returns null.
    /// </summary>
    static KvkExtractAddress? Address(KvkDsAddress? a) =>
        a is null || a.Shielded ? null : new KvkExtractAddress(
            a.Text, a.Street, a.HouseNumberText,
            DutchNumbers.NormalizePostcode(a.Postcode, a.Country ?? "NL") ?? a.Postcode,
            a.City, a.Country);

    /// <summary>
    /// Missing or empty capital text becomes null, so a blank amount is treated the same as an
    /// absent one.
    /// </summary>
    static string? Text(KvkDsCapital? c) => c?.Text is { Length: > 0 } t ? t : null;
}
