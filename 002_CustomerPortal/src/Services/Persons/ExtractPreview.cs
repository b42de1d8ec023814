using CustomerPortal.Data;

namespace CustomerPortal.Services.Persons;

/// <summary>An extract good enough to match persons against what is already on file. Certain is the
/// pair a person carries in our register — surname plus birth date; Similar is the first three
/// letters of the surname with the same birth date, or an identical surname with one of birth date
/// and place; the prefix split does not come into it. An extract that does not say when the person was
/// born cannot be certain.</summary>
public sealed record ExtractMatch(Guid PersonId, string Name, DateOnly? DateOfBirth, bool Certain)
{
    /// <summary>
    /// Set on a candidate that is not a certain match but is close enough to offer; a row can carry
    /// it without Certain being true.
    /// </summary>
    public bool Similar { get; init; }
    /// <summary>LinkedHere: the candidate already belongs to this company under a share entry, so it
    /// is the extract's own officers chain and the row holds its share. The other half of the flag —
    /// an officer appointment the user confirms same-as — is decided in the preview, which knows
    /// which officers already belong to the company; before that, every officer entry is
    /// LinkedHere. An ending row is not matched at all.</summary>
    public bool LinkedHere { get; init; }
    /// <summary>
    /// Strong is kept apart from Certain and Similar, so a consumer reading the match strength
    /// should check all three flags rather than one.
    /// </summary>
    public bool Strong { get; init; }

    /// <summary>The extract always gives the initials what the name carries after it; only
    /// Recognised reads them back out of our name, so the check does not apply there.</summary>
    public string? Initials { get; init; }
    /// <summary>
    /// The name parts are kept separately so the preview can compare each one against the extract's
    /// fields instead of one joined name string.
    /// </summary>
    public string? FirstName { get; init; }
    public string? NamePrefix { get; init; }
    public string? LastName { get; init; }
    public string? PlaceOfBirth { get; init; }
    /// <summary>
    /// True when the candidate's stored details do not agree with the extract's, so the row can
    /// show the difference before the choice is saved.
    /// </summary>
    public bool Differs { get; init; }
}

public sealed class ExtractRow
{
    /// <summary>
    /// Index is the key the posted choices use: Picked, Persons, Parents and ParentDirectors in
    /// ExtractChoices all refer to rows by this number, so it must stay stable between the preview
    /// and the post.
    /// </summary>
    public int Index { get; init; }
    public required KvkExtractEntry Entry { get; init; }

    /// <summary>The share entry: the holders of this percentage, from the row down to the row
    /// before the next share entry.</summary>
    public CompanyRole Role { get; init; }
    /// <summary>
    /// Null when the entry states no percentage; holders under a share entry take their share from
    /// that entry.
    /// </summary>
    public decimal? Share { get; init; }
    public string? Title { get; init; }

    /// <summary>
    /// The candidates offered in the row's drop-down; empty when nobody on file resembles the
    /// entry, which leaves only the new-person choice.
    /// </summary>
    public List<ExtractMatch> Options { get; init; } = new();
    /// <summary>The candidate the row is matched to, or null for a new person. The form's post
    /// carries this.</summary>
    public ExtractMatch? Match { get; init; }
    /// <summary>The preselected candidate is not a certain match — someone on file with the same
    /// name and a different birth date. The row is opened for a person there until it is decided.</summary>
    public bool ProposeReplace { get; init; }

    /// <summary>What the form starts out reading — Match and ProposeReplace through the same words
    /// the form posts back.</summary>
    public string Choice => Match == null ? "new"
        : ProposeReplace ? "replace:" + Match.PersonId
        : Match.PersonId.ToString();

    /// <summary>Another person with this name and a different birth date stands on file in a
    /// company that has enough persons for the doubt to be chase-up worthy, and the entry could be
    /// the same: the line carries a note saying so.</summary>
    public bool SameNameOtherBirthDate { get; init; }

    /// <summary>
    /// The entry is already on file for this company as it stands, so the row has nothing new to
    /// add.
    /// </summary>
    public bool AlreadyRecorded { get; init; }

    /// <summary>Whether the 'dit kunt u doen' checkbox starts out ticked: on the default recognised
    /// action, and on the proposed certain match over a floating match of the company's own (which
    /// goes in the row's candidate drop-down — adding the certain person leaves the floating one
    /// where the extract does not confirm it). A recognised match is ticked the same.</summary>
    public bool Ticked { get; init; }
    /// <summary>Where the row's company sits on the client's ownership line: a parent holds this
    /// one as a subsidiary, a subsidiary holds one of the parents. The preview reads the register
    /// along both lines; an entry with no role to speak of is nil.</summary>
    public Guid? CompanyId { get; init; }
    /// <summary>
    /// Only meaningful when CompanyId is set; CompanyIsParent tells which side of the ownership
    /// line the company is on.
    /// </summary>
    public string? CompanyName { get; init; }
    public bool CompanyIsParent { get; init; }

