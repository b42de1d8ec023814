using CustomerPortal.Data;
using Microsoft.EntityFrameworkCore;

namespace CustomerPortal.Services.Persons;

/// <summary>
/// Fiscaal partnerschap volgens de regels van de belastingdienst: per relatie,
/// per dag en per kalenderjaar.
/// </summary>
public static class FiscalPartnership
{
    /// <summary>De pagina waar de regel staat.</summary>
    public const string SourceUrl =
        "https://www.belastingdienst.nl/fiscaal-partner";

    /// <summary>
    /// Is deze relatie een huwelijk of een geregistreerd partnerschap?
    /// </summary>
    /// <param name="kind">Soort relatie.</param>
    /// <returns>True bij een huwelijk of geregistreerd partnerschap.</returns>
    public static bool IsMarriage(RelationKind kind) =>
        kind is RelationKind.Spouse or RelationKind.RegisteredPartner;

    // ---------------------------------------------------------- één relatie
    // De kern van de regel, zonder database.
    /// <summary>
    /// Woonden zij op hetzelfde adres?
    ///
    /// Ontbreekt een postcode of huisnummer, dan weten wij het niet: null.
    /// </summary>
    /// <param name="a">Eerste persoon.</param>
    /// <param name="b">Tweede persoon.</param>
    /// <returns>True als ze op hetzelfde adres woonden, false als niet, null als het onbekend is.</returns>
    public static bool? SameAddress(Person a, Person b)
    {
        var left = Key(a);
        var right = Key(b);

        // Both addresses must be complete to compare them. If either key is missing the answer is
        // unknown (null), not false.
        return left is not null && right is not null ? left == right : null;
    }

    /// <summary>
    /// An unknown birth date counts as adult. The eighteenth birthday itself counts as adult.
    /// </summary>
    private static bool Adult(Person p, DateOnly day) =>
        p.DateOfBirth is not { } birth || birth.AddYears(18) <= day;

    /// <summary>
    /// The day of death still counts as alive. An unknown date of death counts as alive.
    /// </summary>
    private static bool Alive(Person p, DateOnly day) =>
        p.DateOfDeath is not { } death || death >= day;

    /// <summary>
    /// Is deze relatie op deze dag een fiscaal partnerschap?
    ///
    /// <see cref="FiscalStatus.Reason"/> vertelt waarom niet.
    /// </summary>
    /// <param name="r">De relatie.</param>
    /// <param name="a">Eerste persoon.</param>
    /// <param name="b">Tweede persoon.</param>
    /// <param name="day">De dag waarop beoordeeld wordt.</param>
    /// <returns>Of de relatie een fiscaal partnerschap vormt op deze dag en de bijbehorende status.</returns>
    public static FiscalStatus Evaluate(
        PersonRelation r, Person a, Person b, DateOnly day)
    {
        // Relation kinds that can never give fiscal partnership are left out before any date or
        // address check.
        if (!Relations.CanBeFiscalPartner(r.Kind))
            return FiscalStatus.NotApplicable;

        // Before the start date the reason is NotStarted, and the start date is returned as the
        // date.
        if (r.Since is { } since && day < since)
            return new(false, FiscalReason.NotStarted, since, CohabitationConditions.None);
        // A relation ends after its Until day or once either person has died.
        if ((r.Until is { } until && day > until)
            || !Alive(a, day) || !Alive(b, day))
            return new(false, FiscalReason.Ended, r.Since, CohabitationConditions.None);

        if (IsMarriage(r.Kind))
        {
            // A marriage counts as separated only when the state is not Cohabiting, the separation
            // date has been reached or is unknown, and a shared address is not confirmed. An
            // unknown address therefore does not keep the marriage alive.
            var gone = r.Separation != FiscalSeparation.None
                && (r.SeparatedSince is not { } parted || parted <= day)
                && SameAddress(a, b) is not true;
            return !gone
                ? new(true, FiscalReason.Married, r.Since)
                : new(false, FiscalReason.Separated, r.SeparatedSince);
        }

        // Samenwonende zonder uitgesplitste voorwaarden: de belastingdienst
        // besluit zelf, en hoe, dat weten wij niet. Dat is geen nee.
        if (r.FiscalCheckNeeded && (r.Conditions & ~CohabitationConditions.SameAddress) == CohabitationConditions.None)
            return new(false, FiscalReason.CheckNeeded, null);

        // Jonger dan achttien geen fiscaal partnerschap.
        if (!Adult(a, day) || !Adult(b, day))
            return new(false, FiscalReason.Minor, null);

        // Is het adres onbekend, dan telt de opgegeven voorwaarde.
        if (!(SameAddress(a, b) ?? r.Conditions.HasFlag(CohabitationConditions.SameAddress)))
            return new(false, FiscalReason.NotSameAddress, null);

        // FirstOrDefault yields None when no flag in Order is set, so the None check is what leads
        // to NoCondition.
        return Order.FirstOrDefault(c => r.Conditions.HasFlag(c)) is { } condition and not CohabitationConditions.None
            ? new(true, FiscalReason.Cohabiting, r.Since, condition)
            : new(false, FiscalReason.NoCondition, null);
    }

