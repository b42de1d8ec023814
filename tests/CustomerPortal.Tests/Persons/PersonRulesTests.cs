/*
 * Unit tests for the person rules: fiscal partnership evaluation and resolution, derived in-law
 * relations, loop detection for ancestry links, child nationality from the parents, and KvK
 * extract parsing. Two helpers build Person and PersonRelation objects in memory. The rule types
 * are called directly by type name against one fixed day, with no portal or database.
 */
using CustomerPortal.Data;
using CustomerPortal.Services.Persons;

namespace CustomerPortal.Tests.Persons;

/// <summary>The rules the family, fiscal-partner and in-law jobs rest on.</summary>
public class PersonRulesTests
{
    /// <summary>
    /// A fixed evaluation date keeps date-dependent rules independent of the day the tests run. On
    /// this day, adults born 1980-01-01 are 45.
    /// </summary>
    private static readonly DateOnly Day = new(2025, 6, 1);

    /// <summary>
    /// Every adult gets the same postcode and country and differs only by house number. Tests pass
    /// another number to put someone at a different address.
    /// </summary>
    private static Person Adult(string house = "1") => new()
    {
        Id = Guid.NewGuid(), FirstName = "A", LastName = "B", DateOfBirth = new(1980, 1, 1),
        Postcode = "1234 AB", HouseNumber = house, Country = "NL",
    };

    /// <summary>
    /// Sets both the ids and the navigation objects, so a rule can read either. Conditions default
    /// to the enum's zero value.
    /// </summary>
    private static PersonRelation Link(Person a, RelationKind kind, Person b, CohabitationConditions conditions = default) => new()
    {
        Id = Guid.NewGuid(), PersonId = a.Id, Person = a, RelatedPersonId = b.Id, RelatedPerson = b, Kind = kind, Conditions = conditions,
    };

    [Fact]
    public void Spouses_are_fiscal_partners_until_they_separate_and_live_apart()
    {
        var (a, b) = (Adult(), Adult());
        var marriage = Link(a, RelationKind.Spouse, b);
        Assert.True(FiscalPartnership.Evaluate(marriage, a, b, Day).IsPartner);

        // Both a living-apart separation and a different house number are set, and the expected
        // reason is Separated.
        marriage.Separation = FiscalSeparation.LivingApart;
        b.HouseNumber = "2";
        Assert.Equal(FiscalReason.Separated, FiscalPartnership.Evaluate(marriage, a, b, Day).Reason);
    }

    [Fact]
    public void Cohabitants_need_a_shared_home_and_a_condition()
    {
        var (a, b) = (Adult(), Adult());
        // Without a condition, sharing an address is not enough: the reason is NoCondition. Adding
        // JointHome makes them partners.
        Assert.Equal(FiscalReason.NoCondition, FiscalPartnership.Evaluate(Link(a, RelationKind.Partner, b), a, b, Day).Reason);
        Assert.True(FiscalPartnership.Evaluate(Link(a, RelationKind.Partner, b, CohabitationConditions.JointHome), a, b, Day).IsPartner);

        // House "9" with the same postcode is another address, so JointHome alone yields
        // NotSameAddress.
        var elsewhere = Adult("9");
        Assert.Equal(FiscalReason.NotSameAddress,
            FiscalPartnership.Evaluate(Link(a, RelationKind.Partner, elsewhere, CohabitationConditions.JointHome), a, elsewhere, Day).Reason);
    }

    [Fact]
    public void A_marriage_comes_before_cohabitation_with_someone_else()
    {
        var (a, b, c) = (Adult(), Adult(), Adult());
        var marriage = Link(a, RelationKind.Spouse, b);
        var cohabitation = Link(a, RelationKind.Partner, c, CohabitationConditions.NotarialContract);
        // Resolve takes all relations plus persons keyed by id and returns results keyed by
        // relation id. The cohabitation loses to the marriage even though it has a notarial
        // contract.
        var result = FiscalPartnership.Resolve([marriage, cohabitation],
            new Dictionary<Guid, Person> { [a.Id] = a, [b.Id] = b, [c.Id] = c }, Day);
        Assert.True(result[marriage.Id].IsPartner);
        Assert.Equal(FiscalReason.SpouseComesFirst, result[cohabitation.Id].Reason);
    }

