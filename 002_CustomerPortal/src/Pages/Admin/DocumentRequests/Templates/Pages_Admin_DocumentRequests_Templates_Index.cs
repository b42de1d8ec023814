/*
 * Renders the admin list of request templates. It writes a heading, a New template link shown only
 * when Model.CanEdit is true, and an explanatory paragraph. Then comes one card for each entry in
 * Model.Templates, with the template's name, status badges, description, period, document count,
 * optional due days, client types, a foldable list of documents grouped under section headings,
 * and an Edit link for editors. When Model.Templates is empty, a "No templates yet." line appears
 * in place of the cards. All visible text is looked up through the injected L, and each link is
 * produced by an AnchorTagHelper run inside a scope opened and closed around it.
 */
#pragma warning disable 1591
[assembly: global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemAttribute(typeof(CustomerPortal.Pages.Admin.DocumentRequests.Templates.Pages_Admin_DocumentRequests_Templates_Index), @"mvc.1.0.razor-page", @"/Pages/Admin/DocumentRequests/Templates/Index.cshtml")]

namespace CustomerPortal.Pages.Admin.DocumentRequests.Templates
{
    #line hidden
    using System;
    using System.Text.Encodings.Web;
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.Diagnostics;
    using Microsoft.AspNetCore.Mvc.Localization;
    using Microsoft.AspNetCore.Mvc.Rendering;
    using Microsoft.AspNetCore.Mvc.RazorPages;
    using Microsoft.AspNetCore.Mvc.ViewFeatures;
    using Microsoft.Extensions.Localization;
    using CustomerPortal;
    using CustomerPortal.Pages;
    using CustomerPortal.Pages.Admin.DocumentRequests.Templates;
    using CustomerPortal.Services.DocumentRequests;