    /// <summary>De voorwaarden in de volgorde van de belastingdienst.</summary>
    public static readonly CohabitationConditions[] Order =
    [
        CohabitationConditions.NotarialContract,
        CohabitationConditions.ChildTogether,
        CohabitationConditions.RecognisedChild,
        CohabitationConditions.PensionPartner,
        CohabitationConditions.JointHome,
        CohabitationConditions.MinorChildAtAddress,
        CohabitationConditions.PartnerPreviousYear,
    ];

    /// <summary>
    /// Spaces and case are removed so that "1234 ab" and "1234AB" give the same key. The country is
    /// part of the key, so equal postcodes in different countries do not match.
    /// </summary>
    internal static string? Key(Person p) =>
        string.IsNullOrWhiteSpace(p.Postcode) || string.IsNullOrWhiteSpace(p.HouseNumber)
            ? null
            : $"{p.Country}|{p.Postcode}|{p.HouseNumber}".Replace(" ", "").ToUpperInvariant();

    // ---------------------------------------------------------- alles bijeen
    /// <summary>Wie is op deze dag met wie het fiscale partnerschap aan.</summary>
    /// <remarks>
    /// Een huwelijk gaat voor samenwoning; anders gaat de relatie met de
    /// eerste voorwaarde uit <see cref="Order"/> voor. Hebben meer relaties
    /// dezelfde voorrang, dan geldt geen van hen.
    /// </remarks>
    /// <param name="relations">De relaties van deze aanvraag.</param>
    /// <param name="persons">De personen die bij deze aanvraag horen.</param>
    /// <param name="day">De dag waarop beoordeeld wordt.</param>
    public static Dictionary<Guid, FiscalStatus> Resolve(
        IReadOnlyCollection<PersonRelation> relations,
        IReadOnlyDictionary<Guid, Person> persons,
        DateOnly day)
    {
        // A relation whose persons are not both in the dictionary is NotApplicable. This is why
        // LoadAsync also loads partners from outside the request.
        var own = relations.ToDictionary(r => r.Id, r =>
            persons.TryGetValue(r.PersonId, out var a)
            && persons.TryGetValue(r.RelatedPersonId, out var b)
                ? Evaluate(r, a, b, day)
                : FiscalStatus.NotApplicable);

        // Only relations that pass Evaluate on their own compete for priority. The rest keep their
        // own reason.
        var partners = relations.Where(r => own[r.Id].IsPartner).ToList();

        // Wie heeft voorrang bij allebei dezelfde persoon? Een huwelijk gaat
        // voor samenwoning; bij twee gelijke heeft niemand voorrang.
        var owner = new Dictionary<(Guid Person, Guid Relation), FiscalReason?>();
        foreach (var person in partners.SelectMany(r => (Guid[]) [r.PersonId, r.RelatedPersonId]).Distinct())
        {
            var for_ = partners.Where(r => r.PersonId == person || r.RelatedPersonId == person).ToList();
            var marriages = for_.Where(r => IsMarriage(r.Kind)).ToList();
            List<PersonRelation> picked;
            FiscalReason reason;
            // Any marriage outranks all cohabitation. Two marriages for one person both end up as
            // SeveralCandidates.
            if (marriages.Count > 0)
            {
                picked = marriages;
                reason = FiscalReason.SpouseComesFirst;
            }
            else
            {
                // Every relation here is a cohabiting partner with a condition taken from Order,
                // so a lower index means higher priority. For example, NotarialContract (0) beats
                // JointHome (4).
                var rank = for_.Min(r =>
                    Array.IndexOf(Order, own[r.Id].Condition));
                picked = for_.Where(r => Array.IndexOf(Order, own[r.Id].Condition) == rank).ToList();
                reason = FiscalReason.OtherPartnerComesFirst;
            }

            // The only winner gets null, meaning nothing blocks it. A tie gives every tied
            // relation SeveralCandidates. Losers get the reason for the branch.
            foreach (var r in for_)
                owner[(person, r.Id)] = picked.Contains(r)
                    ? picked.Count > 1 ? FiscalReason.SeveralCandidates : null
                    : reason;
        }

        // Een relatie telt alleen als zij bij beide personen voorgaat.
        foreach (var r in partners)
        {
            // A relation is kept only when it wins for both persons. The first person's blocking
            // reason is used when both sides block it.
            var blocked = owner[(r.PersonId, r.Id)] ?? owner[(r.RelatedPersonId, r.Id)];
            if (blocked is { } keep)
            {
                own[r.Id] = own[r.Id] with { IsPartner = false, Reason = keep };
            }
        }

        return own;
    }

