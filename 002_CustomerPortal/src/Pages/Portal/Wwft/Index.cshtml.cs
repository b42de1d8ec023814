using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using CustomerPortal.Data;
using CustomerPortal.Services.Companies;
using CustomerPortal.Services.Onboarding;
using CustomerPortal.Services.Wwft;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Localization;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;

namespace CustomerPortal.Pages.Portal.Wwft;

/// <summary>
/// The client's part of the WWFT file — the questions a client must answer for a round:
/// "owners changed" (when the ownership rules ask), "data correct", "purpose" and PEP, where
/// the money comes from for a high-risk client, and "are the ID documents still valid" on a
/// review round.
/// </summary>
public class IndexModel : PageModel
{
    private readonly CustomerPortal.Data.AppDbContext _db;

    private readonly CustomerPortal.Services.CurrentCustomer _current;

    private readonly CustomerPortal.Services.Wwft.WwftService _wwft;

    private readonly CustomerPortal.Services.Wwft.WwftQuestionnaires _questionnaires;

    private readonly CustomerPortal.Services.Wwft.IdentityVerificationService _identity;

    private readonly CustomerPortal.Services.Wwft.WwftSettingsStore _settings;

    private readonly CustomerPortal.Services.Onboarding.KnownAcross _known;

    private readonly IStringLocalizer<SharedResource> _L;

    public IndexModel(CustomerPortal.Data.AppDbContext db, CustomerPortal.Services.CurrentCustomer current, CustomerPortal.Services.Wwft.WwftService wwft, CustomerPortal.Services.Wwft.WwftQuestionnaires questionnaires, CustomerPortal.Services.Wwft.IdentityVerificationService identity, CustomerPortal.Services.Wwft.WwftSettingsStore settings, CustomerPortal.Services.Onboarding.KnownAcross known, IStringLocalizer<SharedResource> L)
    {
        _db = db;
        _current = current;
        _wwft = wwft;
        _questionnaires = questionnaires;
        _identity = identity;
        _settings = settings;
        _known = known;
        _L = L;
        Ubos = new List<CustomerPortal.Services.Wwft.UboCandidate>();
        People = new List<CustomerPortal.Services.Wwft.WwftPersonRow>();
        MyVerifications = new List<CustomerPortal.Data.WwftIdentityVerification>();
        Peps = new List<CustomerPortal.Services.Wwft.PepAnswer>();
        HighRiskCountryList = new List<string>();
        IdDocuments = new List<(string Person, DateOnly? Expiry)>();
        RecordedPeps = new Dictionary<Guid, WwftPepStatus>();
        KnownPeps = new Dictionary<Guid, KnownPep>();
    }

    /// <summary>The owners on the file.</summary>
    public List<CustomerPortal.Services.Wwft.UboCandidate> Ubos { get; private set; }

    public List<CustomerPortal.Services.Wwft.WwftPersonRow> People { get; private set; }

    public CustomerPortal.Data.Customer Customer { get; private set; }

    public CustomerPortal.Data.WwftQuestionnaire Questionnaire { get; private set; }

    /// <summary>High risk — so the round also asks where the money comes from.</summary>
    public bool AskSourceOfFunds { get; private set; }

    /// <summary>A private individual.</summary>
    public bool IsPrivate { get; private set; }

    /// <summary>
    /// Whether the round asks for owners at all — decided by the legal form and the ZZP flag.
    /// </summary>
    public bool AsksUbos { get; private set; }

    /// <summary>The identity check the client has to do.</summary>
    public CustomerPortal.Services.Wwft.IIdentityVerificationProvider Provider { get; private set; }

    public List<CustomerPortal.Data.WwftIdentityVerification> MyVerifications { get; private set; }

    public List<CustomerPortal.Services.Wwft.PepAnswer> Peps { get; private set; }

    /// <summary>The high-risk countries from the WWFT settings.</summary>
    public List<string> HighRiskCountryList { get; private set; }

    /// <summary>
    /// The office's profile of the client, read only.
    /// </summary>
    public CompanyProfile Profile { get; private set; }

    /// <summary>The people's identity documents on file with their latest expiry — filled on a review round.</summary>
    public List<(string Person, DateOnly? Expiry)> IdDocuments { get; private set; }

    /// <summary>The purpose recorded on the file.</summary>
    public string RecordedPurpose { get; private set; }

    /// <summary>The PEP answer recorded on the file for each person.</summary>
    public Dictionary<Guid, WwftPepStatus> RecordedPeps { get; private set; }

    /// <summary>What is already known about each person's PEP status — shown when the round is not a review.</summary>
    public Dictionary<Guid, KnownPep> KnownPeps { get; private set; }

    public DateOnly? ReviewDate { get; private set; }

    [TempData]
    public string Message { get; set; }

    [TempData]
    public string Error { get; set; }

