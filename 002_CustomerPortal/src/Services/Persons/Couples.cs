using CustomerPortal.Data;

namespace CustomerPortal.Services.Persons;

/// <summary>Een stel: twee personen, de relatie tussen hen, de stijl van hun samenleving en hun kinderen.</summary>
public record Couple(Person First, Person Second, PersonRelation Relation, CoupleStyle Style, List<Person> Children);

/// <summary>
/// Zoekt stellen in de relaties tussen personen en leidt af of hun samenleving nog loopt of al is
/// afgelopen.
/// </summary>
public static class Couples
{
    /// <summary>
    /// De stijl van een samenleving: `Spouse` en `RegisteredPartner` zijn zonder einddatum gehuwd
    /// en met einddatum gescheiden; `FormerSpouse` en `FormerPartner` gelden altijd
    /// als gescheiden; elke andere soort telt als samen.
    /// </summary>
    public static CoupleStyle StyleOf(RelationKind kind, DateOnly? until) => kind switch
    {
        RelationKind.Spouse => until is null ? CoupleStyle.Married : CoupleStyle.Divorced,
        RelationKind.RegisteredPartner => until is null ? CoupleStyle.Married : CoupleStyle.Divorced,
        RelationKind.FormerSpouse or RelationKind.FormerPartner => CoupleStyle.Divorced,
        _ => CoupleStyle.Together,    // Partner: op een feitelijk paar staat geen officiële termijn
    };

    /// <summary>Of de relatiesoort een partnerrelatie is en geen ouder/kind-relatie.</summary>
    static bool IsPartnerKind(RelationKind kind) =>
        kind is RelationKind.Spouse or RelationKind.RegisteredPartner or RelationKind.Partner
            or RelationKind.FormerSpouse or RelationKind.FormerPartner;
    /// <summary>Alle stellen in deze relaties. Zoekt op partnersoorten, negeert wie met zichzelf gekoppeld is en neemt ieder persoon in hoogstens één stel op.</summary>
    public static List<Couple> Find(IReadOnlyCollection<PersonRelation> relations)
    {
        var done = new HashSet<Guid>();
        var couples = new List<Couple>();
        foreach (var relation in relations
                     .Where(r => IsPartnerKind(r.Kind) && r.PersonId != r.RelatedPersonId)
                     // Een lopende samenleving gaat voor eentje die is afgelopen; onder gelijke noemer de meest recente.
                     .OrderBy(r => StyleOf(r.Kind, r.Until) == CoupleStyle.Divorced ? 1 : 0)
                     .ThenByDescending(r => r.Until ?? r.Since ?? DateOnly.MinValue))
        {
            // Relations arrive with ongoing ones first and the most recent first within each
            // group, so a person already placed keeps that better relation and later ones are
            // skipped.
            if (done.Contains(relation.PersonId) || done.Contains(relation.RelatedPersonId)) continue;
            done.Add(relation.PersonId);
            done.Add(relation.RelatedPersonId);

            var parents = new[] { relation.PersonId, relation.RelatedPersonId };
            // Children are gathered from both parents and deduplicated by id, so a child linked to
            // both appears once; those without a birth date sort last.
            var children = relations.Where(c => ParentKinds.Contains(c.Kind) && parents.Contains(c.PersonId))
                .Select(c => c.RelatedPerson)
                .DistinctBy(p => p.Id)
                .OrderBy(p => p.DateOfBirth ?? DateOnly.MaxValue)
                .ThenBy(p => p.DisplayName)
                .ToList();

            // The related person moves to the front only when they are male and the other is not;
            // in every other case the stored order is kept.
            var (first, second) = relation.RelatedPerson.Gender == Gender.Male && relation.Person.Gender != Gender.Male
                ? (relation.RelatedPerson, relation.Person)   // de man staat eerst
                : (relation.Person, relation.RelatedPerson);

            couples.Add(new Couple(first, second, relation, StyleOf(relation.Kind, relation.Until), children));
        }
        return couples;
    }

    static readonly RelationKind[] ParentKinds = [RelationKind.ParentOf, RelationKind.StepParentOf, RelationKind.FosterParentOf];

    /// <summary>De volgende verjaardag op of na <paramref name="today"/> van iemand met geboortedatum <paramref name="born"/>, of null zonder geboortedatum.</summary>
    public static DateOnly? NextBirthday(DateOnly? born, DateOnly today)
    {
        // A day missing in a given year is clamped, so 29 February gives 28 February 2025 and 29
        // February in 2028.
        if (born is not { } b) return null;
        // Dezelfde dag en maand in het gegeven jaar; een dag die dat jaar niet bestaat wordt de laatste van de maand.
        DateOnly On(int year) => new(year, b.Month, Math.Min(b.Day, DateTime.DaysInMonth(year, b.Month)));
        var thisYear = On(today.Year);
        // A birthday falling on today counts as the next one; only a date already passed moves to
        // the following year, e.g. born 10 March, today 11 March 2025 gives 10 March 2026.
        return thisYear < today ? On(today.Year + 1) : thisYear;
    }
}