    /// <summary>De fiscale status van een kalenderjaar.</summary>
    /// <remarks>
    /// De eerste en laatste dag waarop de relatie een fiscaal partnerschap
    /// was. Is voor het hele jaar gekozen, dan geldt het van 1 januari
    /// t/m 31 december.
    /// </remarks>
    /// <param name="relations">De relaties van deze aanvraag.</param>
    /// <param name="persons">De personen die bij deze aanvraag horen.</param>
    /// <param name="year">Het kalenderjaar.</param>
    /// <returns>De periode per relatie in dat jaar.</returns>
    public static Dictionary<Guid, FiscalYear> ForYear(
        IReadOnlyCollection<PersonRelation> relations,
        IReadOnlyDictionary<Guid, Person> persons,
        int year)
    {
        // Each relation starts as never partner in the year: From and To are null.
        var years = relations.ToDictionary(r => r.Id, r =>
            new FiscalYear(year, null, null, false));

        // Per dag hetzelfde resultaat als Resolve.
        for (var day = new DateOnly(year, 1, 1); day.Year == year; day = day.AddDays(1))
        {
            // Resolve runs once for each day of the year, 365 or 366 times, so priority between
            // relations is applied per day. From is the first partner day and To the last; days in
            // between where the relation was not a partner are not recorded.
            foreach (var (id, status) in Resolve(relations, persons, day))
            {
                if (!status.IsPartner) continue;
                years[id] = years[id] with { From = years[id].From ?? day, To = day };
            }
        }

        // Gekozen voor het hele jaar: dan geldt het partnerschap het hele jaar.
        foreach (var r in relations)
        {
            var y = years[r.Id];
            // The whole-year choice only applies if the relation was a partner on at least one
            // day. A year that already runs from 1 January through 31 December keeps
            // WholeYearByChoice false.
            if (!r.FiscalWholeYearChoice
                || y.From is null
                || (y.From == new DateOnly(year, 1, 1)
                    && y.To == new DateOnly(year, 12, 31)))
                continue;

            years[r.Id] = y with
            {
                WholeYearByChoice = true,
                From = new DateOnly(year, 1, 1),
                To = new DateOnly(year, 12, 31),
            };
        }
        return years;
    }