    [Fact]
    public void A_marriage_makes_in_laws_of_the_spouse_s_parents_and_siblings()
    {
        var (me, spouse, parent, sister) = (Adult(), Adult(), Adult(), Adult());
        // The parent is linked ParentOf the spouse and the spouse Sibling of the sister. The
        // in-law sibling check sorts both ids, so either direction of the derived link passes.
        var derived = InLaws.Derive([Link(me, RelationKind.Spouse, spouse), Link(parent, RelationKind.ParentOf, spouse),
            Link(spouse, RelationKind.Sibling, sister)]);
        Assert.Contains(derived, d => d.Kind == RelationKind.ParentInLawOf && d.PersonId == parent.Id && d.RelatedPersonId == me.Id);
        Assert.Contains(derived, d => d.Kind == RelationKind.InLawSibling
            && new[] { d.PersonId, d.RelatedPersonId }.OrderBy(x => x).SequenceEqual(new[] { me.Id, sister.Id }.OrderBy(x => x)));
    }

    [Fact]
    public void An_ancestry_link_may_not_close_a_circle()
    {
        // Pairs are (parent, child). Making the child a parent of grandma would close a circle,
        // but linking grandma to the child adds no loop.
        var (grandma, mother, child) = (Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid());
        (Guid, Guid)[] tree = [(grandma, mother), (mother, child)];
        Assert.True(Relations.WouldLoop(child, grandma, tree));
        Assert.False(Relations.WouldLoop(grandma, child, tree));
    }

    [Fact]
    public void A_child_takes_the_nationality_both_parents_share_automatically_only_when_dutch()
    {
        // Codes are compared ignoring case and surrounding spaces and returned upper-case, with
        // the flag true only for NL. Different codes, or a single parent, give null.
        Assert.Equal(new NationalityFromParents("NL", true), ChildNationality.From(["nl", "NL "]));
        Assert.Equal(new NationalityFromParents("BE", false), ChildNationality.From(["BE", "be"]));
        Assert.Null(ChildNationality.From(["NL", "BE"]));
        Assert.Null(ChildNationality.From(["NL"]));
    }

    [Fact]
    public void Company_names_are_told_from_person_names()
    {
        Assert.True(KvkExtractParser.LooksLikeOrganisation("Voorbeeld Holding B.V."));
        Assert.False(KvkExtractParser.LooksLikeOrganisation("Jan de Vries"));
        // Accents, case and the b.v. suffix do not change the key, so these two names match.
        Assert.Equal(KvkExtractParser.CompanyKey("Voorbeeld Bèheer b.v."), KvkExtractParser.CompanyKey("voorbeeld beheer"));
    }

    [Fact]
    public void A_KvK_extract_gives_its_company_and_its_people()
    {
        var x = KvkExtractParser.Parse("""
            Uittreksel Handelsregister Kamer van Koophandel
            KvK-nummer 12345678
            Statutaire naam Voorbeeld Holding B.V.
            Bezoekadres Keizersgracht 12 A, 1015 CS Amsterdam
            Bestuurder
            Naam Jansen, Jan Pieter van
            Geboortedatum en -plaats 12-07-1970, Utrecht
            Bevoegdheid Gezamenlijk bevoegd
            Uittreksel is vervaardigd op 12 maart 2026 om 10.15 uur.
            """);
        // ExtractDate is read from the "vervaardigd op" line, which uses a Dutch month name.
        Assert.Equal(("12345678", "Voorbeeld Holding B.V.", new DateOnly(2026, 3, 12)), (x.KvkNumber, x.CompanyName, x.ExtractDate));
        Assert.Equal("1015 CS", x.Company.VisitingAddress?.Postcode);
        var jan = Assert.Single(x.Entries);
        // The name "Jansen, Jan Pieter van" is split into the last name before the comma, the
        // first names, and a trailing prefix. The birth date is read as day-month-year.
        Assert.Equal((ExtractRole.Director, "Jan Pieter", "van", "Jansen", new DateOnly(1970, 7, 12), "Utrecht", ExtractAuthority.Joint),
            (jan.Role, jan.FirstName, jan.NamePrefix, jan.LastName, jan.DateOfBirth, jan.PlaceOfBirth, jan.Authority));
    }
}
