namespace CustomerPortal.Services.BulkIntake;

using System.Linq;
using CustomerPortal.Data;

/// <summary>One swept person the clerk did not yet tick or skip.</summary>
/// <param name="PersonId">Their register record.</param>
/// <param name="Name">As entered on the sheet.</param>
/// <param name="DateOfBirth">Source date as entered, when one was sent.</param>
/// <param name="Certain">The person matched on every field the sheet gave.</param>
/// <param name="LinkedHere">A case already in this batch names them. Skipping a
/// row no one else in it carries means the case exists only for this reason.</param>
public sealed record BulkPersonMatch(
    System.Guid PersonId,
    string Name,
    System.DateOnly? DateOfBirth,
    bool Certain,
    bool LinkedHere);

/// <summary>One person on the people panel.</summary>
/// <param name="Row">The staged swept row, the session's own.</param>
/// <param name="Files">Rows carrying this person or one merged into it.</param>
/// <param name="Known">Who this role already resolved to, or null.</param>
/// <param name="Ticked">Asked to add. A ticked person always builds, where
/// Tick on one who already has a case edits that case.</param>
public sealed record BulkPersonChip(
    BulkIntakePerson Row,
    int Files,
    BulkPersonMatch? Known,
    bool Ticked)
{
    /// <summary>Ticked or skipped.</summary>
    public bool Done => Row.Decision is BulkPersonDecision.Chosen or BulkPersonDecision.NotNeeded;
}

/// <summary>
/// One person as the owner card shows them, however they are staged.
/// </summary>
/// <param name="Row">Null for a client-linked person: an existing case, so
/// there is nothing to tick or edit.</param>
/// <param name="Matches">The likely existing records.</param>
/// <param name="Best">Reused when ticked, where a match is not.</param>
/// <param name="PartnerOptions">The partner dropdown's operative block: the
/// pair kinds this role's pairs may hold, empty where it takes none. Each
/// value pairs the kind with the case role the other partner takes, so the
/// dropdown is one list in the grammar's vocabulary; the label is the head
/// spelling.</param>
/// <param name="BirthSource">Where the staged date of birth came from, a
/// workbook path or SIFT. Empty for a linked person, whose live date the
/// register holds.</param>
public sealed record BulkOwnerCard(
    BulkIntakePerson? Row,
    System.Collections.Generic.IReadOnlyList<BulkPersonMatch> Matches,
    BulkPersonMatch? Best,
    string RoleCode,
    decimal? Share,
    System.DateOnly? DateOfBirth,
    BulkAddress Address,
    string? Partner,
    RelationKind PartnerKind,
    System.Collections.Generic.IReadOnlyList<(string Label, string Value)> PartnerOptions,
    string? BirthSource = null);

/// <summary>The people in the file and the files they make.</summary>
/// <param name="Groups">Each group of swept rows and the file count one file
/// made of it.</param>
/// <param name="SetAside">Swept rows with nobody to file under.</param>
public sealed record BulkPeopleFiles(
    System.Collections.Generic.IReadOnlyList<(System.Collections.Generic.IReadOnlyList<System.Guid> RowIds, int Files)> Groups,
    int SetAside)
{
    /// <summary>Files the ruling would leave unbuilt: every row in a group
    /// unticked. Counted from the live ticks, so it moves with the clerk.</summary>
    public int Skipped(System.Collections.Generic.IReadOnlySet<System.Guid> ticked) =>
        Groups.Where(g => g.RowIds.All(r => !ticked.Contains(r))).Sum(g => g.Files);
}