    /// <summary>The row's chain names this parent among its directors — a person reading the
    /// extract would conclude the client is a shareholder there. As the preview reads it, the name
    /// does not say the client's lines reach that far: nothing already on file binds this parent to
    /// the customer. It opens its own 'dit kunt u doen' step, leaving nothing to do when ticked and
    /// no line between: the box starts empty and the save does not lay one. If the client already
    /// holds the parent as a shareholder, the step closes off in the preview — and that is how the
    /// thing goes back down, since the box is read fresh on every page and the file reopens from
    /// the database rather than the request that is leaving.</summary>
    public bool OfferParent { get; init; }
    /// <summary>
    /// Holds whether the parent step starts out ticked; OfferParent decides whether the step is
    /// shown at all.
    /// </summary>
    public bool ParentTicked { get; init; }
    /// <summary>The chain does not name this parent among its directors, but the register has it on
    /// the client as one. The chance stands on its own: the chain says shareholder, not board
    /// member, and the register's read is provisional — it sees one hop up, and the recorded lines
    /// are as complete as the data the customer has loaded.</summary>
    public bool OfferParentDirector { get; set; }
    /// <summary>
    /// These flags have public setters, unlike the rest of the row, so they can be changed after
    /// the row is built.
    /// </summary>
    public bool ParentDirectorTicked { get; set; }

    /// <summary>The parent is already set as a board member on the customer: the line says so and
    /// the ticked step is left as it stands — the account gives the person no prompt of its own.</summary>
    public bool ParentDirectorRecorded { get; set; }

    /// <summary>The row whose person this entry repeats. The save points to that person record
    /// rather than typing up one of its own. Null when the entry keeps its own person.</summary>
    public int? SameAsRow { get; set; }

    /// <summary>
    /// Whether the row offers creating a record for the entry instead of only matching it to
    /// someone already on file.
    /// </summary>
    public bool OfferCreate { get; init; }

}

/// <summary>
/// One adding: the verbatim payload (so the adding can re-display and be named
/// again), the rows with their parsed matches, the groups the adding fills in,
/// what there is to warn about, and whether the adding is confirmed there and then
/// or goes on the confirm list.
/// </summary>
/// <param name="Groups">
/// What the adding fills in: one group per persisted company. "The company" for a
/// "nieuwe vennootschap" — our entry is still open, and whatever G2 mirrors back
/// later fills it in — and the name of a financial company ("Statutair gevestigde
/// beleggingsinstelling") that is not extract-G2-covered (VBI, FBI, fonds…). Their
/// groups carry the extract's person selection and — ticked on the reopen, the extract being
/// the true one then — the registers' fields; a company neither statutory nor expected
/// to live on G2 (eenmanszaak, bv, vof, cv, bv in oprichting) has none, so nothing of
/// the extract is applied.
/// </param>
public sealed record ExtractPreview(
    Guid CustomerId,
    string CustomerName,
    LegalForm LegalForm,
    KvkExtract Extract,
    List<ExtractRow> Rows,
    List<ExtractGroup> Groups,
    List<string> Warnings,
    bool NeedsConfirmation,
    string Payload)
{
    /// <summary>Whether any line is ticked: a person, a parent or a parent-director step.</summary>
    public bool PersonsTicked => Rows.Any(r => r.Ticked || r.ParentTicked || r.ParentDirectorTicked);
}

/// <summary>
/// What the form sends back when "persoon ophalen" from the KvK is clicked a second
/// time, or when "Bewaren" leaves and the legal form has been changed — including to
/// the same one with a different number, which is a different company — inside the
/// grace period and the user confirmed there and then (a row is still to be turned
/// without an extract — the extract's named living gets fixed). The payload is the one
/// the preview was given; the other fields are the checkboxes and selects as they stand.
/// </summary>
/// <param name="Confirmed">The user saw this and submits again.</param>
/// <param name="Groups">
/// The group names ticked on the reopen against the true extract — present only on
/// those legs; on every other leg the register fields are not applied (the extract
/// may be one that has been replaced, with a share that no longer reaches the client).
/// </param>
/// <param name="Fields">
/// The named group fields among them — "name", "statutaire-zetel", "vestigingsadres".
/// </param>
public sealed record ExtractChoices(
    IReadOnlyCollection<int> Picked,
    IReadOnlyDictionary<int, string> Persons,
    IReadOnlyCollection<int> Parents,
    bool Confirmed,
    IReadOnlyCollection<string> Groups,
    IReadOnlyCollection<string> Fields,
    IReadOnlyCollection<int>? ParentDirectors = null,
    bool HoldingAsClient = true)
{
    /// <summary>The person row is ticked.</summary>
    public bool IncludesRow(ExtractRow row) => Picked.Contains(row.Index);

    /// <summary>The row is ticked as the parent company.</summary>
    public bool IncludesParent(ExtractRow row) => Parents.Contains(row.Index);

    /// <summary>The row's owner is ticked to become director of the parent company.</summary>
    public bool OwnerChecked(ExtractRow row) => ParentDirectors?.Contains(row.Index) == true;

    /// <summary>The group of company details is ticked.</summary>
    public bool IncludesGroup(ExtractGroup group) => Groups.Contains(group.Key);

    /// <summary>The field of a ticked group is ticked.</summary>
    public bool IncludesField(ExtractField field) => Fields.Contains(field.Key);
}
