namespace CustomerPortal.Services.Wwft;

using System.Collections.Generic;
using System.Text.Json;
using CustomerPortal.Data;
using CustomerPortal.Services.Companies;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;

/// <summary>
/// The WWFT client questionnaire: the portal form a customer answers on the purpose of the
/// relationship, their UBOs, the source of funds, ties to high-risk countries and who is a
/// PEP. It is opened as an invitation or for a review, submitted by the customer or filled
/// from onboarding, and accepted onto the monitoring file by an employee.
/// </summary>
public class WwftQuestionnaires(
    AppDbContext db, AuditLog audit, WwftService wwft, WwftEmails emails, TimeProvider clock,
    CompanyDataService companyData, IStringLocalizer<SharedResource> L)
{
    /// <summary>The customer's unfinished questionnaire, if any — one at a time.</summary>
    public Task<WwftQuestionnaire?> PendingAsync(Guid customerId, CancellationToken ct = default) =>
        db.WwftQuestionnaires
            .Where(q => q.CustomerId == customerId
                && (q.Status == WwftQuestionnaireStatus.Open || q.Status == WwftQuestionnaireStatus.Submitted))
            .OrderByDescending(q => q.CreatedAt)
            .FirstOrDefaultAsync(ct);

    /// <summary>
    /// Opens the invitation for a customer — the questionnaire is created even when no
    /// e-mail could be queued, and then carries no invitation date. When one is already
    /// pending it is reused, and marked for review when asked.
    /// </summary>
    public async Task<WwftQuestionnaire> OpenAsync(
        Customer customer, string? createdBy, string? baseUrl = null, CancellationToken ct = default,
        bool forReview = false, DateOnly? reviewDue = null)
    {
        var byName = createdBy;
        var reviewDate = reviewDue;
        baseUrl ??= await emails.BaseUrlAsync(null, ct);
        var pending = await PendingAsync(customer.Id, ct);
        if (pending is not null)
        {
            // Reusing a pending questionnaire only ever sets ForReview, never clears it, and sends
            // no new e-mail.
            if (forReview && !pending.ForReview)
            {
                pending.ForReview = true;
                audit.Add("wwft.questionnaire_created", customer.Id, "WwftQuestionnaire", pending.Id.ToString(),
                    new { reused = true, forReview }, actor: byName);
            }
            return pending;
        }

        var now = clock.GetUtcNow();
        var q = new WwftQuestionnaire
        {
            Id = Guid.NewGuid(),
            CustomerId = customer.Id,
            Status = WwftQuestionnaireStatus.Open,
            CreatedAt = now,
            CreatedByName = byName,
            ForReview = forReview,
        };
        db.WwftQuestionnaires.Add(q);

        // InvitedAt is set only when at least one e-mail was queued; the questionnaire is still
        // added and returned either way.
        if (await emails.QueueQuestionnaireAsync(customer, baseUrl, ct,
                forReview ? WwftEmails.QuestionnaireMail.ReviewCheck : WwftEmails.QuestionnaireMail.Questions,
                reviewDate) > 0)
            q.InvitedAt = now;

        audit.Add("wwft.questionnaire_created", customer.Id, "WwftQuestionnaire", q.Id.ToString(),
            new { invited = q.InvitedAt.HasValue, forReview }, actor: byName);
        return q;
    }

    /// <summary>
    /// Sends the system's single reminder for an unanswered questionnaire — nothing is
    /// recorded when no e-mail could be queued.
    /// </summary>
    public async Task<bool> RemindAsync(
        WwftQuestionnaire q, Customer customer, DateOnly? reviewDate, CancellationToken ct = default)
    {
        // Only one reminder is ever sent: a questionnaire already reminded, or no longer open,
        // returns false.
        if (q.Status != WwftQuestionnaireStatus.Open || q.RemindedAt.HasValue)
            return false;
        if (await emails.QueueQuestionnaireAsync(customer, null, ct, WwftEmails.QuestionnaireMail.Reminder,
                reviewDate) == 0)
            return false;
        // RemindedAt is set only after a mail was queued, so a failed attempt can be retried
        // later.
        q.RemindedAt = clock.GetUtcNow();
        audit.Add("wwft.questionnaire_reminded", q.CustomerId, "WwftQuestionnaire", q.Id.ToString(),
            actor: "system");
        return true;
    }

    public void Cancel(WwftQuestionnaire q)
    {
        q.Status = WwftQuestionnaireStatus.Cancelled;
        audit.Add("wwft.questionnaire_cancelled", q.CustomerId, "WwftQuestionnaire", q.Id.ToString());
    }

    /// <summary>
    /// The client's submission. An answer about someone who is neither on the file, a UBO
    /// nor passed in as an extra person is dropped.
    /// </summary>
    public async Task SubmitAsync(
        WwftQuestionnaire q, string? purpose, bool? ubosCorrect, string? uboChanges,
        string? sourceOfFunds, IReadOnlyList<PepAnswer> peps, Guid userId, string? userName,
        CancellationToken ct = default, bool? companyDataOk = null,
        bool? idDocumentsValid = null, IReadOnlyList<string>? fundsKinds = null,
        bool? highRiskTies = null, IReadOnlyList<string>? highRiskCountries = null,
        IReadOnlyCollection<Guid>? alsoPeople = null)
    {
        // Review-only confirmations are kept only on a review questionnaire; on an invitation they
        // are forced to null whatever the caller passed.
        q.CompanyDataCorrect = q.ForReview ? companyDataOk : null;
        q.IdDocumentsValid = q.ForReview ? idDocumentsValid : null;
        var people = await WwftPeople.LoadAsync(db, [q.CustomerId], ct);
        var ubos = await wwft.UbosAsync(q.CustomerId, ct);
        var allowed = people.Select(p => p.PersonId).Concat(ubos.Select(u => u.PersonId))
            .Concat(alsoPeople ?? []).ToHashSet();
        q.Purpose = Clean(purpose, 2000);
        q.UbosCorrect = ubosCorrect;
        // UBO changes are stored only when the customer said the UBOs are not correct; a null or
        // true answer clears them.
        q.UboChanges = ubosCorrect == false ? Clean(uboChanges, 2000) : null;
        q.SourceOfFunds = Clean(sourceOfFunds, 2000);
        // Unknown fund kinds are filtered against the option list and duplicates removed; an empty
        // or missing list stores null, as does a list with no known kinds only if Join yields an
        // empty string, which it stores as "".
        q.SourceOfFundsKinds = fundsKinds is { Count: > 0 }
            ? string.Join(",", fundsKinds.Where(k => WwftAnswerOptions.FundsKinds.Any(f => f.Key == k)).Distinct())
            : null;
        q.HighRiskTies = highRiskTies;
        // Countries are kept only as two upper-case ASCII letters, deduplicated and sorted, so
        // "nl" or "NLD" is dropped. They are stored only when ties were declared true.
        q.HighRiskCountries = highRiskTies == true && highRiskCountries is { Count: > 0 }
            ? string.Join(",", highRiskCountries.Where(c => c.Length == 2 && c.All(char.IsAsciiLetterUpper))
                .Distinct().Order())
            : null;
        q.PepAnswersJson = JsonSerializer.Serialize(peps
            .Where(p => allowed.Contains(p.PersonId))
            .Select(p => p with { Name = Clean(p.Name, 250) ?? "", Detail = Clean(p.Detail, 500) })
            .ToList(), WwftService.Json);
        q.Status = WwftQuestionnaireStatus.Submitted;
        q.SubmittedAt = clock.GetUtcNow();
        q.SubmittedByUserId = userId;
        q.SubmittedByName = userName;
        audit.Add("wwft.questionnaire_submitted", q.CustomerId, "WwftQuestionnaire", q.Id.ToString(),
            new { ubosCorrect, q.CompanyDataCorrect, q.IdDocumentsValid, q.HighRiskTies, q.FromOnboarding });
    }

    /// <summary>
    /// Opening a file stage: the same questionnaire as the regular chase, filled from
    /// onboarding — creates one (already submitted) or completes the open invitation the
    /// customer has not answered yet.
    /// </summary>
    public async Task<WwftQuestionnaire> SubmitFromOnboardingAsync(
        Guid customerId, WwftClientAnswers answers, Guid userId, string? userName,
        IReadOnlyCollection<Guid> alsoPeople, CancellationToken ct = default,
        bool? ubosCorrect = null, string? uboChanges = null)
    {
        var q = await PendingAsync(customerId, ct);
        if (q is null)
        {
            q = new WwftQuestionnaire
            {
                Id = Guid.NewGuid(),
                CustomerId = customerId,
                Status = WwftQuestionnaireStatus.Open,
                CreatedAt = clock.GetUtcNow(),
                CreatedByName = userName,
                FromOnboarding = true,
            };
            db.WwftQuestionnaires.Add(q);
            // This audit entry records forReview as true although the new questionnaire is not
            // marked for review.
            audit.Add("wwft.questionnaire_created", customerId, "WwftQuestionnaire", q.Id.ToString(),
                new { reused = false, forReview = true }, actor: userName);
        }
        // When the caller gives no UBO answer the questionnaire's earlier answer and changes are
        // carried over, and the review confirmations are always passed back as already stored, so
        // onboarding never overwrites them.
        await SubmitAsync(q, answers.Purpose, ubosCorrect ?? q.UbosCorrect, ubosCorrect is null ? q.UboChanges : uboChanges,
            answers.SourceOfFunds, answers.Peps, userId,
            userName, ct, q.CompanyDataCorrect, q.IdDocumentsValid, answers.FundsKinds,
            answers.HighRiskTies, answers.HighRiskCountries, alsoPeople);
        return q;
    }

    /// <summary>Whether the submission raises the risk: high-risk ties or a declared PEP.</summary>
    public static bool RaisesRisk(WwftQuestionnaire q) =>
        q.HighRiskTies == true || Peps(q).Any(p => p.Pep == true);

    /// <summary>The PEP answers on the questionnaire — empty until submitted.</summary>
    public static List<PepAnswer> Peps(WwftQuestionnaire? q) =>
        string.IsNullOrEmpty(q?.PepAnswersJson)
            ? []
            : JsonSerializer.Deserialize<List<PepAnswer>>(q.PepAnswersJson, WwftService.Json) ?? [];

    /// <summary>
    /// The take-over: the submitted answers land on the monitoring file — the purpose when
    /// none is set, the source of funds on the company data when none is set, the PEP
    /// answers on the person checks and the declared high-risk countries. When anyone was
    /// declared not to be a PEP, returns the review reasons withdrawn for them.
    /// </summary>
    public async Task<List<WwftReviewReason>> AcceptAsync(
        WwftQuestionnaire q, string? byName, CancellationToken ct = default)
    {
        // Accepting anything but a submitted questionnaire does nothing and withdraws no reasons,
        // so a second accept is harmless.
        if (q.Status != WwftQuestionnaireStatus.Submitted) return [];
        var file = await wwft.FileAsync(q.CustomerId, byName, ct);
        // Answers fill the purpose only when the file has none; an existing purpose is never
        // replaced.
        if (string.IsNullOrWhiteSpace(file.Purpose) && q.Purpose is not null)
            file.Purpose = q.Purpose;
        if (q.SourceOfFunds is not null || q.SourceOfFundsKinds is not null)
        {
            var edit = await companyData.BeginAsync(q.CustomerId,
                new ProfileActor(Guid.Empty, byName ?? "", false), "wwft-questionnaire", ct);
            // The source of funds is written only when the profile has none yet, and the edit is
            // recorded as not editable by the customer.
            if (edit is not null && string.IsNullOrWhiteSpace(edit.Profile?.SourceOfFunds))
            {
                companyData.Set(edit, nameof(CompanyProfile.SourceOfFunds),
                    WwftAnswerOptions.Describe(q.SourceOfFundsKinds, q.SourceOfFunds, L), strict: false);
                companyData.Record(edit, null);
            }
        }
        var today = wwft.Today();
        // Unanswered PEP entries are skipped, leaving those person checks untouched.
        foreach (var answer in Peps(q).Where(a => a.Pep is not null))
        {
            var check = await wwft.PersonCheckAsync(q.CustomerId, answer.PersonId, ct);
            // Family applies only to a yes answer; a no answer is Not regardless of Family.
            check.PepStatus = answer.Pep!.Value
                ? (answer.Family ? WwftPepStatus.FamilyOrAssociate : WwftPepStatus.Pep)
                : WwftPepStatus.NotPep;
            check.PepCheckedOn = today;
            // The note is cut to 1000 characters after the detail is appended, so a long detail is
            // truncated rather than the date.
            check.PepNote = Clean("Self-declaration in the portal "
                + q.SubmittedAt?.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)
                + (string.IsNullOrWhiteSpace(answer.Detail) ? "" : ": " + answer.Detail), 1000);
            wwft.PersonCheckChanged(check, byName);
        }
        // A null answer on ties leaves the declared countries as they were; false clears them.
        if (q.HighRiskTies is not null)
            file.DeclaredHighRiskCountries = q.HighRiskTies == true ? q.HighRiskCountries : null;
        q.Status = WwftQuestionnaireStatus.Accepted;
        q.AcceptedAt = clock.GetUtcNow();
        q.AcceptedByName = byName;
        wwft.Touch(file, byName, new { feed = q.Id });
        audit.Add("wwft.questionnaire_accepted", q.CustomerId, "WwftQuestionnaire", q.Id.ToString());
        // Cleared-PEP review reasons are withdrawn only when at least one person was declared not
        // a PEP, after the checks above have been changed.
        return Peps(q).Any(p => p.Pep == false)
            ? await wwft.WithdrawClearedPepsAsync(q.CustomerId, byName, ct) : [];
    }

    /// <summary>
    /// Blank input becomes null; control characters except newline are removed after trimming, then
    /// the text is cut to max, e.g. a 2,500-character purpose keeps its first 2,000.
    /// </summary>
    private static string? Clean(string? value, int max)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        var clean = new string(value.Trim().Where(c => !char.IsControl(c) || c == '\n').ToArray());
        return clean.Length > max ? clean[..max] : clean;
    }
}

/// <param name="Name">The person's name as submitted.</param>
/// <param name="Pep">Whether the person is a PEP, yes or no. Null until answered.</param>
/// <param name="Detail">Free text — which office and since when.</param>
/// <param name="Family">The answer is about a family member or close associate.</param>
public record PepAnswer(Guid PersonId, string Name, bool? Pep, string? Detail, bool Family = false);
