/*
 * Renders a muted panel summing up a finished document recognition, from a model that pairs the
 * recognition info with the text that was read. Nothing is written while the recognition is still
 * active or when no method is recorded. Otherwise the panel shows, in order: the reasons for the
 * type found, the extracted facts, the method with page and character counts, a sensitivity badge,
 * a link to the details page, an action link chosen by document type, and the read text in a
 * collapsible block. Labels and values go through RecognitionView helpers and the injected
 * localizer. The details link is built by an anchor tag helper whose writing scope is created
 * lazily.
 */
using Microsoft.AspNetCore.Mvc;
[assembly: global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemAttribute(typeof(CustomerPortal.Pages.Shared.Pages_Shared__RecognitionFound), @"mvc.1.0.view", @"/Pages/Shared/_RecognitionFound.cshtml")]
namespace CustomerPortal.Pages.Shared
{
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute()]
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute(@"Identifier", @"/Pages/Shared/_RecognitionFound.cshtml")]
    internal sealed class Pages_Shared__RecognitionFound : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<(global::CustomerPortal.Services.Recognition.RecognitionInfo Info, string Text)>
    {
        #pragma warning disable 1998
        public override async global::System.Threading.Tasks.Task ExecuteAsync()
        {
            var info = Model.Info;
            // RecognitionView derives activity from the status. While a recognition is active, the
            // whole panel is skipped, and the method check below also keeps out records whose
            // method is null.
            var active = global::CustomerPortal.Services.Recognition.RecognitionView.IsActive(info.Status);
            var facts = info.Facts;
            if (!active && info.Method != null)
            {
                WriteLiteral("    <div class=\"recognition-found text-muted\">\n");
                // The because line needs all three conditions: a Done status, a known type and at
                // least one reason. With any other status, only the facts and method line appear.
                if (info.Status == global::CustomerPortal.Data.RecognitionStatus.Done && info.TypeKnown && info.Reasons.Count > 0)
                {
                    WriteLiteral("            <div class=\"recognition-because\">");
                    Write(global::CustomerPortal.Services.Recognition.RecognitionView.Because(info.Reasons, L));
                    WriteLiteral("</div>\n");
                }
                if (facts.Count > 0)
                {
                    WriteLiteral("            <div class=\"recognition-facts\">\n");
                    for (var i = 0; i < facts.Count; i++)
                    {
                        WriteLiteral("                    <span class=\"text-nowrap\">");
                        // FactLabel turns the key into a caption and FactValue formats the whole
                        // fact; both are given L.
                        Write(global::CustomerPortal.Services.Recognition.RecognitionView.FactLabel(facts[i].Key, L));
                        WriteLiteral(": <span class=\"text-body\">");
                        Write(global::CustomerPortal.Services.Recognition.RecognitionView.FactValue(facts[i], L));
                        WriteLiteral("</span></span>");
                        // A middle dot separates facts, but none follows the last one. With three
                        // facts, indexes 0 and 1 get " · " and index 2 gets an empty string.
                        Write(i < facts.Count - 1 ? " · " : "");
                    }
                    WriteLiteral("            </div>\n");
                }
                WriteLiteral("        <div class=\"recognition-method\">\n            ");
                Write((string)L["Read with: {0}", global::CustomerPortal.Services.Recognition.RecognitionView.MethodName(info.Method, L)]);
                WriteLiteral(" · ");
                // A missing page count is shown as 1, so a record with no Pages value reads "1
                // page(s)".
                Write((string)L["{0} page(s)", info.Pages.GetValueOrDefault(1)]);
                WriteLiteral(" · ");
                Write((string)L["{0} characters", info.TextLength]);
                WriteLiteral("\n");
                // The badge and its note sit inline inside the method line, before the separator
                // that leads to the details link.
                if (info.Sensitive)
                {
                    WriteLiteral("                <span class=\"badge text-bg-warning\">");
                    Write((string)L["Sensitive"]);
                    WriteLiteral("</span> ");
                    Write((string)L["Identity document: the text read was not kept."]);
                }
                WriteLiteral("            · ");
                // Opens a tag helper scope for the details anchor. The lambda supplies its child
                // content, which is rendered only if the helper leaves the content untouched.
                __tagHelperExecutionContext = __tagHelperScopeManager.Begin("a", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.StartTagAndEndTag, "30b4af0b9405bb5bade896354c3fe770868abc1d49a16d975cebfb52a2fb53c09675", async () =>
                {
                    Write((string)L["All details"]);
                });
                __Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.AnchorTagHelper>();
                __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper);
                // The asp-page value comes from the shared static attribute, so every render links
                // to the same recognition file page.
                __Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper.Page = (string)__tagHelperAttribute_0.Value;
                __tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_0);
                // AnchorTagHelper keeps route values in a dictionary. If that dictionary were null
                // the id could not be set, so rendering stops with an exception rather than
                // producing a link without the id.
                if (__Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper.RouteValues == null)
                {
                    throw new global::System.InvalidOperationException(InvalidTagHelperIndexerAssignment("asp-route-id", "Microsoft.AspNetCore.Mvc.TagHelpers.AnchorTagHelper", "RouteValues"));
                }
                // info.Id is written into a separate buffer and read back as a string. That string
                // serves as the "id" route value and is also recorded as the asp-route-id
                // attribute.
                BeginWriteTagHelperAttribute();
                WriteLiteral(info.Id);
                __tagHelperStringValueBuffer = EndWriteTagHelperAttribute();
                __Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper.RouteValues["id"] = __tagHelperStringValueBuffer;
                __tagHelperExecutionContext.AddTagHelperAttribute("asp-route-id", __Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper.RouteValues["id"], global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
                await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
                // When the helper has not replaced the content, the localized "All details" text
                // from the lambda becomes the link text.
                if (!__tagHelperExecutionContext.Output.IsContentModified)
                {
                    await __tagHelperExecutionContext.SetOutputContentAsync();
                }
                Write(__tagHelperExecutionContext.Output);
                // End returns the enclosing execution context, so every Begin must be matched by
                // an End before further output.
                __tagHelperExecutionContext = __tagHelperScopeManager.End();
                WriteLiteral("\n        </div>\n");
                // The exact, case-sensitive comparison with "kvk-extract" runs before IsCorporate.
                // If both would match, the KvK link wins, and at most one action link is shown.
                if (info.DocumentType == "kvk-extract")
                {
                    WriteLiteral("            <a class=\"btn btn-sm btn-outline-primary mt-1 recognition-kvk-link\"");
                    BeginWriteAttribute("href", " href=\"", 1782, "\"", 1885, 1);
                    // The company goes in as the route id and the upload into the query, so the target page knows the
                    // customer and the exact upload to read.
                    WriteAttributeValue("", 1789, Url.Page("/Admin/Customers/KvkExtract", new { id = info.CustomerId, uploadId = info.UploadId }), 1789, 96, false);
                    EndWriteAttribute();
                    WriteLiteral(">");
                    Write((string)L["Read people and details from this extract"]);
                    WriteLiteral("</a>\n");
                }
                else if (global::CustomerPortal.Services.Companies.CorporateDocumentProposals.IsCorporate(info.DocumentType))
                {
                    WriteLiteral("            <a class=\"btn btn-sm btn-outline-primary mt-1 recognition-corporate-link\"");
                    BeginWriteAttribute("href", " href=\"", 2154, "\"", 2262, 1);
                    // Uses the same route shape as the KvK link, sending the customer as id and
                    // the upload as uploadId, but targets the company document page.
                    WriteAttributeValue("", 2161, Url.Page("/Admin/Customers/CompanyDocument", new { id = info.CustomerId, uploadId = info.UploadId }), 2161, 101, false);
                    EndWriteAttribute();
                    WriteLiteral(">");
                    Write((string)L["Check and take over what it says"]);
                    WriteLiteral("</a>\n");
                }
                // The text block appears only for non-empty text. Write HTML-encodes the text,
                // unlike the WriteLiteral markup around it.
                if (!string.IsNullOrEmpty(Model.Text))
                {
                    WriteLiteral("            <details class=\"recognition-text mt-1\">\n                <summary>");
                    Write((string)L["Text read (staff only)"]);
                    WriteLiteral("</summary>\n                <pre class=\"small bg-body-tertiary border rounded p-2 mb-0\">");
                    Write(Model.Text);
                    // An ellipsis line marks text shorter than the recorded length. With
                    // TextLength 5000 and 2000 characters of text, "\n…" is appended.
                    Write(info.TextLength > Model.Text.Length ? "\n…" : "");
                    WriteLiteral("</pre>\n            </details>\n");
                }
                WriteLiteral("    </div>\n");
            }
        }
        #pragma warning restore 1998
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute] public global::CustomerPortal.Services.Documents.DocumentNumbering DocNumbers { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute] public global::Microsoft.AspNetCore.Mvc.Localization.IHtmlLocalizer<SharedResource> H { get; private set; }
        /// <summary>
        /// L supplies the localized strings. Indexer arguments fill the {0} placeholders, as in the
        /// page and character counts above.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute] public global::Microsoft.Extensions.Localization.IStringLocalizer<SharedResource> L { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute] public global::Microsoft.AspNetCore.Mvc.ViewFeatures.IModelExpressionProvider ModelExpressionProvider { get; private set; }
        /// <summary>
        /// Url builds the action link targets from page names and route values.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute] public global::Microsoft.AspNetCore.Mvc.IUrlHelper Url { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute] public global::Microsoft.AspNetCore.Mvc.IViewComponentHelper Component { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute] public global::Microsoft.AspNetCore.Mvc.Rendering.IJsonHelper Json { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute] public global::Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<(global::CustomerPortal.Services.Recognition.RecognitionInfo Info, string Text)> Html { get; private set; }
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner __tagHelperRunner = new global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner();
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager __backed__tagHelperScopeManager = null;
        /// <summary>
        /// The scope manager is created on first use and wired to the page's writing-scope methods,
        /// so tag helper content is captured apart from the main output.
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
        private global::Microsoft.AspNetCore.Mvc.TagHelpers.AnchorTagHelper __Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper;
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperExecutionContext __tagHelperExecutionContext;
        /// <summary>
        /// Being static and read-only, this single attribute object is shared by all renders of the
        /// view.
        /// </summary>
        private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_0 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("asp-page", "/Admin/Recognition/File", global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        private string __tagHelperStringValueBuffer;
    }
}
