/*
 * Renders the SBI activities card of a company page as an editable table inside a form that posts
 * to the Sbi page handler, with the company id as a route value. ExecuteAsync copies the model's
 * rows and appends one blank row. It then writes any messages from Model.SbiErrors, the table
 * header, one table row per entry, a row template for client-side use and the submit controls. The
 * fields are named Sbi[i].Code, Sbi[i].Description and Sbi[i].Remove, and a single SbiMain radio
 * group holds a row index, so the posted form matches the row list by position. The form element
 * is built by tag helpers, and its body lambda is run only when the output content is requested.
 */
#pragma warning disable 1591
[assembly: global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemAttribute(typeof(CustomerPortal.Pages.Admin.Customers.Pages_Admin_Customers__SbiActivitiesForm), @"mvc.1.0.view", @"/Pages/Admin/Customers/_SbiActivitiesForm.cshtml")]
namespace CustomerPortal.Pages.Admin.Customers
{
    #line hidden
    using System;
    using System.Linq;
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.Rendering;
    using Microsoft.AspNetCore.Mvc.ViewFeatures;
#nullable restore
#line (1,2)-(1,42) "/home/bririlia/customer-portal/CustomerPortal/Pages/Admin/Customers/_SbiActivitiesForm.cshtml"
using Microsoft.AspNetCore.Authorization;

#line default
#line hidden
#nullable disable
#nullable restore
#line (2,2)-(2,50) "/home/bririlia/customer-portal/CustomerPortal/Pages/Admin/Customers/_SbiActivitiesForm.cshtml"
using Microsoft.Extensions.Localization;

#line default
#line hidden
#nullable disable
#nullable restore
#line (3,1)-(3,32) "/home/bririlia/customer-portal/CustomerPortal/Pages/Admin/Customers/_SbiActivitiesForm.cshtml"

#line default
#line hidden
#nullable disable
#nullable restore
#line (6,8)-(7,47) "/home/bririlia/customer-portal/CustomerPortal/Pages/Admin/Customers/_SbiActivitiesForm.cshtml"
using CustomerPortal.Services.Companies;
using CustomerPortal.Services.Documents;

#line default
#line hidden
#nullable disable
#nullable restore
#line (14,1)-(14,48) "/home/bririlia/customer-portal/CustomerPortal/Pages/Admin/Customers/_SbiActivitiesForm.cshtml"
using Microsoft.AspNetCore.Mvc.Localization;

#line default
#line hidden
#nullable disable
#nullable restore
#line (15,2)-(15,45) "/home/bririlia/customer-portal/CustomerPortal/Pages/Admin/Customers/_SbiActivitiesForm.cshtml"
using Microsoft.AspNetCore.Mvc.TagHelpers;

#line default
#line hidden
#nullable disable
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", @"/Pages/Admin/Customers/_SbiActivitiesForm.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    #nullable restore
    internal sealed class Pages_Admin_Customers__SbiActivitiesForm : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<CustomerPortal.Pages.Admin.Customers.CompanyModel>
    #nullable disable
    {
        /// <summary>
        /// Shared by every render. Its value "post" is copied into FormTagHelper.Method and also
        /// registered on the execution context, so the rendered form keeps method="post".
        /// </summary>
        private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_0 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("method", "post", global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        /// <summary>
        /// Its value becomes FormTagHelper.PageHandler, which makes the form's action point at the
        /// page handler named Sbi instead of the default post handler.
        /// </summary>
        private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_1 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("asp-page-handler", "Sbi", global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        /// <summary>
        /// Holds the context of the form element from the scope manager's Begin call until its End
        /// call. End hands back the enclosing context, which here is none.
        /// </summary>
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperExecutionContext __tagHelperExecutionContext;
        /// <summary>
        /// Runs every tag helper added to a context against that element; it is created once per
        /// view instance.
        /// </summary>
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner __tagHelperRunner = new global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner();
        #pragma warning disable 0649
        /// <summary>
        /// Receives the text captured for asp-route-id before it is stored in RouteValues.
        /// </summary>
        private string __tagHelperStringValueBuffer;
        #pragma warning restore 0649
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager __backed__tagHelperScopeManager = null;
        /// <summary>
        /// Created on first use and bound to StartTagHelperWritingScope and
        /// EndTagHelperWritingScope, so a tag helper's body is written into its own buffer instead
        /// of straight into the page output.
        /// </summary>
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager __tagHelperScopeManager
        {
            get
            {
                if (__backed__tagHelperScopeManager == null)
                {
                    __backed__tagHelperScopeManager = new global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager(StartTagHelperWritingScope, EndTagHelperWritingScope);
                }
                return __backed__tagHelperScopeManager;
            }
        }
        /// <summary>
        /// Assigned anew on each render by CreateTagHelper, then configured and run for the single
        /// form element.
        /// </summary>
        private global::Microsoft.AspNetCore.Mvc.TagHelpers.FormTagHelper __Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper;
        private global::Microsoft.AspNetCore.Mvc.TagHelpers.RenderAtEndOfFormTagHelper __Microsoft_AspNetCore_Mvc_TagHelpers_RenderAtEndOfFormTagHelper;
        #pragma warning disable 1998
        /// <summary>
        /// Writes the whole card in document order. The form's body sits in a lambda, so its table
        /// rows are produced only when the tag helper output asks for content, after Model.Id has
        /// been captured as the route value.
        /// </summary>
        public async override global::System.Threading.Tasks.Task ExecuteAsync()
        {
#nullable restore
#line (17, 1)-(18, 28) "/home/bririlia/customer-portal/CustomerPortal/Pages/Admin/Customers/_SbiActivitiesForm.cshtml"

    // ToList makes a new list, so the Add below never changes Model.Sbi. For example, with two
    // saved activities rows holds three entries.
    var rows = Model.Sbi.ToList();
    // The blank row lets a new code be entered even without script. Being always last, it is the
    // one row that gets no Remove checkbox.
    rows.Add(new CompanyModel.SbiRow());

#line default
#line hidden
#nullable disable
            // The id "sbi" on the card gives the section a fragment target within the page.
            WriteLiteral("\n<div class=\"card mt-3\" id=\"sbi\"><div class=\"card-body\">\n    <h2 class=\"h5 card-title\">");
#nullable restore
#line (21, 32)-(21, 53) "/home/bririlia/customer-portal/CustomerPortal/Pages/Admin/Customers/_SbiActivitiesForm.cshtml"
      // L returns a LocalizedString, and Write HTML-encodes it. A key without a translation is
      // shown as the key text itself.
      Write(L["SBI activities"]);

#line default
#line hidden
#nullable disable
            WriteLiteral("</h2>\n    <p class=\"small text-muted\">");
#nullable restore
#line (22, 34)-(22, 168) "/home/bririlia/customer-portal/CustomerPortal/Pages/Admin/Customers/_SbiActivitiesForm.cshtml"
                           Write(L["The business activities by SBI code (Standaard Bedrijfsindeling of the CBS), as in the trade register. A code has 2 to 6 digits, for example 6920 for accountancy. Mark the main activity (hoofdactiviteit)."]);

#line default
#line hidden
#nullable disable
            WriteLiteral("\n        <a href=\"https://sbi.cbs.nl/\" target=\"_blank\" rel=\"noopener noreferrer\">sbi.cbs.nl</a></p>\n");
#nullable restore
#line (24, 5)-(29, 5) "/home/bririlia/customer-portal/CustomerPortal/Pages/Admin/Customers/_SbiActivitiesForm.cshtml"
    // The alert box is written only when at least one message exists; an empty list leaves no
    // empty red box.
    if (Model.SbiErrors.Count > 0)
    {

#line default
#line hidden
#nullable disable
            WriteLiteral("        <div class=\"alert alert-danger small\" role=\"alert\">\n");
#nullable restore
#line (26, 13)-(28, 13) "/home/bririlia/customer-portal/CustomerPortal/Pages/Admin/Customers/_SbiActivitiesForm.cshtml"
            // Each message goes in its own div and is encoded by Write, so markup inside a message
            // is shown as text.
            foreach (var e in Model.SbiErrors)
            {

#line default
#line hidden
#nullable disable
            WriteLiteral("                <div>");
#nullable restore
#line (27, 22)-(27, 27) "/home/bririlia/customer-portal/CustomerPortal/Pages/Admin/Customers/_SbiActivitiesForm.cshtml"
                Write(e);

#line default
#line hidden
#nullable disable
            WriteLiteral("</div>\n");
#nullable restore
#line (28, 13)-(28, 14) "/home/bririlia/customer-portal/CustomerPortal/Pages/Admin/Customers/_SbiActivitiesForm.cshtml"
            }

#line default
#line hidden
#nullable disable
            WriteLiteral("        </div>\n");
#nullable restore
#line (29, 7)-(30, 1) "/home/bririlia/customer-portal/CustomerPortal/Pages/Admin/Customers/_SbiActivitiesForm.cshtml"
    }

#line default
#line hidden
#nullable disable
            WriteLiteral("    ");
            // Opens the form element with both start and end tags. The lambda is its body and does
            // not run here; the id string only identifies this element to the tag helper runtime.
            __tagHelperExecutionContext = __tagHelperScopeManager.Begin("form", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.StartTagAndEndTag, "4d48b0fbbd6c88b530cb60923cfc0fb604fec5aa074ccdda1a67bda882b56fea7918", async() => {
                WriteLiteral("\n        <div class=\"table-responsive\">\n            <table class=\"table table-sm align-middle sbi-table\">\n                <thead>\n                    <tr>\n                        <th scope=\"col\" class=\"sbi-code\">");
#nullable restore
#line (37, 58)-(37, 77) "/home/bririlia/customer-portal/CustomerPortal/Pages/Admin/Customers/_SbiActivitiesForm.cshtml"
                                                     Write(L["SBI code"]);

#line default
#line hidden
#nullable disable
                WriteLiteral("</th>\n                        <th scope=\"col\">");
#nullable restore
#line (38, 42)-(38, 64) "/home/bririlia/customer-portal/CustomerPortal/Pages/Admin/Customers/_SbiActivitiesForm.cshtml"
                                    Write(L["Description"]);

#line default
#line hidden
#nullable disable
                WriteLiteral("</th>\n                        <th scope=\"col\" class=\"text-center\">");
#nullable restore
#line (39, 65)-(39, 81) "/home/bririlia/customer-portal/CustomerPortal/Pages/Admin/Customers/_SbiActivitiesForm.cshtml"
                                                         Write(L["Main"]);

#line default
#line hidden
#nullable disable
                WriteLiteral("</th>\n                        <th scope=\"col\" class=\"text-center\">");
#nullable restore
#line (40, 65)-(40, 83) "/home/bririlia/customer-portal/CustomerPortal/Pages/Admin/Customers/_SbiActivitiesForm.cshtml"
                                                         Write(L["Remove"]);

#line default
#line hidden
#nullable disable
                WriteLiteral("</th>\n                    </tr>\n                </thead>\n                <tbody data-sbi-rows>\n");
#nullable restore
#line (43, 21)-(48, 21) "/home/bririlia/customer-portal/CustomerPortal/Pages/Admin/Customers/_SbiActivitiesForm.cshtml"
                    // The index i is both the position in rows and the number in every field name.
                    // Zero-based, gap-free indexes are what the default collection binder needs to
                    // read Sbi back as a list.
                    for (var i = 0; i < rows.Count; i++)
                    {
                        var row = rows[i];
                        // The normalized code is used only to look up the section hint. A null
                        // result, such as for the blank row, means no hint is shown.
                        var code = SbiCodes.Normalize(row.Code);
                        var section = code == null ? null : SbiCodes.Section(code);

#line default
#line hidden
#nullable disable
                WriteLiteral(@"                        <tr>
                            <td>
                                <input");
                // Builds name="Sbi[i].Code" from three pieces, with the index written in between,
                // so that row 0 gives Sbi[0].Code.
                BeginWriteAttribute("name", " name=\"", 2091, "\"", 2110, 3);
                WriteAttributeValue("", 2098, "Sbi[", 2098, 4, true);
#nullable restore
#line (49, 50)-(49, 51) "/home/bririlia/customer-portal/CustomerPortal/Pages/Admin/Customers/_SbiActivitiesForm.cshtml"
WriteAttributeValue("", 2102, global::System.Convert.ToString(i), 2102, 2, false);

#line default
#line hidden
#nullable disable
                WriteAttributeValue("", 2104, "].Code", 2104, 6, true);
                EndWriteAttribute();
                BeginWriteAttribute("value", " value=\"", 2111, "\"", 2128, 1);
#nullable restore
#line (49, 54)-(49, 62) "/home/bririlia/customer-portal/CustomerPortal/Pages/Admin/Customers/_SbiActivitiesForm.cshtml"
// Writes the raw row.Code, not the normalized code, so the user sees exactly what was entered,
// including a value that failed to normalize.
WriteAttributeValue("", 2119, row.Code, 2119, 9, false);

#line default
#line hidden
#nullable disable
                EndWriteAttribute();
                // maxlength and inputmode only constrain the browser input; the posted value is
                // not limited by this markup.
                WriteLiteral(" class=\"form-control form-control-sm\" inputmode=\"numeric\" maxlength=\"10\" placeholder=\"6920\" aria-label=\"");
#nullable restore
#line (49, 176)-(49, 195) "/home/bririlia/customer-portal/CustomerPortal/Pages/Admin/Customers/_SbiActivitiesForm.cshtml"
                                                                                                             Write(L["SBI code"]);

#line default
#line hidden
#nullable disable
                WriteLiteral("\" />\n                            </td>\n                            <td>\n                                <input");
                BeginWriteAttribute("name", " name=\"", 2357, "\"", 2383, 3);
                WriteAttributeValue("", 2364, "Sbi[", 2364, 4, true);
#nullable restore
#line (52, 50)-(52, 51) "/home/bririlia/customer-portal/CustomerPortal/Pages/Admin/Customers/_SbiActivitiesForm.cshtml"
WriteAttributeValue("", 2368, global::System.Convert.ToString(i), 2368, 2, false);

#line default
#line hidden
#nullable disable
                WriteAttributeValue("", 2370, "].Description", 2370, 13, true);
                EndWriteAttribute();
                BeginWriteAttribute("value", " value=\"", 2384, "\"", 2408, 1);
#nullable restore
#line (52, 64)-(52, 78) "/home/bririlia/customer-portal/CustomerPortal/Pages/Admin/Customers/_SbiActivitiesForm.cshtml"
WriteAttributeValue("", 2392, row.Description, 2392, 16, false);

#line default
#line hidden
#nullable disable
                EndWriteAttribute();
                WriteLiteral(" class=\"form-control form-control-sm\"");
                BeginWriteAttribute("maxlength", " maxlength=\"", 2446, "\"", 2488, 1);
#nullable restore
#line (52, 142)-(52, 184) "/home/bririlia/customer-portal/CustomerPortal/Pages/Admin/Customers/_SbiActivitiesForm.cshtml"
// The limit of 300 is written into the attribute for the browser only. The template's description
// field uses the same number so that added rows match.
WriteAttributeValue("", 2458, global::System.Convert.ToString(300), 2458, 30, false);

#line default
#line hidden
#nullable disable
                EndWriteAttribute();
                BeginWriteAttribute("aria-label", " aria-label=\"", 2489, "\"", 2519, 1);
#nullable restore
#line (52, 194)-(52, 216) "/home/bririlia/customer-portal/CustomerPortal/Pages/Admin/Customers/_SbiActivitiesForm.cshtml"
WriteAttributeValue("", 2502, global::System.Convert.ToString(L["Description"]), 2502, 17, false);

#line default
#line hidden
#nullable disable
                EndWriteAttribute();
                WriteLiteral(" />\n");
#nullable restore
#line (53, 33)-(56, 33) "/home/bririlia/customer-portal/CustomerPortal/Pages/Admin/Customers/_SbiActivitiesForm.cshtml"
                                // section is null when the code did not normalize or Section
                                // returned null. The pattern binds the tuple to s only when it has
                                // a value.
                                if (section is { } s)
                                {

#line default
#line hidden
#nullable disable
                WriteLiteral("                                    <div class=\"form-text\">");
#nullable restore
#line (54, 61)-(54, 147) "/home/bririlia/customer-portal/CustomerPortal/Pages/Admin/Customers/_SbiActivitiesForm.cshtml"
                                                     // s.Item2 is itself run through L, so it acts as a
                                                     // resource key. It fills {1} of the format, and
                                                     // s.Item1 fills {0}.
                                                     Write(L["Section {0}: {1}", s.Item1, L[s.Item2]]);

#line default
#line hidden
#nullable disable
                WriteLiteral("</div>\n");
#nullable restore
#line (55, 33)-(56, 33) "/home/bririlia/customer-portal/CustomerPortal/Pages/Admin/Customers/_SbiActivitiesForm.cshtml"
                                }

#line default
#line hidden
#nullable disable
                // Every row shares the name SbiMain, so the browser submits at most one value for
                // the whole table, and none if nothing is selected.
                WriteLiteral(@"                            </td>
                            <td class=""text-center"">
                                <input type=""radio"" class=""form-check-input"" name=""SbiMain""");
                BeginWriteAttribute("value", " value=\"", 2934, "\"", 2944, 1);
#nullable restore
#line (58, 101)-(58, 102) "/home/bririlia/customer-portal/CustomerPortal/Pages/Admin/Customers/_SbiActivitiesForm.cshtml"
// The value is the row index, so the main choice refers to a position, not a code. It matches the
// Sbi[i] fields only while the order stays unchanged between render and post.
WriteAttributeValue("", 2942, global::System.Convert.ToString(i), 2942, 2, false);

#line default
#line hidden
#nullable disable
                EndWriteAttribute();
                // A boolean value makes this a conditional attribute: true writes
                // checked="checked" and false omits the attribute. For example, with SbiMain equal
                // to 1 only the second row is checked, and when no index matches no radio is
                // checked.
                BeginWriteAttribute("checked", " checked=\"", 2945, "\"", 2976, 1);
                WriteAttributeValue("", 2955, 
#nullable restore
#line (58, 122)-(58, 135) "/home/bririlia/customer-portal/CustomerPortal/Pages/Admin/Customers/_SbiActivitiesForm.cshtml"
                                                 Model.SbiMain == i

#line default
#line hidden
#nullable disable
                , 2955, 21, false);
                EndWriteAttribute();
                BeginWriteAttribute("aria-label", " aria-label=\"", 2977, "\"", 3009, 1);
#nullable restore
#line (58, 163)-(58, 188) "/home/bririlia/customer-portal/CustomerPortal/Pages/Admin/Customers/_SbiActivitiesForm.cshtml"
WriteAttributeValue("", 2990, global::System.Convert.ToString(L["Main activity"]), 2990, 19, false);

#line default
#line hidden
#nullable disable
                EndWriteAttribute();
                WriteLiteral(" />\n                            </td>\n                            <td class=\"text-center\">\n");
#nullable restore
#line (61, 33)-(65, 33) "/home/bririlia/customer-portal/CustomerPortal/Pages/Admin/Customers/_SbiActivitiesForm.cshtml"
                                // Skips the last row, which is the blank row appended above. With
                                // three rows, rows 0 and 1 get a Remove checkbox and row 2 does
                                // not.
                                if (i < rows.Count - 1)
                                {

#line default
#line hidden
#nullable disable
                WriteLiteral(@"                                    <input type=""checkbox"" class=""form-check-input""");
                BeginWriteAttribute("name", " name=\"", 3275, "\"", 3296, 3);
                WriteAttributeValue("", 3282, "Sbi[", 3282, 4, true);
#nullable restore
#line (63, 116)-(63, 117) "/home/bririlia/customer-portal/CustomerPortal/Pages/Admin/Customers/_SbiActivitiesForm.cshtml"
WriteAttributeValue("", 3286, global::System.Convert.ToString(i), 3286, 2, false);

#line default
#line hidden
#nullable disable
                WriteAttributeValue("", 3288, "].Remove", 3288, 8, true);
                EndWriteAttribute();
                // A checked box posts "true", which binds to a boolean. An unchecked box posts
                // nothing, so Remove keeps its default value.
                WriteLiteral(" value=\"true\"");
                BeginWriteAttribute("aria-label", " aria-label=\"", 3310, "\"", 3335, 1);
#nullable restore
#line (63, 143)-(63, 161) "/home/bririlia/customer-portal/CustomerPortal/Pages/Admin/Customers/_SbiActivitiesForm.cshtml"
WriteAttributeValue("", 3323, global::System.Convert.ToString(L["Remove"]), 3323, 12, false);

#line default
#line hidden
#nullable disable
                EndWriteAttribute();
                WriteLiteral(" />\n");
#nullable restore
#line (64, 33)-(65, 33) "/home/bririlia/customer-portal/CustomerPortal/Pages/Admin/Customers/_SbiActivitiesForm.cshtml"
                                }

#line default
#line hidden
#nullable disable
                WriteLiteral("                            </td>\n                        </tr>\n");
#nullable restore
#line (67, 21)-(68, 21) "/home/bririlia/customer-portal/CustomerPortal/Pages/Admin/Customers/_SbiActivitiesForm.cshtml"
                    }

#line default
#line hidden
#nullable disable
                // The template's content is not rendered as a table row by the browser. Before
                // insertion, its __i__ placeholder has to be replaced with the next unused index,
                // starting at rows.Count, so the new names continue the gap-free sequence.
                WriteLiteral("                </tbody>\n            </table>\n        </div>\n        <template id=\"sbi-row-template\">\n            <tr>\n                <td><input name=\"Sbi[__i__].Code\" class=\"form-control form-control-sm\" inputmode=\"numeric\" maxlength=\"10\" placeholder=\"6920\" aria-label=\"");
#nullable restore
#line (74, 202)-(74, 221) "/home/bririlia/customer-portal/CustomerPortal/Pages/Admin/Customers/_SbiActivitiesForm.cshtml"
                                                                                                                 Write(L["SBI code"]);

#line default
#line hidden
#nullable disable
                WriteLiteral("\" /></td>\n                <td><input name=\"Sbi[__i__].Description\" class=\"form-control form-control-sm\"");
                BeginWriteAttribute("maxlength", " maxlength=\"", 3849, "\"", 3891, 1);
#nullable restore
#line (75, 96)-(75, 138) "/home/bririlia/customer-portal/CustomerPortal/Pages/Admin/Customers/_SbiActivitiesForm.cshtml"
WriteAttributeValue("", 3861, global::System.Convert.ToString(300), 3861, 30, false);

#line default
#line hidden
#nullable disable
                EndWriteAttribute();
                BeginWriteAttribute("aria-label", " aria-label=\"", 3892, "\"", 3922, 1);
#nullable restore
#line (75, 148)-(75, 170) "/home/bririlia/customer-portal/CustomerPortal/Pages/Admin/Customers/_SbiActivitiesForm.cshtml"
WriteAttributeValue("", 3905, global::System.Convert.ToString(L["Description"]), 3905, 17, false);

#line default
#line hidden
#nullable disable
                EndWriteAttribute();
                // The radio's value uses the same __i__ placeholder, so a main choice on an added
                // row points to that row's index once it is replaced.
                WriteLiteral(" /></td>\n                <td class=\"text-center\"><input type=\"radio\" class=\"form-check-input\" name=\"SbiMain\" value=\"__i__\"");
                BeginWriteAttribute("aria-label", " aria-label=\"", 4045, "\"", 4077, 1);
#nullable restore
#line (76, 181)-(76, 206) "/home/bririlia/customer-portal/CustomerPortal/Pages/Admin/Customers/_SbiActivitiesForm.cshtml"
WriteAttributeValue("", 4058, global::System.Convert.ToString(L["Main activity"]), 4058, 19, false);

#line default
#line hidden
#nullable disable
                EndWriteAttribute();
                // The last cell is left empty, like the blank row's Remove cell, because a row
                // that was never saved has nothing to remove.
                WriteLiteral(" /></td>\n                <td></td>\n            </tr>\n        </template>\n        <div class=\"d-flex flex-wrap gap-2\">\n            <button type=\"submit\" class=\"btn btn-sm btn-primary\">");
#nullable restore
#line (80, 67)-(80, 94) "/home/bririlia/customer-portal/CustomerPortal/Pages/Admin/Customers/_SbiActivitiesForm.cshtml"
                                                          Write(L["Save SBI activities"]);

#line default
#line hidden
#nullable disable
                // The add button carries the hidden attribute, so it stays invisible until the
                // attribute is removed. Until then, the single blank row is the only way to add an
                // entry.
                WriteLiteral("</button>\n            <button type=\"button\" class=\"btn btn-sm btn-outline-secondary\" data-sbi-add hidden>");
#nullable restore
#line (81, 96)-(81, 124) "/home/bririlia/customer-portal/CustomerPortal/Pages/Admin/Customers/_SbiActivitiesForm.cshtml"
                                                                                               Write(L["Add an activity"]);

#line default
#line hidden
#nullable disable
                WriteLiteral("</button>\n        </div>\n        <div class=\"form-text\">");
#nullable restore
#line (83, 34)-(83, 158) "/home/bririlia/customer-portal/CustomerPortal/Pages/Admin/Customers/_SbiActivitiesForm.cshtml"
                           // Text shown to users: when no radio is chosen, the first activity
                           // counts as the main one.
                           Write(L["Without a choice, the first activity is the main one. The trade register's list can be fetched with \"Fetch from KVK\"."]);

#line default
#line hidden
#nullable disable
                WriteLiteral("</div>\n    ");
            }
            );
            // The form tag helper and the end-of-form tag helper are both added to the same
            // context. The latter writes out any content deferred to the form's end just before
            // the closing tag.
            __Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.FormTagHelper>();
            __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper);
            __Microsoft_AspNetCore_Mvc_TagHelpers_RenderAtEndOfFormTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.RenderAtEndOfFormTagHelper>();
            __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_RenderAtEndOfFormTagHelper);
            // Method and PageHandler are set on the helper and also registered on the context, so
            // the helper sees them as bound attributes.
            __Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper.Method = (string)__tagHelperAttribute_0.Value;
            __tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_0);
            __Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper.PageHandler = (string)__tagHelperAttribute_1.Value;
            __tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_1);
            // An asp-route-* attribute writes into the RouteValues dictionary, so a null
            // dictionary cannot take the id. In that case rendering stops with an
            // InvalidOperationException.
            if (__Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper.RouteValues == null)
            {
                throw new InvalidOperationException(InvalidTagHelperIndexerAssignment("asp-route-id", "Microsoft.AspNetCore.Mvc.TagHelpers.FormTagHelper", "RouteValues"));
            }
            // Model.Id is captured as text in a temporary writing scope and then stored as
            // RouteValues["id"], which puts the company id into the form's action URL.
            BeginWriteTagHelperAttribute();
#nullable restore
#line (35, 35)-(35, 43) "/home/bririlia/customer-portal/CustomerPortal/Pages/Admin/Customers/_SbiActivitiesForm.cshtml"
                WriteLiteral(Model.Id);

#line default
#line hidden
#nullable disable
            __tagHelperStringValueBuffer = EndWriteTagHelperAttribute();
            __Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper.RouteValues["id"] = __tagHelperStringValueBuffer;
            __tagHelperExecutionContext.AddTagHelperAttribute("asp-route-id", __Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper.RouteValues["id"], global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
            // Runs both tag helpers. Here FormTagHelper builds the action from the page handler
            // and route values, and for a post form it adds the antiforgery token by default.
            await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
            // If no helper replaced the body, SetOutputContentAsync runs the lambda above and uses
            // its output. This is the point at which the table rows are written.
            if (!__tagHelperExecutionContext.Output.IsContentModified)
            {
                await __tagHelperExecutionContext.SetOutputContentAsync();
            }
            // Writes the finished form, with its start tag, body and end tag, into the page
            // output.
            Write(__tagHelperExecutionContext.Output);
            // Ends the form's scope and restores the enclosing context, of which there is none at
            // this level.
            __tagHelperExecutionContext = __tagHelperScopeManager.End();
            // Closes the card-body and card divs that were opened before the error block.
            WriteLiteral("\n</div></div>\n");
        }
        #pragma warning restore 1998
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::CustomerPortal.Services.Documents.DocumentNumbering DocNumbers { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Localization.IHtmlLocalizer<SharedResource> H { get; private set; }
        /// <summary>
        /// The string localizer behind every visible text, column header and aria-label in this
        /// view, including the formatted section hint.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.Extensions.Localization.IStringLocalizer<SharedResource> L { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.ViewFeatures.IModelExpressionProvider ModelExpressionProvider { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IUrlHelper Url { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IViewComponentHelper Component { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IJsonHelper Json { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<CustomerPortal.Pages.Admin.Customers.CompanyModel> Html { get; private set; }
    }
}
#pragma warning restore 1591
