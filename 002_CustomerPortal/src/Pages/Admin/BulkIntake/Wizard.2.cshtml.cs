/*
 * Renders the admin review page for a bulk license intake as an HTML form that shows imported rows
 * grouped by company and by license type, ready for editing and resubmission. ExecuteAsync reads
 * Model.State. It shows State.Message when Success is false. Otherwise it lays out State.Payload
 * as datalists of suggested values, then one card per company, one table per license group and one
 * editable table row per entry. Each row posts its fields under repeated names such as row-id and
 * row-Unit, so the receiving handler gets parallel value lists in document order. The injected
 * services and the page context must be set before ExecuteAsync runs, because Model and Html are
 * read through them.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.EntityFrameworkCore;
using System.Security.Claims;
using CustomerPortal.Data;
using CustomerPortal.Services.Documents;

namespace CustomerPortal.Pages.Admin.BulkIntake
{
    /// <summary>
    /// RouteTemplate "{id:guid}" appends a required id segment to this page's route, and the
    /// constraint admits only values that parse as a GUID, so a request with a non-GUID segment
    /// does not match this page. Identifier ties the class to its .cshtml path.
    /// </summary>
    [Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("RouteTemplate", "{id:guid}")]
    [Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Pages/Admin/BulkIntake/Wizard.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed class Pages_Admin_BulkIntake_Wizard : global::Microsoft.AspNetCore.Mvc.RazorPages.Page
    {
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperExecutionContext __tagHelperExecutionContext = null!;
        /// <summary>
        /// The runner is built eagerly with the instance. The scope manager below is built only on
        /// first use.
        /// </summary>
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner __tagHelperRunner = new global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner();
        private string __tagHelperStringValueBuffer = null!;
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager __backed__tagHelperScopeManager = null!;
        /// <summary>
        /// Lazily creates the scope manager on first read and reuses it afterwards, wiring it to
        /// the base page's StartTagHelperWritingScope and EndTagHelperWritingScope so that tag
        /// helper content is captured into its own writer.
        /// </summary>
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager __tagHelperScopeManager
        {
            // Tells nullable analysis that the backing field is non-null once this getter returns,
            // which matches the create-if-null step below.
            [global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(__backed__tagHelperScopeManager))]
            get
            {
                if (__backed__tagHelperScopeManager == null)
                {
                    __backed__tagHelperScopeManager = new global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager(StartTagHelperWritingScope, EndTagHelperWritingScope);
                }
                return __backed__tagHelperScopeManager;
            }
        }
        private global::Microsoft.AspNetCore.Mvc.Razor.TagHelpers.UrlResolutionTagHelper __Microsoft_AspNetCore_Mvc_Razor_TagHelpers_UrlResolutionTagHelper = null!;
        private global::Microsoft.AspNetCore.Mvc.TagHelpers.LinkTagHelper __Microsoft_AspNetCore_Mvc_TagHelpers_LinkTagHelper = null!;
        private global::Microsoft.AspNetCore.Mvc.TagHelpers.ScriptTagHelper __Microsoft_AspNetCore_Mvc_TagHelpers_ScriptTagHelper = null!;
        private global::Microsoft.AspNetCore.Mvc.TagHelpers.AnchorTagHelper __Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper = null!;
        private global::Microsoft.AspNetCore.Mvc.TagHelpers.PartialTagHelper __Microsoft_AspNetCore_Mvc_TagHelpers_PartialTagHelper = null!;
        private global::Microsoft.AspNetCore.Mvc.TagHelpers.FormTagHelper __Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper = null!;
        private global::Microsoft.AspNetCore.Mvc.TagHelpers.RenderAtEndOfFormTagHelper __Microsoft_AspNetCore_Mvc_TagHelpers_RenderAtEndOfFormTagHelper = null!;
        private global::Microsoft.AspNetCore.Mvc.TagHelpers.SelectTagHelper __Microsoft_AspNetCore_Mvc_TagHelpers_SelectTagHelper = null!;
        private global::Microsoft.AspNetCore.Mvc.TagHelpers.OptionTagHelper __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper = null!;
        private global::Microsoft.AspNetCore.Mvc.TagHelpers.FormActionTagHelper __Microsoft_AspNetCore_Mvc_TagHelpers_FormActionTagHelper = null!;
        #pragma warning disable 1998
        /// <summary>
        /// Marked async but contains no await, so the whole page is written synchronously into the
        /// page output. WriteLiteral emits markup as-is. Write HTML-encodes its argument unless it
        /// is already HTML content, and it writes nothing for null.
        /// </summary>
        public override async global::System.Threading.Tasks.Task ExecuteAsync()
        {
            WriteLiteral("\r\n");
#nullable restore
#line 3 "/Users/pelteto/CustomerPortal/license_portal/Pages/Admin/BulkIntake/Wizard.cshtml"
  
    // The title is stored in ViewData first and then echoed into the h1 further down, so the
    // heading and any other reader of ViewData["Title"] show the same text.
    ViewData["Title"] = "Bulk Intake Review";
    // Short alias for the parsed intake data. It is dereferenced only inside the success branch,
    // so a failed state never touches it.
    var m = Model.State.Payload;

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n<div class=\"container-fluid\">\r\n    <div class=\"row\">\r\n        <div class=\"col-12\">\r\n            <h1 class=\"h3 mb-3\">");
#nullable restore
#line 9 "/Users/pelteto/CustomerPortal/license_portal/Pages/Admin/BulkIntake/Wizard.cshtml"
                          Write(ViewData["Title"]);

#line default
#line hidden
#nullable disable
            WriteLiteral("</h1>\r\n            <p>File: <code>");
#nullable restore
#line 10 "/Users/pelteto/CustomerPortal/license_portal/Pages/Admin/BulkIntake/Wizard.cshtml"
                    // A null FilePath is shown as "(manual)", for example when no file path was
                    // recorded for the intake.
                    Write(Model.State.FilePath ?? "(manual)");

#line default
#line hidden
#nullable disable
            WriteLiteral("</code></p>\r\n        </div>\r\n    </div>\r\n\r\n");
#nullable restore
#line 13 "/Users/pelteto/CustomerPortal/license_portal/Pages/Admin/BulkIntake/Wizard.cshtml"
     // Exactly one of two layouts is written. A failed state gets a red alert holding
     // State.Message and no form. A successful state gets the full editable form.
     if (!Model.State.Success)
    {

#line default
#line hidden
#nullable disable
            WriteLiteral("        <div class=\"alert alert-danger\">\r\n            <p class=\"mb-0\">");
#nullable restore
#line 16 "/Users/pelteto/CustomerPortal/license_portal/Pages/Admin/BulkIntake/Wizard.cshtml"
                       Write(Model.State.Message);

#line default
#line hidden
#nullable disable
            WriteLiteral("</p>\r\n        </div>\r\n\r\n");
#nullable restore
#line 19 "/Users/pelteto/CustomerPortal/license_portal/Pages/Admin/BulkIntake/Wizard.cshtml"
    }
    else
    {

#line default
#line hidden
#nullable disable
            // The form is URL-encoded, not multipart, so every field below arrives as plain
            // name/value pairs. Autocomplete is off so the browser does not prefill the row
            // inputs.
            WriteLiteral("        <form method=\"post\"\r\n              enctype=\"application/x-www-form-urlencoded\"\r\n              id=\"wizardForm\"\r\n              autocomplete=\"off\"\r\n              action=\"");
            // A null page name means the current page. Adding the "Submit" handler and the id
            // route value gives an action URL that posts back here to the Submit handler with the
            // same GUID id.
            Write(Url.Page(null, "Submit", new { id = Model.Id }));
            WriteLiteral("\">\r\n            ");
            // Emits the hidden anti-forgery field. Razor Pages validate this token on POST by
            // default, so removing it would make the submit request be rejected.
            Write(Html.AntiForgeryToken());
            WriteLiteral("\r\n            <input type=\"hidden\" name=\"id\"    value=\"");
            // Sends the id again as a form field alongside the id already carried in the action
            // URL's route.
            Write(Model.Id);
            WriteLiteral("\">\r\n            <input type=\"hidden\" name=\"state\" value=\"");
#nullable restore
#line 27 "/Users/pelteto/CustomerPortal/license_portal/Pages/Admin/BulkIntake/Wizard.cshtml"
                                                // Returns Model.State.ProtectedToken to the server
                                                // unchanged under the field name "state". It is
                                                // HTML-encoded on output and the browser decodes it
                                                // back when posting.
                                                Write(Model.State.ProtectedToken);

#line default
#line hidden
#nullable disable
            WriteLiteral("\">\r\n");
            // The three datalists offer suggestion values for the Unit, Features and Country
            // inputs through their list attributes. Browsers still accept free text that is not in
            // the list, and an empty collection just yields an empty suggestion list.
            WriteLiteral("            <datalist id=\"dl-units\">\r\n");
#nullable restore
#line 29 "/Users/pelteto/CustomerPortal/license_portal/Pages/Admin/BulkIntake/Wizard.cshtml"
                 // Each unit becomes one option value, HTML-encoded by Write. A duplicate unit
                 // simply produces a duplicate suggestion.
                 foreach (var u in m.Units)
                {

#line default
#line hidden
#nullable disable
            WriteLiteral("                    <option value=\"");
#nullable restore
#line 30 "/Users/pelteto/CustomerPortal/license_portal/Pages/Admin/BulkIntake/Wizard.cshtml"
                              Write(u);

#line default
#line hidden
#nullable disable
            WriteLiteral("\" />\r\n");
#nullable restore
#line 31 "/Users/pelteto/CustomerPortal/license_portal/Pages/Admin/BulkIntake/Wizard.cshtml"
                }

#line default
#line hidden
#nullable disable
            WriteLiteral("            </datalist>\r\n");
            WriteLiteral("            <datalist id=\"dl-features\">\r\n");
#nullable restore
#line 35 "/Users/pelteto/CustomerPortal/license_portal/Pages/Admin/BulkIntake/Wizard.cshtml"
                 foreach (var f in m.Features)
                {

#line default
#line hidden
#nullable disable
            WriteLiteral("                    <option value=\"");
#nullable restore
#line 36 "/Users/pelteto/CustomerPortal/license_portal/Pages/Admin/BulkIntake/Wizard.cshtml"
                              Write(f);

#line default
#line hidden
#nullable disable
            WriteLiteral("\" />\r\n");
#nullable restore
#line 37 "/Users/pelteto/CustomerPortal/license_portal/Pages/Admin/BulkIntake/Wizard.cshtml"
                }

#line default
#line hidden
#nullable disable
            WriteLiteral("            </datalist>\r\n");
            WriteLiteral("            <datalist id=\"dl-countries\">\r\n");
#nullable restore
#line 41 "/Users/pelteto/CustomerPortal/license_portal/Pages/Admin/BulkIntake/Wizard.cshtml"
                 foreach (var c in m.Countries)
                {

#line default
#line hidden
#nullable disable
            WriteLiteral("                    <option value=\"");
#nullable restore
#line 42 "/Users/pelteto/CustomerPortal/license_portal/Pages/Admin/BulkIntake/Wizard.cshtml"
                              Write(c);

#line default
#line hidden
#nullable disable
            WriteLiteral("\" />\r\n");
#nullable restore
#line 43 "/Users/pelteto/CustomerPortal/license_portal/Pages/Admin/BulkIntake/Wizard.cshtml"
                }

#line default
#line hidden
#nullable disable
            WriteLiteral("            </datalist>\r\n");
            // A checked box posts acknowledge=true. An unchecked box is left out of the form data
            // entirely, so the handler sees no acknowledge field at all rather than a false value.
            WriteLiteral(@"            <div class=""card mb-3"">
                <div class=""card-header bg-primary text-white"">
                    <div class=""form-check form-check-inline"">
                        <input class=""form-check-input"" type=""checkbox"" id=""acknowledge"" name=""acknowledge"" value=""true"">
                        <label class=""form-check-label"" for=""acknowledge"">My Customer Portal codes are ready, Submit Them!</label>
                    </div>
                </div>
            </div>
");
            WriteLiteral("            <div class=\"card mb-3\">\r\n                <div class=\"card-header bg-primary text-white\">\r\n                    <h2 class=\"h5 mb-0\">Companies (");
#nullable restore
#line 58 "/Users/pelteto/CustomerPortal/license_portal/Pages/Admin/BulkIntake/Wizard.cshtml"
                                        // The heading shows how many companies the payload holds,
                                        // skipped ones included, because the loop below renders
                                        // every company.
                                        Write(m.Companies.Count);

#line default
#line hidden
#nullable disable
            WriteLiteral(")</h2>\r\n                </div>\r\n                <div class=\"card-body\">\r\n");
#nullable restore
#line 60 "/Users/pelteto/CustomerPortal/license_portal/Pages/Admin/BulkIntake/Wizard.cshtml"
                     // One card per company in payload order. The company name appears in the
                     // include checkbox, in the heading and in every row's hidden fields.
                     foreach (var c in m.Companies)
                    {

#line default
#line hidden
#nullable disable
            // The include checkbox carries the company name as its value, so a posted include
            // field would name a company rather than hold true or false.
            WriteLiteral("                        <div class=\"card mb-4\">\r\n                            <div class=\"card-header d-flex align-items-center\">\r\n                                <div class=\"form-check me-3\">\r\n                                    <input class=\"form-check-input\" type=\"checkbox\" name=\"include\" value=\"");
#nullable restore
#line 64 "/Users/pelteto/CustomerPortal/license_portal/Pages/Admin/BulkIntake/Wizard.cshtml"
                                                                                                      Write(c.CompanyName);

#line default
#line hidden
#nullable disable
            WriteLiteral("\"\r\n                                        ");
#nullable restore
#line 65 "/Users/pelteto/CustomerPortal/license_portal/Pages/Admin/BulkIntake/Wizard.cshtml"
                                   // Skip false writes "checked", so the box shows ticked. Skip
                                   // true writes nothing, so it shows unticked, and the "Existing
                                   // company" badge below is added.
                                   Write(c.Skip ? null : "checked");

#line default
#line hidden
#nullable disable
            // Because the include box is disabled, the browser never posts it. It only displays
            // the Skip status, and the user cannot change it.
            WriteLiteral(@"                                        disabled
                                        aria-label=""Whether to include this company in the upload"" />
                                </div>
                                <h3 class=""h6 mb-0"">");
#nullable restore
#line 68 "/Users/pelteto/CustomerPortal/license_portal/Pages/Admin/BulkIntake/Wizard.cshtml"
                                               Write(c.CompanyName);

#line default
#line hidden
#nullable disable
            WriteLiteral("</h3>\r\n                                ");
#nullable restore
#line 69 "/Users/pelteto/CustomerPortal/license_portal/Pages/Admin/BulkIntake/Wizard.cshtml"
                                 // The badge and the unticked include box both come from the same
                                 // Skip flag, so they always agree.
                                 if (c.Skip)
                                {

#line default
#line hidden
#nullable disable
            WriteLiteral("                                    <span class=\"badge bg-danger ms-2\">Existing company</span>\r\n");
#nullable restore
#line 71 "/Users/pelteto/CustomerPortal/license_portal/Pages/Admin/BulkIntake/Wizard.cshtml"
                                }

#line default
#line hidden
#nullable disable
            WriteLiteral("                            </div>\r\n                            <div class=\"card-body\">\r\n");
#nullable restore
#line 74 "/Users/pelteto/CustomerPortal/license_portal/Pages/Admin/BulkIntake/Wizard.cshtml"
                                 // One sub-table per license group within the company, each headed
                                 // by its license type.
                                 foreach (var g in c.Groups)
                                {
                                    // A group counts as active when its type equals "Activation"
                                    // with case ignored. For example, "ACTIVATION" gives true and
                                    // "Trial" gives false. Active groups get no Days column.
                                    var active = g.LicenseType.Equals("Activation", StringComparison.OrdinalIgnoreCase);

#line default
#line hidden
#nullable disable
            WriteLiteral("                                    <div class=\"mb-3\">\r\n                                        <h4 class=\"h6\">");
#nullable restore
#line 77 "/Users/pelteto/CustomerPortal/license_portal/Pages/Admin/BulkIntake/Wizard.cshtml"
                                                  Write(g.LicenseType);

#line default
#line hidden
#nullable disable
            WriteLiteral("</h4>\r\n                                        <div class=\"table-responsive\">\r\n                                            <table class=\"table table-sm table-bordered align-middle\">\r\n                                                <thead class=\"table-light\">\r\n                                                    <tr>\r\n                                                        <th>Row</th>\r\n                                                        <th>Unit</th>\r\n                                                        <th>Features</th>\r\n");
#nullable restore
#line 86 "/Users/pelteto/CustomerPortal/license_portal/Pages/Admin/BulkIntake/Wizard.cshtml"
                                                         // The Days header is written under the same active
                                                         // test as the Days cell below, which keeps the
                                                         // header and body column counts equal within each
                                                         // table.
                                                         if (!active)
                                                        {

#line default
#line hidden
#nullable disable
            WriteLiteral("                                                            <th>Days</th>\r\n");
#nullable restore
#line 88 "/Users/pelteto/CustomerPortal/license_portal/Pages/Admin/BulkIntake/Wizard.cshtml"
                                                        }

#line default
#line hidden
#nullable disable
            WriteLiteral(@"                                                        <th>Customer</th>
                                                        <th>Voucher</th>
                                                        <th>#Lic</th>
                                                        <th>Country</th>
                                                        <th>Building</th>
                                                        <th>Room</th>
                                                    </tr>
                                                </thead>
                                                <tbody>
");
#nullable restore
#line 100 "/Users/pelteto/CustomerPortal/license_portal/Pages/Admin/BulkIntake/Wizard.cshtml"
                                                     // One table row per entry. Row inputs share names
                                                     // across all companies and groups, so each name
                                                     // posts as a repeated list in page order.
                                                     foreach (var r in g.Rows)
                                                    {
                                                        // The row key joins company, group license type and
                                                        // row number with pipes, for example company "X",
                                                        // type "Activation" and row 7 give "X|Activation|7".
                                                        // It is posted as row-id so each row's values can be
                                                        // matched to their source entry.
                                                        var key = c.CompanyName + "|" + g.LicenseType + "|" + r.Row;

#line default
#line hidden
#nullable disable
            // The four hidden inputs carry the row identity: key, company, the row's own
            // LicenseType and row number. They are posted for every row whether or not its cells
            // were edited.
            WriteLiteral(@"                                                        <tr>
                                                            <td>
                                                                <input type=""hidden"" name=""row-id""     value=""");
#nullable restore
#line 103 "/Users/pelteto/CustomerPortal/license_portal/Pages/Admin/BulkIntake/Wizard.cshtml"
                                                                                                                         Write(key);

#line default
#line hidden
#nullable disable
            WriteLiteral("\" />\r\n                                                                <input type=\"hidden\" name=\"row-company\" value=\"");
#nullable restore
#line 104 "/Users/pelteto/CustomerPortal/license_portal/Pages/Admin/BulkIntake/Wizard.cshtml"
                                                                                                                         Write(c.CompanyName);

#line default
#line hidden
#nullable disable
            WriteLiteral("\" />\r\n                                                                <input type=\"hidden\" name=\"row-license\" value=\"");
#nullable restore
#line 105 "/Users/pelteto/CustomerPortal/license_portal/Pages/Admin/BulkIntake/Wizard.cshtml"
                                                                                                                         Write(r.LicenseType);

#line default
#line hidden
#nullable disable
            WriteLiteral("\" />\r\n                                                                <input type=\"hidden\" name=\"row-row\" value=\"");
#nullable restore
#line 106 "/Users/pelteto/CustomerPortal/license_portal/Pages/Admin/BulkIntake/Wizard.cshtml"
                                                                                                                         Write(r.Row);

#line default
#line hidden
#nullable disable
            WriteLiteral(@""" />
                                                            </td>
                                                            <td style=""min-width:10rem;"">
                                                                <input class=""form-control form-control-sm"" name=""row-Unit"" list=""dl-units"" value=""");
#nullable restore
#line 108 "/Users/pelteto/CustomerPortal/license_portal/Pages/Admin/BulkIntake/Wizard.cshtml"
                                                                                                                                                // The unit input is tied to dl-units, so the browser
                                                                                                                                                // offers the payload's unit values while still
                                                                                                                                                // allowing any text.
                                                                                                                                                Write(r.Unit);

#line default
#line hidden
#nullable disable
            WriteLiteral(@""" />
                                                            </td>
                                                            <td style=""min-width:14rem;"">
                                                                <input class=""form-control form-control-sm"" name=""row-Features"" list=""dl-features"" value=""");
#nullable restore
#line 111 "/Users/pelteto/CustomerPortal/license_portal/Pages/Admin/BulkIntake/Wizard.cshtml"
                                                                                                                                                   // The input is named row-Features but is prefilled
                                                                                                                                                   // from the single r.Feature value, with suggestions
                                                                                                                                                   // from dl-features.
                                                                                                                                                   Write(r.Feature);

#line default
#line hidden
#nullable disable
            WriteLiteral("\" />\r\n                                                            </td>\r\n");
#nullable restore
#line 113 "/Users/pelteto/CustomerPortal/license_portal/Pages/Admin/BulkIntake/Wizard.cshtml"
                                                             // Days inputs exist only in non-Activation groups.
                                                             // When both kinds of group appear, the posted
                                                             // row-Days list is shorter than row-id, so Days
                                                             // values cannot be paired with rows by position
                                                             // alone.
                                                             if (!active)
                                                            {

#line default
#line hidden
#nullable disable
            WriteLiteral("                                                                <td style=\"min-width:6rem;\">\r\n                                                                    <input class=\"form-control form-control-sm\" name=\"row-Days\"     value=\"");
#nullable restore
#line 115 "/Users/pelteto/CustomerPortal/license_portal/Pages/Admin/BulkIntake/Wizard.cshtml"
                                                                                                                                           // Days is written as the raw value for editing.
                                                                                                                                           // Write produces an empty attribute when it is null.
                                                                                                                                           Write(r.Days);

#line default
#line hidden
#nullable disable
            WriteLiteral("\" />\r\n                                                                </td>\r\n");
#nullable restore
#line 117 "/Users/pelteto/CustomerPortal/license_portal/Pages/Admin/BulkIntake/Wizard.cshtml"
                                                            }

#line default
#line hidden
#nullable disable
            WriteLiteral("                                                            <td style=\"min-width:8rem;\">\r\n                                                                <input class=\"form-control form-control-sm\" name=\"row-Customer\"  value=\"");
#nullable restore
#line 118 "/Users/pelteto/CustomerPortal/license_portal/Pages/Admin/BulkIntake/Wizard.cshtml"
                                                                                                                                           Write(r.Customer);

#line default
#line hidden
#nullable disable
            WriteLiteral("\" />\r\n                                                            </td>\r\n                                                            <td style=\"min-width:8rem;\">\r\n                                                                <input class=\"form-control form-control-sm\" name=\"row-Voucher\"   value=\"");
#nullable restore
#line 121 "/Users/pelteto/CustomerPortal/license_portal/Pages/Admin/BulkIntake/Wizard.cshtml"
                                                                                                                                           Write(r.Voucher);

#line default
#line hidden
#nullable disable
            WriteLiteral("\" />\r\n                                                            </td>\r\n                                                            <td style=\"min-width:6rem;\">\r\n                                                                <input class=\"form-control form-control-sm\" name=\"row-Lic\"       value=\"");
#nullable restore
#line 124 "/Users/pelteto/CustomerPortal/license_portal/Pages/Admin/BulkIntake/Wizard.cshtml"
                                                                                                                                           // The #Lic column is a free-text input, so whatever
                                                                                                                                           // the user types is posted as-is under row-Lic.
                                                                                                                                           // Nothing on this page checks it.
                                                                                                                                           Write(r.Lic);

#line default
#line hidden
#nullable disable
            WriteLiteral("\" />\r\n                                                            </td>\r\n                                                            <td style=\"min-width:8rem;\">\r\n                                                                <input class=\"form-control form-control-sm\" name=\"row-Country\"   value=\"");
#nullable restore
#line 127 "/Users/pelteto/CustomerPortal/license_portal/Pages/Admin/BulkIntake/Wizard.cshtml"
                                                                                                                                           // Country suggestions come from dl-countries, and
                                                                                                                                           // the value is still free text.
                                                                                                                                           Write(r.Country);

#line default
#line hidden
#nullable disable
            WriteLiteral("\" />\r\n                                                            </td>\r\n                                                            <td style=\"min-width:8rem;\">\r\n                                                                <input class=\"form-control form-control-sm\" name=\"row-Building\"  value=\"");
#nullable restore
#line 130 "/Users/pelteto/CustomerPortal/license_portal/Pages/Admin/BulkIntake/Wizard.cshtml"
                                                                                                                                           Write(r.Building);

#line default
#line hidden
#nullable disable
            WriteLiteral("\" />\r\n                                                            </td>\r\n                                                            <td style=\"min-width:8rem;\">\r\n                                                                <input class=\"form-control form-control-sm\" name=\"row-Room\"      value=\"");
#nullable restore
#line 133 "/Users/pelteto/CustomerPortal/license_portal/Pages/Admin/BulkIntake/Wizard.cshtml"
                                                                                                                                           Write(r.Room);

#line default
#line hidden
#nullable disable
            WriteLiteral("\" />\r\n                                                            </td>\r\n                                                        </tr>\r\n");
#nullable restore
#line 136 "/Users/pelteto/CustomerPortal/license_portal/Pages/Admin/BulkIntake/Wizard.cshtml"
                                                    }

#line default
#line hidden
#nullable disable
            WriteLiteral("                                                </tbody>\r\n                                            </table>\r\n                                        </div>\r\n                                    </div>\r\n");
#nullable restore
#line 141 "/Users/pelteto/CustomerPortal/license_portal/Pages/Admin/BulkIntake/Wizard.cshtml"
                                }

#line default
#line hidden
#nullable disable
            WriteLiteral("                            </div>\r\n                        </div>\r\n");
#nullable restore
#line 144 "/Users/pelteto/CustomerPortal/license_portal/Pages/Admin/BulkIntake/Wizard.cshtml"
                    }

#line default
#line hidden
#nullable disable
            // The single submit button posts the whole form: acknowledge if ticked, id, state, the
            // token and every row's fields. Disabled include boxes are not part of it.
            WriteLiteral("                </div>\r\n            </div>\r\n\r\n            <br>\r\n            <div class=\"mb-3\">\r\n                <button type=\"submit\" class=\"btn btn-primary\">Submit Imported Customer Portal Vouchers</button>\r\n                <a class=\"btn btn-outline-secondary\" href=\"");
#nullable restore
#line 451 "/Users/pelteto/CustomerPortal/license_portal/Pages/Admin/BulkIntake/Wizard.cshtml"
                                                     // The Cancel link goes to State.Return when it is
                                                     // set. Otherwise it goes to "~/Index" resolved
                                                     // against the app base path, for example
                                                     // "/portal/Index" when the app is hosted under
                                                     // /portal. It is a plain link, so following it sends
                                                     // a GET and posts nothing.
                                                     Write(Model.State.Return ?? Url.Content("~/Index"));

#line default
#line hidden
#nullable disable
            WriteLiteral("\">Cancel / rollback</a>\r\n            </div>\r\n        </form>\r\n");
#nullable restore
#line 455 "/Users/pelteto/CustomerPortal/license_portal/Pages/Admin/BulkIntake/Wizard.cshtml"
    }

#line default
#line hidden
#nullable disable
            // The closing container markup is written in both branches, so the outer div is
            // balanced whether the alert or the form was shown.
            WriteLiteral("\r\n</div>\r\n");

        }
        #pragma warning restore 1998
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public CustomerPortal.Services.Documents.DocumentNumbering DocNumbers { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public Microsoft.AspNetCore.Mvc.Localization.IHtmlLocalizer<SharedResource> H { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public Microsoft.Extensions.Localization.IStringLocalizer<SharedResource> L { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.ViewFeatures.IModelExpressionProvider ModelExpressionProvider { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IUrlHelper Url { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IViewComponentHelper Component { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IJsonHelper Json { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<WizardModel> Html { get; private set; } = default!;
        /// <summary>
        /// Casts the page context's view data to the WizardModel-typed dictionary. If PageContext
        /// is null, the ?. yields null, and reading Model would then throw.
        /// </summary>
        public global::Microsoft.AspNetCore.Mvc.ViewFeatures.ViewDataDictionary<WizardModel> ViewData => (global::Microsoft.AspNetCore.Mvc.ViewFeatures.ViewDataDictionary<WizardModel>)PageContext?.ViewData;
        /// <summary>
        /// Every Model.State and Model.Id read in ExecuteAsync goes through this property, so the
        /// view data must already carry the WizardModel before rendering starts.
        /// </summary>
        public WizardModel Model => ViewData.Model;
    }
}
#pragma warning restore 1591