    /// <summary>
    /// Parsing throws when the name-identifier claim is missing or not a Guid. The handlers call it
    /// only after a customer was found.
    /// </summary>
    private Guid UserId => Guid.Parse(User.FindFirstValue(System.Security.Claims.ClaimTypes.NameIdentifier));

    private async Task<bool> LoadAsync()
    {
        Customer customer = await _current.GetAsync();
        if (customer == null)
        {
            return false;
        }

        Customer = customer;
        Questionnaire = await _questionnaires.PendingAsync(customer.Id);

        CustomerPortal.Services.Wwft.WwftFileView file = await _wwft.LoadAsync(customer.Id);
        Ubos = file.Ubos;
        People = file.People;
        IsPrivate = file.LegalForm == CustomerPortal.Data.LegalForm.PrivateIndividual;
        // When this is false, the owner questions are skipped both in the completeness check and
        // in the submission.
        AsksUbos = CustomerPortal.Services.Companies.ClientFields.AsksUbos(file.LegalForm, customer.IsZzp);
        // Only a High risk level adds the source-of-funds question. Its answers are sent only in
        // that case.
        AskSourceOfFunds = file.Risk == CustomerPortal.Data.WwftRiskLevel.High;
        Peps = CustomerPortal.Services.Wwft.WwftQuestionnaires.Peps(Questionnaire);
        Profile = file.Profile;
        // The file's recorded answers.
        RecordedPurpose = file.File?.Purpose;
        RecordedPeps = file.PersonChecks.ToDictionary(c => c.Key, c => c.Value.PepStatus);
        ReviewDate = file.File?.NextReviewDate;

        // On a review round: the identity documents of the people on the file.
        if (Questionnaire?.ForReview ?? false)
        {
            // The people to choose from — the owners on the file, plus the one already
            // recorded as file's representative — whether or not they still own.
            List<(Guid, string)> ids = Ubos.Select(u => (u.PersonId, u.Name)).ToList();
            Guid? rep = file.File?.RepresentativePersonId;
            // The representative is added only when they are not already among the owners. When no
            // name is recorded, the name is an empty string.
            if (rep.HasValue && ids.All(p => p.Item1 != rep.Value))
            {
                ids.Add((rep.Value, file.File.RepresentativeName ?? ""));
            }
            // People in the Self or Owner role are added after the owners and the representative.
            // A person already in the list keeps the name entered first.
            foreach (WwftPersonRow p in file.People.Where(p => p.Roles.Contains(CompanyRole.Self) || p.Roles.Contains(CompanyRole.Owner)))
            {
                if (ids.All(x => x.Item1 != p.PersonId))
                {
                    ids.Add((p.PersonId, p.Name));
                }
            }

            List<Guid> idsSet = ids.Select(p => p.Item1).ToList();
            var docs = await _db.WwftIdDocuments.AsNoTracking()
                .Where(d => d.CustomerId == customer.Id && d.Status == WwftIdDocumentStatus.Confirmed && d.PersonId != null && idsSet.Contains(d.PersonId.Value))
                .Select(d => new { PersonId = d.PersonId.Value, d.ExpiryDate })
                .ToListAsync();
            // Only people with at least one matching document are listed, under the latest expiry
            // among their documents. If a person has documents from 2026-03-01 and 2028-07-15, the
            // list shows 2028-07-15. Max gives null only when every date for that person is null.
            // Names are sorted ignoring case under the current culture.
            IdDocuments = ids
                .Where(p => docs.Any(d => d.PersonId == p.Item1))
                .Select(p => (p.Item2, docs.Where(d => d.PersonId == p.Item1).Max(d => d.ExpiryDate)))
                .OrderBy(p => p.Item1, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }

        // What is already known about these people's PEP status.
        KnownPeps = await _known.PepsAsync(PepPeople().Select(p => p.PersonId).ToList(), UserId, customer.Id);

        CustomerPortal.Services.Wwft.WwftSettings settings = await _settings.GetAsync();
        HighRiskCountryList = settings.HighRiskCountries;

        Provider = await _identity.ProviderAsync();
        // Newest first — the identity check can be done more than once.
        MyVerifications = await _db.WwftIdentityVerifications.AsNoTracking()
            .Where(v => v.CustomerId == customer.Id && v.UserId == UserId)
            .OrderByDescending(v => v.VerifiedAt)
            .Take(5)
            .ToListAsync();

        return true;
    }

    /// <summary>Everyone who needs a PEP answer, the same for both sides — the answers are read with this order.</summary>
    public List<(Guid PersonId, string Name)> PepPeople()
        => People.Select(p => (p.PersonId, p.Name)).Concat(Ubos.Select(u => (u.PersonId, u.Name))).DistinctBy(p => p.PersonId).ToList();

    /// <summary>The truth on one place — what the form writes back and what a check screen quotes.</summary>
    public WwftQuestionsView Questions() => new(Questionnaire, PepPeople(), HighRiskCountryList,
        Questionnaire?.ForReview == true ? RecordedPurpose : null,
        Questionnaire?.ForReview == true ? RecordedPeps : null,
        AskSourceOfFunds, true, Questionnaire?.ForReview == true ? null : KnownPeps);

    public async Task<IActionResult> OnGetAsync()
    {
        // Forbid when no current customer is found, so the page never renders without one.
        return await LoadAsync() ? Page() : Forbid();
    }

    public async Task<IActionResult> OnPostAsync(string ubos, string uboChanges, string companyData, string idDocuments)
    {
        // LoadAsync fills the flags and lists that the checks below read: AsksUbos,
        // AskSourceOfFunds, IdDocuments and the PEP people.
        if (!await LoadAsync())
        {
            return Forbid();
        }

        // The round is answered from the account, and whose it is, is in the database.
        WwftQuestionnaire questionnaire = Questionnaire == null ? null : await _db.WwftQuestionnaires.SingleOrDefaultAsync(x => x.Id == Questionnaire.Id && x.CustomerId == Customer.Id);
        if (questionnaire == null)
        {
            Error = _L["There are no open WWFT questions for your company."];
            // Error and Message are TempData, so they survive the redirect and show once on the
            // next GET.
            return RedirectToPage();
        }

        // The same reading as the check, with the answers this form posts.
        bool askIds = questionnaire.ForReview && IdDocuments.Count > 0;
        WwftClientAnswers answers = WwftClientAnswers.Read(Request.Form, PepPeople(), HighRiskCountryList, _L);
        // A round is incomplete without a purpose. When owners are asked, it also needs a literal
        // "yes" or "no", and a description of the changes on "no". A review round needs a "yes" or
        // "no" on the company data. The ID question needs a "yes" or "no" only when askIds holds.
        // Any other value, including a different casing, counts as unanswered.
        bool incomplete = string.IsNullOrWhiteSpace(answers.Purpose) || (AsksUbos && ubos is not ("yes" or "no")) || (AsksUbos && ubos == "no" && string.IsNullOrWhiteSpace(uboChanges))
            || (questionnaire.ForReview && companyData is not ("yes" or "no")) || (askIds && idDocuments is not ("yes" or "no"));
        if (incomplete)
        {
            Error = _L["Answer every question. If the owners listed are not correct, describe what is different."];
            return RedirectToPage();
        }

        // When a question was not asked, null is passed so that no answer is recorded for it.
        // Sending false instead would mean "no".
        await _questionnaires.SubmitAsync(
            questionnaire,
            answers.Purpose,
            // Only when the round asked — otherwise the office's recorded answer stands (NULL).
            AsksUbos ? ubos == "yes" : null,
            // What is different about the owners, when the round asked.
            AsksUbos ? uboChanges : null,
            AskSourceOfFunds ? answers.SourceOfFunds : null,
            answers.Peps,
            UserId,
            User.Identity?.Name,
            companyDataOk: questionnaire.ForReview ? companyData == "yes" : null,
            idDocumentsValid: askIds ? idDocuments == "yes" : null,
            fundsKinds: AskSourceOfFunds ? answers.FundsKinds : null,
            highRiskTies: answers.HighRiskTies, highRiskCountries: answers.HighRiskCountries);
        await _db.SaveChangesAsync();

        Message = _L["Thank you. Your answers were sent to your advisor."];
        return RedirectToPage();
    }

    /// <summary>Starts the identity check — through the iDIN page when that is the provider, otherwise with the provider's own flow.</summary>
    public async Task<IActionResult> OnGetVerifyAsync()
    {
        CustomerPortal.Data.Customer customer = await _current.GetAsync();
        if (customer == null)
        {
            return Forbid();
        }

        try
        {
            // The iDIN provider runs through the local Idin page. The return path is escaped so
            // the page can send the client back here. LocalRedirect refuses any target outside
            // this site.
            if (await _identity.ProviderAsync() is CustomerPortal.Services.Wwft.CmIdinProvider)
            {
                return LocalRedirect($"/Portal/Idin?handler=Start&back={Uri.EscapeDataString("/Portal/Wwft")}");
            }
            string url = await _identity.BeginAsync(HttpContext, customer.Id, UserId, CustomerPortal.Services.Wwft.IdentityVerificationService.ReturnUrl(Request));
            return Redirect(url);
        }
        catch (Exception ex) when (ex is CustomerPortal.Services.Wwft.IdentityVerificationException or System.Net.Http.HttpRequestException or TaskCanceledException or System.Text.Json.JsonException)
        {
            Error = _L["The identity check could not be started. Try again later or contact your advisor."];
            return RedirectToPage();
        }
    }
}
