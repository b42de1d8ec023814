[assembly: global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemAttribute(typeof(CustomerPortal.Pages.Shared.Components.FileProposals.Pages_Shared_Components_FileProposals_Link), @"mvc.1.0.view", @"/Pages/Shared/Components/FileProposals/Link.cshtml")]
#pragma warning disable 1591

namespace CustomerPortal.Pages.Shared.Components.FileProposals
{
    #line default
    using System;
    using System.Linq;
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Mvc;
#nullable restore
    using Microsoft.AspNetCore.Mvc.ModelBinding;
#nullable disable
    using Microsoft.AspNetCore.Mvc.Localization;
    
    #line default
    using Microsoft.AspNetCore.Mvc.Razor;
#nullable restore
    using Microsoft.AspNetCore.Mvc.Rendering;
#nullable disable
    using Microsoft.AspNetCore.Mvc.ViewFeatures;
#nullable restore
#nullable disable
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorSourceChecksumAttribute(@"SHA1", @"e3118c9fcec935383ad14564b8650939258ec913", @"/Pages/Shared/Components/FileProposals/Link.cshtml")]
    #nullable restore
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Pages/Shared/Components/FileProposals/Link.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed class Pages_Shared_Components_FileProposals_Link : Microsoft.AspNetCore.Mvc.Razor.RazorPage<(System.Guid CustomerId, bool IsClient, bool HasRelatives, bool IsCompany)>
    {
        #pragma warning disable 1998
        public override async global::System.Threading.Tasks.Task ExecuteAsync()
        {
            #line 2 "/Pages/Shared/Components/FileProposals/Link.cshtml"
  
    var step = Model.IsClient ? 3 : 2;
    var target = Model.HasRelatives
        ? (Model.IsClient
            ? Url.Page("/Admin/Customers/Structure", null, new { id = Model.CustomerId, wizard = "true" }, null, null, "file-proposals")
            : Url.Page("/Admin/NewCompany/Persons", null, new { id = Model.CustomerId }, null, null, "file-proposals"))
        : (Model.IsClient
            ? Url.Page("/Admin/Customers/Structure", null, new { id = Model.CustomerId }, null, null, "file-proposals")
            : Url.Page("/Admin/Customers/Details", null, new { id = Model.CustomerId }, null, null, "file-proposals"));

            WriteLiteral("<div class=\"alert alert-info d-flex flex-wrap align-items-center gap-2 py-2\" role=\"status\" id=\"file-proposals-link\" data-step=\"");
            #nullable restore
#line (39,94)-(39,100) 1 "/Pages/Shared/Components/FileProposals/Link.cshtml"
Write(step);

#line default
#line hidden
#nullable disable
            WriteLiteral("\">\n    ");
            __tagHelperExecutionContext = __tagHelperScopeManager.Begin("partial", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.SelfClosing, "1dd3b291b189a792f4b7a9bc884287c0b02e8c6e9085054382eaa37dc06de4df6055", async() => {
            }
            );
            __Microsoft_AspNetCore_Mvc_TagHelpers_PartialTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.PartialTagHelper>();
            __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_PartialTagHelper);
            __Microsoft_AspNetCore_Mvc_TagHelpers_PartialTagHelper.Name = (string)__tagHelperAttribute_0.Value;
            __tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_0);
            __Microsoft_AspNetCore_Mvc_TagHelpers_PartialTagHelper.Model = (object)"files";
            __tagHelperExecutionContext.AddTagHelperAttribute("model", __Microsoft_AspNetCore_Mvc_TagHelpers_PartialTagHelper.Model, global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
            await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
            if (!__tagHelperExecutionContext.Output.IsContentModified)
            {
                await __tagHelperExecutionContext.SetOutputContentAsync();
            }
            Write(__tagHelperExecutionContext.Output);
            __tagHelperExecutionContext = __tagHelperScopeManager.End();
            WriteLiteral("\n    <span class=\"flex-grow-1\">");
            #nullable restore
#line (40,32)-(40,206) 1 "/Pages/Shared/Components/FileProposals/Link.cshtml"
Write(Model.IsCompany ? L["The company's files suggest people or a holding. Nothing is taken over until you confirm it."] : L["The client's files suggest people or details. Nothing is taken over until you confirm it."]);

#line default
#line hidden
#nullable disable
            WriteLiteral("</span>\n    <a class=\"btn btn-sm btn-primary\"");
            BeginWriteAttribute("href", " href=\"", 1527, "\"", 1539, 1);
#nullable restore
#line (41,42)-(41,48) 2 "/Pages/Shared/Components/FileProposals/Link.cshtml"
WriteAttributeValue("", 1534, target, 1534, 5, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(">");
            #nullable restore
#line (41,62)-(41,101) 1 "/Pages/Shared/Components/FileProposals/Link.cshtml"
Write(L["View suggestions from the files"]);

#line default
#line hidden
#nullable disable
            WriteLiteral("</a>\n</div>\n");
        }
        #pragma warning restore 1998
#nullable restore
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInject]
        public CustomerPortal.Services.Documents.DocumentNumbering DocNumbers { get; private set; }
        #nullable disable
        #nullable restore
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInject]
        public Microsoft.AspNetCore.Mvc.Localization.IHtmlLocalizer<SharedResource> H { get; private set; }
        #nullable disable
        #nullable restore
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInject]
        public Microsoft.Extensions.Localization.IStringLocalizer<SharedResource> L { get; private set; }
        #nullable disable
        #nullable restore
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInject]
        public Microsoft.AspNetCore.Mvc.ViewFeatures.IModelExpressionProvider ModelExpressionProvider { get; private set; }
        #nullable disable
        #nullable restore
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInject]
        public Microsoft.AspNetCore.Mvc.IUrlHelper Url { get; private set; }
        #nullable disable
        #nullable restore
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInject]
        public Microsoft.AspNetCore.Mvc.IViewComponentHelper Component { get; private set; }
        #nullable disable
        #nullable restore
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInject]
        public Microsoft.AspNetCore.Mvc.Rendering.IJsonHelper Json { get; private set; }
        #nullable disable
        #nullable restore
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInject]
        public Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<(System.Guid CustomerId, bool IsClient, bool HasRelatives, bool IsCompany)> Html { get; private set; }
        #nullable disable
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperExecutionContext __tagHelperExecutionContext;
        private string __tagHelperStringValueBuffer;
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner __tagHelperRunner = new global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner();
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
        private global::Microsoft.AspNetCore.Mvc.TagHelpers.PartialTagHelper __Microsoft_AspNetCore_Mvc_TagHelpers_PartialTagHelper;
        private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_0 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("name", (object)"_WizardIcon", global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
    }
}
#pragma warning restore 1591
