/*
 * Builds the model for a customer's structure issues list: it loads the issues from the validation
 * service unless the caller passes them, filters them by the advice and missing flags, sorts them
 * by severity, and asks for a contact suggestion only when the company node lacks a contact.
 */
using CustomerPortal.Services.Companies;
using Microsoft.AspNetCore.Mvc;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace CustomerPortal.Pages.Shared.Components.StructureIssues;

public class StructureIssuesViewComponent : ViewComponent
{
    readonly StructureValidation _validation;
    public StructureIssuesViewComponent(StructureValidation validation) => _validation = validation;

    public async Task<IViewComponentResult> InvokeAsync(
        System.Guid customerId,
        List<StructureIssue>? issues = null, string? returnUrl = null,
        bool advice = true, bool missing = true)
    {
        // A reload happens only for null, so an empty list from the caller stays empty.
        issues ??= await _validation.IssuesAsync(customerId, null, HttpContext.RequestAborted);
        issues = issues
            .Where(i => (advice || i.Severity != IssueSeverity.Advice)
                     && (missing || i.Severity != IssueSeverity.Missing || i.Code == "contact.missing"))
            .OrderBy(i => i.Severity)
            .ToList();
        var suggestion = issues.Any(i => i.Code == "contact.missing"
            && i.Node == StructureKeys.Company(customerId))
            ? await _validation.SuggestContactAsync(customerId, HttpContext.RequestAborted)
            : null;

        return View(new Model(customerId, issues, suggestion, returnUrl, advice));
    }

    public sealed record Model(
        System.Guid CustomerId,
        List<StructureIssue> Issues,
        ContactSuggestion? Suggestion,
        string? ReturnUrl,
        bool Advice);
}