    /// <summary>De uitslag op een dag en over het kalenderjaar van die dag.</summary>
    /// <param name="db">De database.</param>
    /// <param name="personIds">De personen van deze aanvraag.</param>
    /// <param name="today">De dag waarop beoordeeld wordt.</param>
    /// <param name="ct">Afbreken.</param>
    /// <returns>De fiscale status per relatie.</returns>
    public static async Task<Dictionary<Guid, FiscalView>> ViewsAsync(
        AppDbContext db,
        IEnumerable<Guid> personIds,
        DateOnly today,
        CancellationToken ct = default)
    {
        // The data is only read here, so change tracking is off.
        var (relations, persons) = await LoadAsync(db, personIds, tracking: false, ct);
        // The day result and the year result come from the same loaded data, so they do not
        // disagree because of a second read.
        var now = Resolve(relations, persons, today);
        var year = ForYear(relations, persons, today.Year);

        return relations.ToDictionary(r => r.Id, r => new FiscalView(r, now[r.Id], year[r.Id]));
    }

    /// <summary>De relaties die tot fiscaal partnerschap kunnen leiden, met hun personen.</summary>
    /// <param name="db">De database.</param>
    /// <param name="personIds">De personen van deze aanvraag.</param>
    /// <param name="tracking">Wijzigingen volgen.</param>
    /// <param name="ct">Afbreken.</param>
    /// <returns>De relaties en hun personen.</returns>
    public static async Task<(List<PersonRelation> Relations, Dictionary<Guid, Person> Persons)> LoadAsync(
        AppDbContext db, IEnumerable<Guid> personIds, bool tracking = false, CancellationToken ct = default)
    {
        // Duplicate ids are removed. An empty list finds no relations and only the persons of
        // those relations.
        var ids = personIds.ToHashSet();
        // A relation is loaded when either of its persons belongs to the request. Kinds outside
        // FiscalPartnerKinds are not loaded.
        var q = db.PersonRelations.Where(r =>
            Relations.FiscalPartnerKinds.Contains(r.Kind)
            && (ids.Contains(r.PersonId) || ids.Contains(r.RelatedPersonId)));
        // Callers that want to change the relations pass tracking true. Persons are always
        // projected into new objects and are never tracked.
        if (!tracking) q = q.AsNoTracking();

        var relations = await q.ToListAsync(ct);

        // De personen erbij, ook de partners die zelf niet bij deze aanvraag horen.
        var wider = relations.SelectMany(r => (Guid[]) [r.PersonId, r.RelatedPersonId]).ToHashSet();
        // Only the fields used for names, ages, addresses and identification are copied into new
        // Person objects.
        var all = await db.Persons
            .Where(p => ids.Contains(p.Id) || wider.Contains(p.Id))
            .Select(p =>
                new Person
                {
                    Id = p.Id,
                    CaseId = p.CaseId,
                    FirstName = p.FirstName,
                    LastName = p.LastName,
                    DateOfBirth = p.DateOfBirth,
                    DateOfDeath = p.DateOfDeath,
                    Street = p.Street,
                    HouseNumber = p.HouseNumber,
                    Postcode = p.Postcode,
                    City = p.City,
                    Country = p.Country,
                    Bsn = p.Bsn,
                })
            .ToDictionaryAsync(p => p.Id, ct);
        return (relations, all);
    }
}

/// <summary>Fiscaal partnerschap van een relatie over een kalenderjaar.</summary>
/// <remarks>
/// Dit is het verschil met <see cref="FiscalStatus"/>: die zegt hoe het op
/// één dag is; dit zegt van wanneer tot wanneer het in een kalenderjaar gold.
/// </remarks>
/// <param name="Year">Het kalenderjaar waarop het geldt.</param>
/// <param name="From">Eerste dag waarop de status geldt. <c>null</c> = nooit.</param>
/// <param name="To">Laatste dag waarop de status geldt. <c>null</c> = nooit.</param>
/// <param name="WholeYearByChoice">Gekozen voor het hele jaar.</param>
public sealed record FiscalYear(
    int Year,
    DateOnly? From,
    DateOnly? To,
    bool WholeYearByChoice);

/// <summary>De uitslag van een onderlinge relatie, per dag en per jaar.</summary>
/// <param name="Relation">De relatie zelf.</param>
/// <param name="Status">Wel of niet fiscaal partner, en waarom niet.</param>
/// <param name="Year">De periode van de relatie in dat jaar.</param>
public sealed record FiscalView(
    PersonRelation Relation,
    FiscalStatus Status,
    FiscalYear Year);