    // These attributes register the page under its route identifier and allow a new type to
    // replace it when metadata is updated while the app runs.
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Pages/Admin/DocumentRequests/Templates/Index.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    #nullable restore
    internal sealed class Pages_Admin_DocumentRequests_Templates_Index : global::Microsoft.AspNetCore.Mvc.RazorPages.Page
    #nullable disable
    {
        /// <summary>
        /// Holds the context of the tag helper element currently being rendered. Begin sets it and
        /// End restores the enclosing one, so every Begin needs a matching End.
        /// </summary>
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperExecutionContext __tagHelperExecutionContext;
        private string __tagHelperStringValueBuffer = null;
        /// <summary>
        /// The scope manager is created on first use and kept for this page instance. Its start and
        /// end writing scopes capture the body content of tag helper elements.
        /// </summary>
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager __backed__tagHelperScopeManager = null;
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
        /// Holds the AnchorTagHelper for the link being rendered; a new instance is stored here for
        /// each link.
        /// </summary>
        private global::Microsoft.AspNetCore.Mvc.TagHelpers.AnchorTagHelper __Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper;
        /// <summary>
        /// These are static because their values never change: the New template button class, the
        /// asp-page value Edit shared by every link on the page, and the class of each card's Edit
        /// button.
        /// </summary>
        private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_0 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("class", new global::Microsoft.AspNetCore.Html.HtmlString("btn btn-sm btn-primary"), global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_1 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("asp-page", "Edit", global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_2 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("class", new global::Microsoft.AspNetCore.Html.HtmlString("btn btn-sm btn-outline-secondary mt-2"), global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        
        #line hidden
        /// <summary>
        /// The framework fills the injected properties before ExecuteAsync runs. L supplies each
        /// localised text on this page.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public CustomerPortal.Services.Documents.DocumentNumbering DocNumbers { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Localization.IHtmlLocalizer<SharedResource> H { get; private set; }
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
        public global::Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<IndexModel> Html { get; private set; }
        /// <summary>
        /// Casts the page's ViewData to the typed dictionary for IndexModel. Model reads from it,
        /// so both are available only after PageContext has been set.
        /// </summary>
        public global::Microsoft.AspNetCore.Mvc.ViewFeatures.ViewDataDictionary<IndexModel> ViewData => (global::Microsoft.AspNetCore.Mvc.ViewFeatures.ViewDataDictionary<IndexModel>)PageContext?.ViewData;
        public IndexModel Model => ViewData.Model;
        /// <summary>
        /// A single runner per page instance executes the tag helpers added to each execution
        /// context.
        /// </summary>
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner __tagHelperRunner = new global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner();
        #pragma warning disable 1998
        /// <summary>
        /// Writes the page in document order. Template data and localised text go through Write,
        /// which HTML-encodes strings, while fixed markup goes through WriteLiteral unchanged.
        /// </summary>
        public override async global::System.Threading.Tasks.Task ExecuteAsync()
        {
#nullable restore
#line (2,2)-(3,2) 4 "C:\projects\portaal\Pages\Admin\DocumentRequests\Templates\Index.cshtml"
  
    // The title is stored in ViewData under "Title" as plain text through .Value.
    ViewData["Title"] = L["Request templates"].Value;

#line default
#line hidden
#nullable disable
            WriteLiteral("\n<div class=\"d-flex flex-wrap justify-content-between align-items-center gap-2 mb-3\">\n    <h1 class=\"h3 mb-0\">");
#nullable restore
#line (6,24)-(6,44) 4 "C:\projects\portaal\Pages\Admin\DocumentRequests\Templates\Index.cshtml"
                  Write(L["Request templates"]);

#line default
#line hidden
#nullable disable
            WriteLiteral("</h1>\n");
#nullable restore
#line (7,6)-(10,6) 4 "C:\projects\portaal\Pages\Admin\DocumentRequests\Templates\Index.cshtml"
    // The heading is written in every case, but the New template button appears only when
    // Model.CanEdit is true.
    if (Model.CanEdit)
    {

#line default
#line hidden
#nullable disable
            WriteLiteral("        ");
            // Opens the anchor element. The lambda writes the link text, and it runs only when the
            // output content is requested further down.
            __tagHelperExecutionContext = __tagHelperScopeManager.Begin("a", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.StartTagAndEndTag, "3e4aeb0394251a08402e8448d900faca633040245aa23ed5cfd6df6e1697e5696161", async() => {
#nullable restore
#line (8,34)-(8,52) 4 "C:\projects\portaal\Pages\Admin\DocumentRequests\Templates\Index.cshtml"
Write(L["New template"]);

#line default
#line hidden
#nullable disable
            }
            );
            // A fresh AnchorTagHelper gets the static button class and Page set to Edit. No route
            // values are added, so this link carries no template id.
            __Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.AnchorTagHelper>();
            __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper);
            __tagHelperExecutionContext.AddHtmlAttribute(__tagHelperAttribute_0);
#nullable restore
#line (8,111)-(8,147) 4 "C:\projects\portaal\Pages\Admin\DocumentRequests\Templates\Index.cshtml"
__Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper.Page = (string)__tagHelperAttribute_1.Value; __tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_1);
#line default
#line hidden
#nullable disable
            // After the tag helper runs, the body lambda fills the content unless the helper
            // already set it. The element is then written, and End restores the outer context.
            await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
            if (!__tagHelperExecutionContext.Output.IsContentModified)
            {
                await __tagHelperExecutionContext.SetOutputContentAsync();
            }
            Write(__tagHelperExecutionContext.Output);
            __tagHelperExecutionContext = __tagHelperScopeManager.End();
            WriteLiteral("\n");
#nullable restore
#line (9,11)-(10,6) 6 "C:\projects\portaal\Pages\Admin\DocumentRequests\Templates\Index.cshtml"
    }

#line default
#line hidden
#nullable disable
            WriteLiteral("</div>\n<p class=\"text-muted\">");
#nullable restore
#line (11,24)-(11,165) 4 "C:\projects\portaal\Pages\Admin\DocumentRequests\Templates\Index.cshtml"
Write(L["A template is a list of documents to ask for. Use it on a company's page (Request documents), for many companies at once, or to repeat a request automatically."]);

#line default
#line hidden
#nullable disable
            WriteLiteral("</p>\n\n<div class=\"row g-3\">\n");
#nullable restore
#line (14,2)-(15,2) 6 "C:\projects\portaal\Pages\Admin\DocumentRequests\Templates\Index.cshtml"
    // Each template becomes one card, half the row width on large screens; all markup up to the
    // loop's closing brace repeats for every template.
    foreach (var t in Model.Templates)
    {
      // The items are fetched once per template and reused both for the document count and for the
      // list below.
      var items = RequestTemplates.Items(t);

#line default
#line hidden
#nullable disable
            WriteLiteral("        <div class=\"col-lg-6\">\n            <div");
            // The class attribute is assembled from parts: card and h-100 always, plus opacity-75
            // only when the template is inactive, which dims that card.
            BeginWriteAttribute("class", " class=\"", 803, "\"", 855, 3);
            WriteAttributeValue("", 811, "card", 811, 4, true);
            WriteAttributeValue(" ", 815, "h-100", 816, 6, true);
#nullable restore
#line (17,33)-(17,46) 6 "C:\projects\portaal\Pages\Admin\DocumentRequests\Templates\Index.cshtml"
WriteAttributeValue(" ", 821, t.IsActive ? "" : "opacity-75", 822, 33, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(">\n                <div class=\"card-body\">\n                    <div class=\"d-flex justify-content-between gap-2\">\n                        <h2 class=\"h6 card-title mb-1\">");
#nullable restore
#line (20,58)-(20,66) 6 "C:\projects\portaal\Pages\Admin\DocumentRequests\Templates\Index.cshtml"
                                                  Write(t.Name);

#line default
#line hidden
#nullable disable
            WriteLiteral("</h2>\n                        <div class=\"text-nowrap\">\n");
#nullable restore
#line (22,30)-(25,30) 6 "C:\projects\portaal\Pages\Admin\DocumentRequests\Templates\Index.cshtml"
                            // The Inactive badge shows when IsActive is false and the Built in
                            // badge when BuiltInKey is not null. A card can show both.
                            if (!t.IsActive)
                            {

#line default
#line hidden
#nullable disable
            WriteLiteral(" <span class=\"badge text-bg-secondary\">");
#nullable restore
#line (24,90)-(24,105) 6 "C:\projects\portaal\Pages\Admin\DocumentRequests\Templates\Index.cshtml"
Write(L["Inactive"]);

#line default
#line hidden
#nullable disable
            WriteLiteral("</span> ");
#nullable restore
#line (25,34)-(27,30) 6 "C:\projects\portaal\Pages\Admin\DocumentRequests\Templates\Index.cshtml"
                            }

#line default
#line hidden
#nullable disable
#nullable restore
#line (27,30)-(29,30) 6 "C:\projects\portaal\Pages\Admin\DocumentRequests\Templates\Index.cshtml"
                            if (t.BuiltInKey != null)
                            {

#line default
#line hidden
#nullable disable
            WriteLiteral(" <span class=\"badge text-bg-light border\">");
#nullable restore
#line (28,94)-(28,110) 6 "C:\projects\portaal\Pages\Admin\DocumentRequests\Templates\Index.cshtml"
Write(L["Built in"]);

#line default
#line hidden
#nullable disable
            WriteLiteral("</span> ");
#nullable restore
#line (29,34)-(31,30) 6 "C:\projects\portaal\Pages\Admin\DocumentRequests\Templates\Index.cshtml"
                            }

#line default
#line hidden
#nullable disable
            WriteLiteral("                        </div>\n                    </div>\n");
#nullable restore
#line (34,26)-(36,26) 6 "C:\projects\portaal\Pages\Admin\DocumentRequests\Templates\Index.cshtml"
                    // The description paragraph is omitted when Description is null or empty.
                    if (!string.IsNullOrEmpty(t.Description))
                    {

#line default
#line hidden
#nullable disable
            WriteLiteral(" <p class=\"small text-muted mb-1\">");
#nullable restore
#line (35,67)-(35,82) 6 "C:\projects\portaal\Pages\Admin\DocumentRequests\Templates\Index.cshtml"
Write(t.Description);

#line default
#line hidden
#nullable disable
            WriteLiteral("</p> ");
#nullable restore
#line (36,30)-(37,26) 6 "C:\projects\portaal\Pages\Admin\DocumentRequests\Templates\Index.cshtml"
                    }

#line default
#line hidden
#nullable disable
            WriteLiteral("                    <p class=\"small mb-2\">\n                        ");
#nullable restore
#line (38,25)-(38,80) 6 "C:\projects\portaal\Pages\Admin\DocumentRequests\Templates\Index.cshtml"
                   // PeriodName returns a key that is looked up through L, so the period name is
                   // shown in the current culture.
                   Write(L[RequestTemplateText.PeriodName(t.PeriodKind)]);

#line default
#line hidden
#nullable disable
            WriteLiteral("\n                        · ");
#nullable restore
#line (39,26)-(39,65) 6 "C:\projects\portaal\Pages\Admin\DocumentRequests\Templates\Index.cshtml"
                   // The count is passed as a format argument, so a template with 12 items shows
                   // the localised form of "12 documents".
                   Write(L["{0} documents", items.Count]);

#line default
#line hidden
#nullable disable
            WriteLiteral("\n");
#nullable restore
#line (40,26)-(42,26) 6 "C:\projects\portaal\Pages\Admin\DocumentRequests\Templates\Index.cshtml"
                        // The due-days part appears only when DefaultDueDays has a value, which
                        // the pattern binds to days.
                        if (t.DefaultDueDays is { } days)
                        {

#line default
#line hidden
#nullable disable
            WriteLiteral(" <span>· ");
#nullable restore
#line (41,40)-(41,73) 6 "C:\projects\portaal\Pages\Admin\DocumentRequests\Templates\Index.cshtml"
                   Write(L["due after {0} days", days]);

#line default
#line hidden
#nullable disable
            WriteLiteral("</span> ");
#nullable restore
#line (42,30)-(44,26) 6 "C:\projects\portaal\Pages\Admin\DocumentRequests\Templates\Index.cshtml"
                        }

#line default
#line hidden
#nullable disable
            WriteLiteral("                        · ");
#nullable restore
#line (44,26)-(44,109) 6 "C:\projects\portaal\Pages\Admin\DocumentRequests\Templates\Index.cshtml"
                   // RequestTemplateText turns the template's client types into display text using
                   // L, and Write encodes the result.
                   Write(RequestTemplateText.ClientTypes(RequestTemplates.ClientTypes(t), L));

#line default
#line hidden
#nullable disable
            WriteLiteral("\n                    </p>\n                    <details>\n                        <summary class=\"small\">");
#nullable restore
#line (47,50)-(47,75) 6 "C:\projects\portaal\Pages\Admin\DocumentRequests\Templates\Index.cshtml"
                                          // The documents sit inside a details element, so the
                                          // list stays folded until its summary is clicked.
                                          Write(L["Show the documents"]);

#line default
#line hidden
#nullable disable
            WriteLiteral("</summary>\n");
#nullable restore
#line (48,30)-(48,57) 6 "C:\projects\portaal\Pages\Admin\DocumentRequests\Templates\Index.cshtml"
                        // Remembers the last section heading written, so a heading appears only
                        // when the section changes. Sections A, A, B give headings A and B.
                        // Sections A, none, A give a single A heading, because an item with no
                        // section leaves this variable unchanged.
                        string? section = null;

#line default
#line hidden
#nullable disable
            WriteLiteral("                        <ul class=\"small mb-0 mt-1 list-unstyled\">\n");
#nullable restore
#line (50,30)-(53,30) 6 "C:\projects\portaal\Pages\Admin\DocumentRequests\Templates\Index.cshtml"
                            // Items are listed in the order RequestTemplates.Items returns them,
                            // with a heading row placed before the first item of each new section.
                            foreach (var item in items)
                            {
                                if (item.Section is { } s && s != section)
                                {
                                    section = s;

#line default
#line hidden
#nullable disable
            WriteLiteral("                                    <li class=\"fw-semibold mt-1\">");
#nullable restore
#line (53,98)-(53,101) 6 "C:\projects\portaal\Pages\Admin\DocumentRequests\Templates\Index.cshtml"
                                                           Write(s);

#line default
#line hidden
#nullable disable
            WriteLiteral("</li>\n");
#nullable restore
#line (54,33)-(57,33) 6 "C:\projects\portaal\Pages\Admin\DocumentRequests\Templates\Index.cshtml"
                                }


#line default
#line hidden
#nullable disable
            // Each item is indented under its heading and shows its title, followed by its key in
            // a code element when Key is not null.
            WriteLiteral("                                <li class=\"ms-2\">");
#nullable restore
#line (58,51)-(58,63) 6 "C:\projects\portaal\Pages\Admin\DocumentRequests\Templates\Index.cshtml"
                                            Write(item.Title);

#line default
#line hidden
#nullable disable
            WriteLiteral(" ");
#nullable restore
#line (58,65)-(60,33) 6 "C:\projects\portaal\Pages\Admin\DocumentRequests\Templates\Index.cshtml"
                      if (item.Key is not null)
                                {

#line default
#line hidden
#nullable disable
            WriteLiteral(" <code class=\"ms-1\">");
#nullable restore
#line (59,68)-(59,80) 6 "C:\projects\portaal\Pages\Admin\DocumentRequests\Templates\Index.cshtml"
                                                  Write(item.Key);

#line default
#line hidden
#nullable disable
            WriteLiteral("</code> ");
#nullable restore
#line (60,33)-(62,33) 6 "C:\projects\portaal\Pages\Admin\DocumentRequests\Templates\Index.cshtml"
                                }

#line default
#line hidden
#nullable disable
            WriteLiteral("</li>\n");
#nullable restore
#line (63,30)-(66,30) 6 "C:\projects\portaal\Pages\Admin\DocumentRequests\Templates\Index.cshtml"
                            }

#line default
#line hidden
#nullable disable
            WriteLiteral("                        </ul>\n                    </details>\n");
#nullable restore
#line (68,26)-(71,26) 6 "C:\projects\portaal\Pages\Admin\DocumentRequests\Templates\Index.cshtml"
                    // As with the button at the top, each card's Edit button appears only when
                    // Model.CanEdit is true.
                    if (Model.CanEdit)
                    {

#line default
#line hidden
#nullable disable
            WriteLiteral("                        ");
            // This anchor also targets the Edit page, but unlike the New template link it adds the
            // template's id as a route value.
            __tagHelperExecutionContext = __tagHelperScopeManager.Begin("a", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.StartTagAndEndTag, "3e4aeb0394251a08402e8448d900faca633040245aa23ed5cfd6df6e1697e56916929", async() => {
#nullable restore
#line (69,65)-(69,81) 6 "C:\projects\portaal\Pages\Admin\DocumentRequests\Templates\Index.cshtml"
Write(L["Edit"]);

#line default
#line hidden
#nullable disable
            }
            );
            __Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.AnchorTagHelper>();
            __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper);
            __tagHelperExecutionContext.AddHtmlAttribute(__tagHelperAttribute_2);
#nullable restore
#line (69,122)-(69,158) 6 "C:\projects\portaal\Pages\Admin\DocumentRequests\Templates\Index.cshtml"
__Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper.Page = (string)__tagHelperAttribute_1.Value; __tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_1);
#line default
#line hidden
#nullable disable
            // Throws if the helper's RouteValues dictionary is missing before anything is written
            // into it; otherwise the id is stored under the key "id".
            if (__Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper.RouteValues == null)
            {
                throw new InvalidOperationException(InvalidTagHelperIndexerAssignment("asp-route-id", "Microsoft.AspNetCore.Mvc.TagHelpers.AnchorTagHelper", "RouteValues"));
            }
            // The template's Id is written into a buffer, and the buffered text becomes the id
            // route value, so each link points at its own template.
            BeginWriteTagHelperAttribute();
#nullable restore
#line (69,207)-(69,211) 6 "C:\projects\portaal\Pages\Admin\DocumentRequests\Templates\Index.cshtml"
WriteLiteral(t.Id);

#line default
#line hidden
#nullable disable
            __tagHelperStringValueBuffer = EndWriteTagHelperAttribute();
            __Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper.RouteValues["id"] = __tagHelperStringValueBuffer;
            __tagHelperExecutionContext.AddTagHelperAttribute("asp-route-id", __Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper.RouteValues["id"], global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
            // Renders the same way as the New template link: the body lambda supplies the text
            // unless the helper has set content, then the scope is closed.
            await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
            if (!__tagHelperExecutionContext.Output.IsContentModified)
            {
                await __tagHelperExecutionContext.SetOutputContentAsync();
            }
            Write(__tagHelperExecutionContext.Output);
            __tagHelperExecutionContext = __tagHelperScopeManager.End();
            WriteLiteral("\n");
#nullable restore
#line (70,33)-(72,26) 6 "C:\projects\portaal\Pages\Admin\DocumentRequests\Templates\Index.cshtml"
                    }

#line default
#line hidden
#nullable disable
            // Closes the card body, the card and the column for this template.
            WriteLiteral("                </div>\n            </div>\n        </div>\n");
#nullable restore
#line (77,6)-(79,6) 6 "C:\projects\portaal\Pages\Admin\DocumentRequests\Templates\Index.cshtml"
    }

#line default
#line hidden
#nullable disable
#nullable restore
#line (79,8)-(81,6) 4 "C:\projects\portaal\Pages\Admin\DocumentRequests\Templates\Index.cshtml"
    // Checked after the loop: with no templates the loop writes nothing, and this message appears
    // inside the row in place of the cards.
    if (Model.Templates.Count == 0)
    {

#line default
#line hidden
#nullable disable
            WriteLiteral("        <p class=\"text-muted\">");
#nullable restore
#line (80,32)-(80,53) 4 "C:\projects\portaal\Pages\Admin\DocumentRequests\Templates\Index.cshtml"
Write(L["No templates yet."]);

#line default
#line hidden
#nullable disable
            WriteLiteral("</p>\n");
#nullable restore
#line (81,6)-(82,6) 4 "C:\projects\portaal\Pages\Admin\DocumentRequests\Templates\Index.cshtml"
    }

#line default
#line hidden
#nullable disable
            // Closes the row container opened before the loop.
            WriteLiteral("</div>\n");
        }
        #pragma warning restore 1998
    }
}
#pragma warning restore 1591
