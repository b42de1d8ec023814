using System.ComponentModel.DataAnnotations;
using CustomerPortal.Data;
using CustomerPortal.Services;
using CustomerPortal.Services.Wwft;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;

namespace CustomerPortal.Pages.Admin.Wwft;

[CompanyScope("CustomerId")]
public class FileModel(AppDbContext db, WwftService wwft,
    WwftQuestionnaires questionnaires, SanctionsScreening sanctions, WwftEmails emails,
    WwftDossiers dossiers, WwftIdAutoVerify autoVerify, WwftReviewTriggers triggers,
    WwftReviewPlanning planning, WwftSettingsStore settings, AuditLog audit,
    ILogger<FileModel> logger, TimeProvider clock, IStringLocalizer<SharedResource> L)
    : PageModel
{
    /// <summary>
    /// With SupportsGet, the id also binds from the query string when the page is loaded.
    /// </summary>
    [BindProperty(SupportsGet = true)] public Guid CustomerId { get; set; }

    public WwftFileView View { get; private set; } = null!;
    public WwftDossierStatus Dossier { get; private set; } = null!;

    /// <summary>True when SharePoint is set up, so completed dossiers can be stored in the
    /// company's SharePoint folder.</summary>
    public bool SharePointReady { get; private set; }

    public List<WwftReviewReason> ReviewReasons { get; private set; } = [];

    /// <summary>True when the latest review is finished and a new one is under way, needed,
    /// has changes to check, or is due beyond the planned stage.</summary>
    public bool ShowReviewPanel => View.File is { CompletedAt: not null } file
        && (file.ReviewStartedAt is not null || file.ReviewNeededAt is not null
            || ReviewChanges.Count > 0
            || file.NextReviewDate is { } next
                && WwftReviewPlanning.GroupOf(next, View.Today) != WwftReviewGroup.Planned);

    /// <summary>Changes since the last review: to check at any time, even when the clock has not
    /// yet run out.</summary>
    public List<WwftReviewReason> ReviewChanges { get; private set; } = [];
    public WwftQuestionnaire? ClientCheck { get; private set; }

    /// <summary>How many active contacts of the company with an email address would receive
    /// the questions; none when the company is not active.</summary>
    public int QuestionRecipients { get; private set; }

    /// <summary>The setting for inviting the customer when a review is due, and how many weeks
    /// before.</summary>
    public bool AsksBeforeReview { get; private set; }
    public int AskWeeksBeforeReview { get; private set; }

    /// <summary>
    /// TempData survives the redirect that follows each post, and is shown once.
    /// </summary>
    [TempData] public string? Message { get; set; }
    [TempData] public string? Error { get; set; }

    /// <summary>A new proposal for the purpose, shown next to the employee's own text when that
    /// text was kept.</summary>
    [TempData] public string? NewPurposeProposal { get; set; }

    [BindProperty] public FileInput Input { get; set; } = new();

    public bool InvalidInput { get; private set; }
    public bool RepresentativePrefilled { get; private set; }
    public bool PurposePrefilled { get; private set; }

    /// <summary>What the portal filled in and the employee still has to check.</summary>
    public bool RepresentativeToCheck
        => RepresentativePrefilled || WwftAutoFill.RepresentativeToCheck(View.File);

    /// <summary>
    /// This stays true after saving while the auto-fill rules still see the purpose as unchecked,
    /// and not only right after prefilling.
    /// </summary>
    public bool PurposeToCheck => PurposePrefilled || WwftAutoFill.PurposeToCheck(View.File);

    public List<PersonRow> PersonRows { get; private set; } = [];

    private string? Me => User.Identity?.Name;

    /// <summary>
    /// Each handler calls this first and returns NotFound when the viewer may not see the company.
    /// This way, guessing an id reveals nothing.
    /// </summary>
    private async Task<Customer?> CompanyAsync()
        => await wwft.Visible(await wwft.ViewerAsync(User))
            .Include(c => c.AccountManager)
            .SingleOrDefaultAsync(c => c.Id == CustomerId);

    public async Task<IActionResult> OnGetAsync()
    {
        // The visibility check runs before anything of the file is loaded.
        if (await CompanyAsync() is null) return NotFound();
        var view = await wwft.LoadAsync(CustomerId);
        await LoadPageAsync(view, fromForm: false);
        return Page();
    }

    /// <summary>Loads everything the page shows; with <paramref name="fromForm"/> the posted
    /// form input is kept.</summary>
    private async Task LoadPageAsync(WwftFileView view, bool fromForm)
    {
        View = view;
        SharePointReady = await dossiers.SharePointConfiguredAsync();
        var wwftSettings = await settings.GetAsync();
        AsksBeforeReview = wwftSettings.InviteCustomerWhenDue;
        AskWeeksBeforeReview = wwftSettings.ClientCheckWeeks;
        // Contacts are counted only for an active company. For any other status the count is 0 and
        // nobody would be asked.
        QuestionRecipients = View.Customer.Status == CustomerStatus.Active
            ? await db.ContactUsers(CustomerId, View.Today)
                .CountAsync(u => u.IsActive && u.Email != null)
            : 0;
        if (View.File is { CompletedAt: { } completed })
        {
            // What was identified after that review: checked at any time, statutory or not.
            ReviewReasons = WwftReviewTriggers.Parse(View.File.ReviewNeededJson);
            // Detected changes are dropped when a recorded reason already has the same Key and the
            // same Detail, so only new findings are listed. A known key with a different detail
            // still counts as a change.
            ReviewChanges = (await triggers.DetectAsync(View)).Where(c => ReviewReasons.All(
                r => r.Key != c.Key || r.Detail != c.Detail)).ToList();

            // The newest questions for a review that were not rejected.
            ClientCheck = await db.WwftQuestionnaires.AsNoTracking()
                .Where(q => q.CustomerId == CustomerId && q.ForReview
                    && q.Status != WwftQuestionnaireStatus.Cancelled)
                .OrderByDescending(q => q.CreatedAt).FirstOrDefaultAsync();

            // Questions from before the last completed review do not belong with the current file.
            if (ClientCheck is not null && ClientCheck.CreatedAt < completed) ClientCheck = null;
        }

        // Dossier stays unassigned when there are no reviews, so the page may read it only when
        // Reviews is not empty.
        if (View.Reviews.Count > 0) Dossier = await dossiers.StatusAsync(View.Reviews[0].Id);

        var people = PeopleOf(view);
        // On a redisplay after invalid input, the posted Input is kept as is, and neither the
        // stored values nor the prefills overwrite it.
        if (!fromForm)
        {
            if (View.File is { } file)
            {
                Input = new FileInput
                {
                    ClientVerificationMethod = file.ClientVerificationMethod,
                    ClientVerifiedOn = file.ClientVerifiedOn,
                    ClientVerificationNote = file.ClientVerificationNote,
                    RepresentativeName = file.RepresentativeName,
                    RepresentativeVerified = file.RepresentativeVerified,
                    RepresentativeAuthorityChecked = file.RepresentativeAuthorityChecked,
                    UbosConfirmed = file.UbosConfirmed,
                    UboRegisterCheckedOn = file.UboRegisterCheckedOn,
                    UboRegisterDiscrepancy = file.UboRegisterDiscrepancy,
                    UboRegisterDiscrepancyNote = file.UboRegisterDiscrepancyNote,
                    UboDiscrepancyReportedOn = file.UboDiscrepancyReportedOn,
                    SeniorApprovalOn = file.SeniorApprovalOn,
                    SeniorApprovalBy = file.SeniorApprovalBy,
                    Purpose = file.Purpose,
                    HighRiskCountryCheckedOn = file.HighRiskCountryCheckedOn,
                    Notes = file.Notes,
                    RiskLevel = file.RiskOverride,
                    RiskReason = file.RiskOverrideReason
                };
            }

            // Rows are created in PeopleOf order, one per person, each with the person's stored
            // check if there is one.
            Input.Persons = people.Select(p => PersonInput.From(p.PersonId,
                view.PersonChecks.GetValueOrDefault(p.PersonId))).ToList();

            // A representative the portal could name is what the employee starts from, exactly like
            // the purpose: shown to read and adjust, and from then on their text.
            if (string.IsNullOrWhiteSpace(Input.RepresentativeName)
                && view.RepresentativeSuggestion is { } suggestion)
            {
                // The suggestion is used only when the stored name is blank, and it is flagged so
                // the page asks the employee to check it.
                Input.RepresentativeName = suggestion.Name;
                RepresentativePrefilled = true;
            }

            // The employee's own starting point; from then on it is their text, fields and all.
            if (string.IsNullOrWhiteSpace(Input.Purpose))
            {
                // The proposal fills an empty purpose only. Text the employee already has is never
                // replaced here.
                Input.Purpose = await PurposeProposalAsync();
                PurposePrefilled = true;
            }
        }

        var rows = new List<PersonRow>();
        for (var i = 0; i < Input.Persons.Count; i++)
        {
            // Rows follow the posted order of Input.Persons, so each row's index matches the name
            // the model binder uses for that entry on the next post.
            var person = people.FirstOrDefault(p => p.PersonId == Input.Persons[i].PersonId);
            rows.Add(new PersonRow(i, Input.Persons[i], person.Name,
                person.Roles!, person.Ubo, view.PersonChecks.GetValueOrDefault(person.PersonId)));
        }

        // People attached to the company since the form was opened: they still get a row of
        // their own.
        foreach (var p in people.Where(p => rows.All(r => r.Input.PersonId != p.PersonId)))
        {
            var check = view.PersonChecks.GetValueOrDefault(p.PersonId);
            var input = PersonInput.From(p.PersonId, check);
            Input.Persons.Add(input);
            rows.Add(new PersonRow(Input.Persons.Count - 1, input, p.Name,
                p.Roles!, p.Ubo, check));
        }

        PersonRows = rows;
    }

    /// <summary>Everyone on this page: the company's people with their roles, and each UBO that
    /// is not one of them. A UBO that is also one of the people appears only once.</summary>
    private List<(Guid PersonId, string Name, List<string>? Roles, UboCandidate? Ubo)> PeopleOf(
        WwftFileView v)
        => v.People
            .Select(p => (p.PersonId, p.Name, (List<string>?)p.Roles.Select(r => L[WwftText.Name(r)].Value).ToList(),
                v.Ubos.FirstOrDefault(u => u.PersonId == p.PersonId)))
            .Concat(v.Ubos.Where(u => v.People.All(p => p.PersonId != u.PersonId))
                .Select(u => (u.PersonId, u.Name, (List<string>?)new List<string> { L["Through a holding"].Value }, (UboCandidate?)u)))
            .ToList();

    /// <summary>The reason with the part before the colon translated; what follows it stays
    /// as is. <see cref="WwftFileView.RiskReasons"/> holds the untranslated text.</summary>
    public string RiskReasonText(string reason)
    {
        // The separator must appear after position 0, so a leading ": " translates the whole
        // string. For example, "High turnover: 2" translates "High turnover" and keeps ": 2"
        // unchanged.
        var colon = reason.IndexOf(": ", StringComparison.Ordinal);
        return colon > 0
            ? $"{L[reason[..colon]].Value}: {reason[(colon + 2)..]}"
            : L[reason].Value;
    }

    public string RiskReasonsText(WwftFileView v)
        => string.Join("; ", v.RiskReasons.Select(RiskReasonText));

    private async Task<string> PurposeProposalAsync()
        => WwftAutoFill.ProposePurpose(await WwftAutoFill.PurposeFactsAsync(db, CustomerId, clock.GetUtcNow()), L);

    public async Task<IActionResult> OnPostSaveAsync()
    {
        if (await CompanyAsync() is null) return NotFound();
        var view = await wwft.LoadAsync(CustomerId);
        // Validation runs before the file is fetched or created, so an invalid form changes
        // nothing.
        if (!Validate(view)) return await InvalidAsync(view);

        var file = await wwft.FileAsync(CustomerId, Me);
        var withdrawn = await ApplyAllAsync(file, view);
        await db.SaveChangesAsync();
        // The extra sentence appears only when clearing a PEP actually withdrew a re-assessment
        // reason.
        Message = withdrawn.Count > 0 ? $"{L["Saved."]} {L["No longer a PEP: this no longer asks for a re-assessment."]}" : L["Saved."];
        return Back();
    }

    /// <summary>False when the form still has to be corrected: an unknown risk level, or a risk
    /// level other than the suggestion without a reason.</summary>
    private bool Validate(WwftFileView view)
    {
        // Enum.IsDefined rejects integers that are not a member of the enum. A reason is required
        // only when the chosen level differs from the suggested one, so confirming the suggestion
        // needs no text.
        if (Input.RiskLevel is { } chosen && (!Enum.IsDefined(chosen)
            || chosen != view.SuggestedRisk && string.IsNullOrWhiteSpace(Input.RiskReason)))
        {
            ModelState.AddModelError("Input.RiskReason",
                L["Give a reason when you choose a risk other than the suggested one."]);
        }

        return ModelState.IsValid;
    }

    /// <summary>Redisplays the form as the employee filled it in, with the rest of the page
    /// loaded again.</summary>
    private async Task<IActionResult> InvalidAsync(WwftFileView view)
    {
        InvalidInput = true;
        await LoadPageAsync(view, fromForm: true);
        return Page();
    }

    /// <summary>Saves the whole form: the file's own questions, the risk choice and every
    /// PEP/ID-type row. Returns the re-assessment reasons that were withdrawn.</summary>
    private async Task<List<WwftReviewReason>> ApplyAllAsync(WwftFile file, WwftFileView view)
    {
        await ApplyAsync(file, view);
        ApplyRisk(file, view);
        var (changed, notPep) = await ApplyPersonsAsync(view);

        // A line that no longer records a PEP is no reason to hold a related review open.
        var withdrawn = notPep ? await wwft.WithdrawClearedPepsAsync(CustomerId, Me) : [];
        // Automatic ID verification is recalculated only when at least one person row actually
        // changed.
        if (changed) await autoVerify.RecalculateAsync(CustomerId);
        return withdrawn;
    }

    /// <summary>An employee's explicit risk choice, or <c>null</c> to keep (or drop) the
    /// system's suggestion.</summary>
    private void ApplyRisk(WwftFile file, WwftFileView view)
    {
        // An undefined posted value is treated as no choice at all, the same as leaving the field
        // empty.
        var risk = Input.RiskLevel is { } risklevel && Enum.IsDefined(risklevel)
            ? risklevel : (WwftRiskLevel?)null;
        // Without a typed reason, an explicit choice stores the current risk reasons as text.
        // Clearing the choice stores no reason.
        var reason = risk is not null ? Trim(Input.RiskReason) ?? RiskReasonsText(view) : null;
        // OverrideRisk is called only when the level changes, or when the reason changes for a
        // level that is kept. A save that leaves both unchanged writes nothing.
        if (risk != file.RiskOverride || (risk is not null && reason != file.RiskOverrideReason))
        {
            wwft.OverrideRisk(file, risk, reason, Me);
        }
    }

    /// <summary>Writes every row of a person known to the file; rows of unknown people are
    /// skipped. Reports whether anything changed and whether a PEP was cleared.</summary>
    private async Task<(bool Changed, bool NotPep)> ApplyPersonsAsync(WwftFileView view)
    {
        var known = view.People.Select(p => p.PersonId)
            .Concat(view.Ubos.Select(u => u.PersonId)).ToHashSet();
        var changed = false;
        var notPep = false;
        foreach (var p in Input.Persons.Where(p => known.Contains(p.PersonId)))
        {
            var check = await wwft.PersonCheckAsync(CustomerId, p.PersonId);
            // The snapshot and the comparison below are value-tuple equality over the same six
            // fields. Only rows where one of them really changed are reported and marked as
            // changed.
            var before = (Status: check.PepStatus, At: check.PepCheckedOn, Note: check.PepNote,
                Method: check.IdentityMethod, VerifiedOn: check.IdentityVerifiedOn,
                OtherNationalities: check.OtherNationalities);
            check.PepStatus = WwftService.PepFromSwitch(p.IsPep, p.PepKind);
            // A checked-on date is always stored, whether or not the person is a PEP. Without a
            // posted date it is today.
            check.PepCheckedOn = p.PepCheckedOn ?? wwft.Today();
            // The note is kept only while the PEP switch is on. Switching it off clears the note.
            check.PepNote = p.IsPep ? Trim(p.PepNote) : null;
            // An undefined posted method is stored as None.
            check.IdentityMethod = Enum.IsDefined(p.Identity) ? p.Identity : WwftVerificationMethod.None;
            // A verification date exists only together with a method. Choosing None clears any
            // date that was posted.
            check.IdentityVerifiedOn = check.IdentityMethod != WwftVerificationMethod.None
                ? p.IdentityVerifiedOn ?? wwft.Today() : null;
            check.OtherNationalities = WwftService.CleanNationalities(p.OtherNationalities);
            if (before == (check.PepStatus, check.PepCheckedOn, check.PepNote,
                check.IdentityMethod, check.IdentityVerifiedOn, check.OtherNationalities)) continue;

            wwft.PersonCheckChanged(check, Me);
            changed = true;
            // This is set once any changed row ends up not being a PEP, and is never reset. It
            // triggers a single withdrawal pass for the whole company.
            notPep |= !WwftReviewTriggers.IsPep(check.PepStatus);
        }

        return (changed, notPep);
    }

    /// <summary>Writes the checklist fields of the form into the file.</summary>
    private async Task ApplyAsync(WwftFile file, WwftFileView view)
    {
        var input = Input;
        // An undefined posted method is stored as None, as for people.
        file.ClientVerificationMethod = Enum.IsDefined(input.ClientVerificationMethod)
            ? input.ClientVerificationMethod : WwftVerificationMethod.None;
        file.ClientVerifiedOn = input.ClientVerifiedOn;
        file.ClientVerificationNote = Trim(input.ClientVerificationNote);

        var now = clock.GetUtcNow();
        var representativeConfirmed = WwftAutoFill.ApplyRepresentative(file,
            input.RepresentativeName, input.RepresentativeConfirmed,
            view.RepresentativeSuggestion, Me, now, audit);

        file.RepresentativeVerified = input.RepresentativeVerified;
        file.RepresentativeAuthorityChecked = input.RepresentativeAuthorityChecked;

        file.UbosConfirmed = input.UbosConfirmed;
        file.UboRegisterCheckedOn = input.UboRegisterCheckedOn;
        file.UboRegisterDiscrepancy = input.UboRegisterDiscrepancy;
        file.UboRegisterDiscrepancyNote = Trim(input.UboRegisterDiscrepancyNote);
        // The reported date is kept only while the discrepancy box is ticked. Unticking it clears
        // the date even if one was posted.
        file.UboDiscrepancyReportedOn = input.UboRegisterDiscrepancy
            ? input.UboDiscrepancyReportedOn : null;

        file.SeniorApprovalOn = input.SeniorApprovalOn;
        file.SeniorApprovalBy = Trim(input.SeniorApprovalBy);

        var purpose = input.Purpose;
        var accepted = input.PurposeAccepted;
        // A fresh proposal is computed only when the posted purpose has non-blank text. With an
        // empty field ApplyPurpose gets null.
        var proposal = Trim(input.Purpose) != null ? await PurposeProposalAsync() : null;
        var proposalAccepted = WwftAutoFill.ApplyPurpose(file, purpose, accepted, proposal,
            Me, now, audit);
        file.HighRiskCountryCheckedOn = input.HighRiskCountryCheckedOn;
        file.Notes = Trim(input.Notes);

        // The audit entry records the purpose only as present or absent, and leaves out the
        // free-text notes.
        wwft.Touch(file, Me, new
        {
            ClientVerificationMethod = file.ClientVerificationMethod.ToString(), file.ClientVerifiedOn, file.RepresentativeVerified,
            file.RepresentativeAuthorityChecked, file.UbosConfirmed, file.UboRegisterCheckedOn,
            file.UboRegisterDiscrepancy, file.UboDiscrepancyReportedOn,
            file.SeniorApprovalOn, file.SeniorApprovalBy, HasPurpose = file.Purpose != null,
            file.RepresentativeAutoFilled, RepresentativeConfirmed = representativeConfirmed,
            PurposeToCheck = WwftAutoFill.PurposeToCheck(file), ProposalAccepted = proposalAccepted, file.HighRiskCountryCheckedOn
        });
    }

    /// <summary>Saves the form and asks the portal for a new proposal for the purpose; with
    /// <paramref name="replace"/> the proposal may replace the employee's own text.</summary>
    public async Task<IActionResult> OnPostProposePurposeAsync(bool replace)
    {
        if (await CompanyAsync() is null) return NotFound();
        var view = await wwft.LoadAsync(CustomerId);
        if (!Validate(view)) return await InvalidAsync(view);

        var file = await wwft.FileAsync(CustomerId, Me);
        // The form is applied first, so the proposal below is weighed against the text just
        // posted. The withdrawn reasons are not shown here.
        await ApplyAllAsync(file, view); // also saves the rest of the form
        var proposal = await PurposeProposalAsync();

        if (WwftAutoFill.UseProposal(file, proposal, replace, Me, clock.GetUtcNow(), audit))
        {
            Message = L["A new proposal is in the field. Read it and adjust it where needed."];
        }
        else
        {
            // Their own text is kept, and the new proposal is shown next to it.
            NewPurposeProposal = proposal;
            Message = L["Your own text was kept. The new proposal is shown below it; replace your text only if you want to."];
        }

        // One SaveChanges covers both the form and the proposal decision, so they are stored
        // together or not at all.
        await db.SaveChangesAsync();
        return Back("purpose");
    }

    /// <summary>Marks every person of the file that has no PEP status yet as not a PEP: a
    /// deliberate bulk answer, authored by the employee, after going through who is known to the
    /// portal. Nothing decided before is changed.</summary>
    public async Task<IActionResult> OnPostNoPepAsync()
    {
        if (await CompanyAsync() is null) return NotFound();

        var view = await wwft.LoadAsync(CustomerId);
        // The file must exist before person checks can be answered; its return value is not needed
        // here.
        await wwft.FileAsync(CustomerId, Me); // so that the answer can be given at all
        var count = 0;
        // Only the company's people are considered, not UBOs who appear only through a holding.
        // Distinct keeps a person with several roles from being counted twice.
        foreach (var personId in view.People.Select(p => p.PersonId).Distinct())
        {
            var check = await wwft.PersonCheckAsync(CustomerId, personId);
            // Any status other than NoCheck is an earlier decision and stays as it was, including
            // an earlier NotPep.
            if (check.PepStatus != WwftPepStatus.Unknown) continue;

            check.PepStatus = WwftPepStatus.NotPep;
            check.PepCheckedOn = wwft.Today();
            wwft.PersonCheckChanged(check, Me);
            count++;
        }

        await db.SaveChangesAsync();
        Message = L["{0} people recorded as not a PEP.", count];
        return Back("people");
    }

    /// <summary>Records a possible match as reviewed, or withdraws an earlier decision.</summary>
    public async Task<IActionResult> OnPostHitAsync(Guid hitId, WwftHitStatus status, string? note)
    {
        // The hit is looked up within this company only, so an id belonging to another company
        // gives NotFound, just like an undefined status.
        var hit = await db.WwftSanctionsHits.SingleOrDefaultAsync(
            h => h.Id == hitId && h.CustomerId == CustomerId);
        if (await CompanyAsync() is null || hit is null || !Enum.IsDefined(status)) return NotFound();

        var withdrawn = await wwft.ReviewHitAsync(hit, status, note, Me);
        await db.SaveChangesAsync();
        Message = withdrawn.Count > 0 ? L["Saved. This match no longer asks for a re-assessment."]
            : L["Saved."];
        return Back("sanctions");
    }

    /// <summary>The same screening as the daily one, for this company's people only.</summary>
    public async Task<IActionResult> OnPostScreenAsync()
    {
        // Screening is limited to this company. The message reports only matches that were newly
        // added.
        if (await CompanyAsync() is null) return NotFound();
        var added = await sanctions.ScreenAsync(customerId: CustomerId);
        Message = added == 0 ? L["Screened: no new possible matches."]
            : L["Screened: {0} new possible match(es) to review.", added];
        return Back("sanctions");
    }

    public async Task<IActionResult> OnPostAskAsync()
    {
        if (await CompanyAsync() is not { } company) return NotFound();
        var q = await questionnaires.OpenAsync(company, Me, await emails.BaseUrlAsync(), default);
        await db.SaveChangesAsync();
        // A null InvitedAt means OpenAsync emailed nobody, which the message reports as no active
        // contacts.
        Message = q.InvitedAt is null
            ? L["The questions are ready in the portal. Nobody was emailed: this company has no active contacts."]
            : L["The questions are ready in the portal and the contacts were emailed."];
        return Back("questionnaire");
    }

    /// <summary>The employee takes the client's answers and UBO proposals over into the file: the
    /// questions say what the client reports. The employee checks them and ticks the UBOs.</summary>
    public async Task<IActionResult> OnPostAcceptAsync(Guid questionnaireId)
    {
        var q = await db.WwftQuestionnaires.SingleOrDefaultAsync(
            x => x.Id == questionnaireId && x.CustomerId == CustomerId);
        if (await CompanyAsync() is null || q is null) return NotFound();

        var withdrawn = await questionnaires.AcceptAsync(q, Me);
        await db.SaveChangesAsync();
        Message = L["The answers were taken over into the file. Check the UBOs and tick them yourself."]
            + (withdrawn.Count > 0 ? " " + L["No longer a PEP: this no longer asks for a re-assessment."] : "");
        return Back("questionnaire");
    }

    /// <summary>Withdraws a round that was sent or answered, so the company can be asked
    /// again.</summary>
    public async Task<IActionResult> OnPostCancelQuestionsAsync(Guid questionnaireId)
    {
        var q = await db.WwftQuestionnaires.SingleOrDefaultAsync(
            x => x.Id == questionnaireId && x.CustomerId == CustomerId);
        if (await CompanyAsync() is null || q is null) return NotFound();

        // Only rounds that are Sent or Submitted are cancelled. Any other status redirects back
        // without a change or a message.
        if (q.Status is WwftQuestionnaireStatus.Open or WwftQuestionnaireStatus.Submitted)
        {
            questionnaires.Cancel(q);
            await db.SaveChangesAsync();
        }

        return Back("questionnaire");
    }

    public async Task<IActionResult> OnPostStartReviewAsync()
    {
        if (await CompanyAsync() is null) return NotFound();
        // When StartAsync returns false no message is set, and the page is simply shown again.
        if (await planning.StartAsync(CustomerId, Me)) Message = L["Review started. Everything from the previous review is still filled in; check what changed and complete the review."];
        return Back("review");
    }

    public async Task<IActionResult> OnPostCompleteAsync()
    {
        if (await CompanyAsync() is null) return NotFound();
        // CompleteAsync refuses while required checklist items are open. The dossier is handled
        // only after completion succeeded.
        if (await wwft.CompleteAsync(CustomerId, Me))
        {
            var saved = L["Review completed and recorded."].Value;
            var stored = await DossierAfterCompletingAsync();
            Message = $"{saved} {stored}";
        }
        else
        {
            Error = L["Not every required item of the checklist is done yet."];
        }

        return Back();
    }

    /// <summary>Downloads the review's dossier as a PDF and registers the download.</summary>
    public async Task<IActionResult> OnGetDossierAsync(Guid reviewId)
    {
        // The review must belong to this company, so a review id from another company gives
        // NotFound.
        var exists = await db.WwftReviews.AnyAsync(
            r => r.Id == reviewId && r.CustomerId == CustomerId);
        if (await CompanyAsync() is null || !exists
            || await dossiers.BuildAsync(reviewId) is not { } built) return NotFound();

        var (pdf, name) = built;
        // Every download is written to the audit log with the file name, before the file is sent.
        await audit.WriteAsync("wwft.dossier_downloaded", CustomerId, nameof(WwftReview),
            reviewId.ToString(), new { name });
        // The PDF names people, so browsers and proxies must not keep a copy.
        Response.Headers.CacheControl = "no-store"; // names the person
        return File(pdf, "application/pdf", name);
    }

    /// <summary>Puts the review's dossier in the company's SharePoint folder on request: the
    /// folder can be set after the review has been completed, or the upload failed in between.</summary>
    public async Task<IActionResult> OnPostDossierUploadAsync(Guid reviewId)
    {
        var exists = await db.WwftReviews.AnyAsync(
            r => r.Id == reviewId && r.CustomerId == CustomerId);
        // An upload can be retried by hand at any time. Success goes to Message, and every other
        // state goes to Error.
        if (await CompanyAsync() is null || !exists) return NotFound();

        var status = await dossiers.UploadAsync(reviewId, Me);
        if (status.State == WwftDossierState.Uploaded) Message = Outcome(status);
        else Error = Outcome(status);
        return Back("dossier");
    }

    /// <summary>What happened to the dossier after the review: put in the company's SharePoint
    /// folder, kept in the portal, or retried later on.</summary>
    private async Task<string> DossierAfterCompletingAsync()
    {
        try
        {
            // The completed review is taken as the one with the newest CompletedAt. FirstAsync
            // throws when there is none, and the catch below handles that too.
            var reviewId = await db.WwftReviews.AsNoTracking()
                .Where(r => r.CustomerId == CustomerId)
                .OrderByDescending(r => r.CompletedAt).Select(r => r.Id).FirstAsync();
            var status = await dossiers.UploadAsync(reviewId, Me);
            return Outcome(status);
        }
        catch (Exception e)
        {
            logger.LogError(e, "The WWFT dossier of customer {CustomerId} could not be handled after completing the review.", CustomerId);
            return L["The dossier could not be put in SharePoint now; the portal tries again every day."];
        }
    }

    /// <summary>
    /// Only Uploaded counts as success. Every state other than NotConfigured falls through to the
    /// retry text, with the service's error key translated or a fallback key.
    /// </summary>
    private string Outcome(WwftDossierStatus status) => status.State switch
    {
        WwftDossierState.Uploaded => L["The dossier (PDF) is in the company's SharePoint folder, in \"{0}\".", "Wwft"].Value,
        WwftDossierState.NotConfigured => L["SharePoint is not set up, so the dossier was not stored there. Download it from this page."].Value,
        _ => L["The dossier could not be put in SharePoint: {0} The portal tries again every day.", L[status.Error ?? "SharePoint could not be reached."]].Value
    };

    /// <summary>
    /// Every post ends with a redirect to this page, so a refresh does not post again. TempData
    /// carries the message, and the fragment scrolls to the section.
    /// </summary>
    private RedirectToPageResult Back(string? fragment = null)
        => RedirectToPage("/Admin/Wwft/File", null, new { CustomerId }, fragment);

    /// <summary>
    /// Blank or whitespace-only text is stored as null, so empty input never counts as an answer.
    /// </summary>
    private static string? Trim(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    public class FileInput
    {
        [Display(Name = "Verification method")] public WwftVerificationMethod ClientVerificationMethod { get; set; }
        [Display(Name = "Verified on")] public DateOnly? ClientVerifiedOn { get; set; }
        [Display(Name = "Note")][StringLength(500)] public string? ClientVerificationNote { get; set; }
        [Display(Name = "Representative's name")][StringLength(200)] public string? RepresentativeName { get; set; }
        [Display(Name = "Representative identified and identity verified")] public bool RepresentativeVerified { get; set; }
        [Display(Name = "Authority to represent checked (trade register or power of attorney)")] public bool RepresentativeAuthorityChecked { get; set; }
        [Display(Name = "I checked this name and the person's identification")] public bool RepresentativeConfirmed { get; set; }
        [Display(Name = "The UBOs above are correct and complete")] public bool UbosConfirmed { get; set; }
        [Display(Name = "UBO register extract checked on")] public DateOnly? UboRegisterCheckedOn { get; set; }
        [Display(Name = "The UBO register differs from what we know")] public bool UboRegisterDiscrepancy { get; set; }
        [Display(Name = "Difference and when it was reported to the KvK")][StringLength(1000)] public string? UboRegisterDiscrepancyNote { get; set; }
        [Display(Name = "Reported to the KvK on")] public DateOnly? UboDiscrepancyReportedOn { get; set; }
        [Display(Name = "Approved by senior management on")] public DateOnly? SeniorApprovalOn { get; set; }
        [Display(Name = "Approved by (name and function)")][StringLength(200)] public string? SeniorApprovalBy { get; set; }
        [Display(Name = "Purpose and nature of the relationship")][StringLength(2000)] public string? Purpose { get; set; }
        [Display(Name = "I read the proposal and it fits this client")] public bool PurposeAccepted { get; set; }
        [Display(Name = "High-risk third countries checked on")] public DateOnly? HighRiskCountryCheckedOn { get; set; }
        [Display(Name = "Notes")][StringLength(4000)] public string? Notes { get; set; }
        [Display(Name = "Risk level")] public WwftRiskLevel? RiskLevel { get; set; }
        [Display(Name = "Reason")][StringLength(1000)] public string? RiskReason { get; set; }

        /// <summary>One entry per person on the page, posted back by index with its hidden
        /// person id.</summary>
        public List<PersonInput> Persons { get; set; } = new();
    }

    public class PersonInput
    {
        public Guid PersonId { get; set; }
        [Display(Name = "PEP (politically exposed person)")] public bool IsPep { get; set; }

        /// <summary>What it concerns, once the switch is on: the person themselves, or their
        /// family member or known close associate.</summary>
        [Display(Name = "PEP status")] public WwftPepStatus PepKind { get; set; } = WwftPepStatus.Pep;
        [Display(Name = "Checked on")] public DateOnly? PepCheckedOn { get; set; }
        [Display(Name = "PEP details")][StringLength(1000)] public string? PepNote { get; set; }
        [Display(Name = "Identity verified with")] public WwftVerificationMethod Identity { get; set; }
        [Display(Name = "Verified on")] public DateOnly? IdentityVerifiedOn { get; set; }
        [Display(Name = "Other nationalities")][StringLength(100)] public string? OtherNationalities { get; set; }

        /// <summary>
        /// The kind starts at Pep unless the stored status is FamilyOrAssociate, so turning the
        /// switch on first selects the person themselves.
        /// </summary>
        public static PersonInput From(Guid personId, WwftPersonCheck? c) => new()
        {
            PersonId = personId,
            IsPep = c is not null && WwftReviewTriggers.IsPep(c.PepStatus),
            PepKind = c?.PepStatus == WwftPepStatus.FamilyOrAssociate
                    ? WwftPepStatus.FamilyOrAssociate : WwftPepStatus.Pep,
            PepCheckedOn = c?.PepCheckedOn,
            PepNote = c?.PepNote,
            Identity = c?.IdentityMethod ?? WwftVerificationMethod.None,
            IdentityVerifiedOn = c?.IdentityVerifiedOn,
            OtherNationalities = c?.OtherNationalities
        };
    }

    /// <summary>One person's row on the page, with its form input.</summary>
    public record PersonRow(
        int Index, PersonInput Input, string Name, List<string> Roles,
        UboCandidate? Ubo, WwftPersonCheck? Check);
}
