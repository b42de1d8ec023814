namespace CustomerPortal.Pages.Admin.NewCompany;

/// <summary>The numbers of the new-company wizard's steps, as <see cref="WizardLinks"/> maps them to pages.</summary>
public static class NewCompanySteps
{
    /// <summary>Step 4: the company's files.</summary>
    public const int Documents = 4;
}
