namespace CustomerPortal.Pages.Admin.TaxRules
{
    /// <summary>The tax rules page: look at, change and exchange the rates and amounts per year.</summary>
    [RequirePermission(PortalPermission.ManageTaxRules)]
    public class IndexModel(
        TaxRulesService rulesService,
        ILawChangeExporter? exporter,
        ILawTracker? tracker,
        ILogger<IndexModel>? logger = null) : PageModel
    {
        /// <summary>The year on the page: the year the office picked, by default the year of today.</summary>
        [FromRoute(Name = "year")]
        [TaxRuleYear]
        public int? Year { get; set; }
    }
}
