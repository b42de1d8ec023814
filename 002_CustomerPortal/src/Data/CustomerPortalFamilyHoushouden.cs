/*
 * Entities that group persons into a family, with an optional account manager and notes.
 * FamilyMember is the join row between Family and Person: it has no Id of its own, pairs FamilyId
 * with PersonId, and records when the person was added.
 */
using CustomerPortal.Data;

namespace CustomerPortal.Data;

public class Family
{
    public Guid Id { get; set; }
    public string Name { get; set; } = "";

    public Guid? AccountManagerId { get; set; }

    public AccountManager? AccountManager { get; set; }

    public string? Notes { get; set; }

    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }

    public List<FamilyMember> Members { get; set; } = [];
}

public class FamilyMember
{
    public Guid FamilyId { get; set; }
    public Family Family { get; set; } = null!;

    public Guid PersonId { get; set; }
    public Person Person { get; set; } = null!;

    public DateTimeOffset AddedAt { get; set; }
}
