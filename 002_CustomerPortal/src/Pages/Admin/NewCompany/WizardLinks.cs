using Microsoft.AspNetCore.Mvc;

namespace CustomerPortal.Pages.Admin.NewCompany;

/// <summary>Addresses of the wizard's steps, and of the company's own page once it is no longer in
/// the wizard.</summary>
public static class WizardLinks
{
    /// <summary>The one line every wizard page shows for a company that stopped using it, kept here so
    /// the pages cannot drift apart by a word.</summary>
    public const string ExistingNote = "This company is already a client: it is managed on its own page, not in New company.";

    /// <summary>
    /// Step 3 lives under Customers, not under NewCompany. Any unknown step, 1 included, goes to
    /// the wizard's start.
    /// </summary>
    public static string Page(int step) => step switch
    {
        2 => "/Admin/NewCompany/Persons",
        3 => "/Admin/Customers/Structure",
        4 => "/Admin/NewCompany/Files",
        5 => "/Admin/NewCompany/Invite",
        _ => "/Admin/NewCompany/Index",
    };

    // Step 1's page takes the company's id under its own name; step 3 is also told it was reached
    // from the wizard.
    public static object Route(int step, Guid customerId) => step switch
    {
        1 => new { customerId },
        3 => new { id = customerId, from = "true" },
        _ => new { id = customerId },
    };

    /// <summary>
    /// The step number alone chooses both the page and the shape of its route values, so adding a
    /// step means updating both switches.
    /// </summary>
    public static string Url(IUrlHelper url, int step, Guid customerId)
        => url.Page(Page(step), Route(step, customerId))!;

    /// <summary>The company's own details page with the tab of the wizard step open, for a company that
    /// is already a client. Step 2–4 are the three middle wizard steps (company's people / structure /
    /// documents).</summary>
    public static string ExistingCompany(IUrlHelper url, int step, Guid customerId)
        => url.Page("/Admin/Customers/Details", null, new { id = customerId },
            null, null, step switch
            {
                2 => "tab-people",
                3 => "tab-structure",
                4 => "tab-documents",
                _ => null,
            })!;
}
