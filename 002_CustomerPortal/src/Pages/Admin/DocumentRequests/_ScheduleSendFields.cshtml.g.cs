#pragma warning disable 1591
[assembly: global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemAttribute(typeof(CustomerPortal.Pages.Admin.DocumentRequests.Pages_Admin_DocumentRequests__ScheduleSendFields), @"mvc.1.0.view", @"/Pages/Admin/DocumentRequests/_ScheduleSendFields.cshtml")]

namespace CustomerPortal.Pages.Admin.DocumentRequests
{
    #line default
    using System;
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.Rendering;
    using Microsoft.AspNetCore.Mvc.ViewFeatures;
#nullable restore
#line 1 "/repo/CustomerPortal/Pages/_ViewImports.cshtml"
using Microsoft.AspNetCore.Authorization;

#line default
#line hidden
#nullable disable
#nullable restore
#line 2 "/repo/CustomerPortal/Pages/_ViewImports.cshtml"
using Microsoft.AspNetCore.Mvc.RazorPages;

#line default
#line hidden
#nullable disable
#nullable restore
#line 3 "/repo/CustomerPortal/Pages/_ViewImports.cshtml"
using Microsoft.AspNetCore.Mvc.Rendering;

#line default
#line hidden
#nullable disable
#nullable restore
#line 4 "/repo/CustomerPortal/Pages/_ViewImports.cshtml"
using Microsoft.AspNetCore.Mvc.Localization;

#line default
#line hidden
#nullable disable
#nullable restore
#line 5 "/repo/CustomerPortal/Pages/_ViewImports.cshtml"
using Microsoft.AspNetCore.Mvc.ViewFeatures;

#line default
#line hidden
#nullable disable
#nullable restore
#line 2 "/repo/CustomerPortal/Pages/Admin/DocumentRequests/_ViewImports.cshtml"
using CustomerPortal.Services.Documents;

#line default
#line hidden
#nullable disable
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Pages/Admin/DocumentRequests/_ScheduleSendFields.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed class Pages_Admin_DocumentRequests__ScheduleSendFields : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<(CustomerPortal.Data.ScheduleSendRule Rule, int Day, int MonthOffset, int DueDays, string Prefix)>
    {
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperExecutionContext __tagHelperExecutionContext = default!;
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner __tagHelperRunner = new global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner();
        private string __tagHelperStringValueBuffer = default!;
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager __backed__tagHelperScopeManager = null!;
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
        private global::Microsoft.AspNetCore.Mvc.TagHelpers.OptionTagHelper __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper;
        #pragma warning disable 1998
        public override async global::System.Threading.Tasks.Task ExecuteAsync()
        {
            WriteLiteral("<div class=\"col-md-3\">\n    <label for=\"send-rule\" class=\"form-label\">");
            Write(L["Send on"]);
            WriteLiteral("</label>\n    <select id=\"send-rule\"");
            BeginWriteAttribute("name", " name=\"", 380, "\"", 411, 2);
            WriteAttributeValue("", 387, Model.Prefix, 387, 15, false);
#nullable restore
#line (18,42)-(18,50) 1 "/repo/CustomerPortal/Pages/Admin/DocumentRequests/_ScheduleSendFields.cshtml"
WriteAttributeValue("", 402, ".SendRule", 402, 9, true);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(" class=\"form-select\">\n        ");
            __tagHelperExecutionContext = __tagHelperScopeManager.Begin("option", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.StartTagAndEndTag, "84bbb94c6a03613af304e703aa4186b0020b4fc34a94e12faf25cc9960940dd55432", async() => {
                Write(L["Working day number"]);
            }
            );
            __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.OptionTagHelper>();
            __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper);
            BeginWriteTagHelperAttribute();
#nullable restore
#line (20,22)-(20,64) 1 "/repo/CustomerPortal/Pages/Admin/DocumentRequests/_ScheduleSendFields.cshtml"
WriteLiteral(CustomerPortal.Data.ScheduleSendRule.WorkingDay);

#line default
#line hidden
#nullable disable
            __tagHelperStringValueBuffer = EndWriteTagHelperAttribute();
            __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper.Value = __tagHelperStringValueBuffer;
            __tagHelperExecutionContext.AddTagHelperAttribute("value", __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper.Value, global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
            BeginAddHtmlAttributeValues(__tagHelperExecutionContext, "selected", 1, global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
#nullable restore
#line (20,44)-(20,92) 1 "/repo/CustomerPortal/Pages/Admin/DocumentRequests/_ScheduleSendFields.cshtml"
AddHtmlAttributeValue("", 497, Model.Rule == CustomerPortal.Data.ScheduleSendRule.WorkingDay, 497, 44, false);

#line default
#line hidden
#nullable disable
            EndAddHtmlAttributeValues(__tagHelperExecutionContext);
            await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
            if (!__tagHelperExecutionContext.Output.IsContentModified)
            {
                await __tagHelperExecutionContext.SetOutputContentAsync();
            }
            Write(__tagHelperExecutionContext.Output);
            __tagHelperExecutionContext = __tagHelperScopeManager.End();
            WriteLiteral("\n        ");
            __tagHelperExecutionContext = __tagHelperScopeManager.Begin("option", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.StartTagAndEndTag, "84bbb94c6a03613af304e703aa4186b0020b4fc34a94e12faf25cc9960940dd57834", async() => {
                Write(L["Day of the month"]);
            }
            );
            __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.OptionTagHelper>();
            __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper);
            BeginWriteTagHelperAttribute();
#nullable restore
#line (21,22)-(21,64) 1 "/repo/CustomerPortal/Pages/Admin/DocumentRequests/_ScheduleSendFields.cshtml"
WriteLiteral(CustomerPortal.Data.ScheduleSendRule.DayOfMonth);

#line default
#line hidden
#nullable disable
            __tagHelperStringValueBuffer = EndWriteTagHelperAttribute();
            __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper.Value = __tagHelperStringValueBuffer;
            __tagHelperExecutionContext.AddTagHelperAttribute("value", __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper.Value, global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
            BeginAddHtmlAttributeValues(__tagHelperExecutionContext, "selected", 1, global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
#nullable restore
#line (21,44)-(21,92) 1 "/repo/CustomerPortal/Pages/Admin/DocumentRequests/_ScheduleSendFields.cshtml"
AddHtmlAttributeValue("", 640, Model.Rule == CustomerPortal.Data.ScheduleSendRule.DayOfMonth, 640, 44, false);

#line default
#line hidden
#nullable disable
            EndAddHtmlAttributeValues(__tagHelperExecutionContext);
            await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
            if (!__tagHelperExecutionContext.Output.IsContentModified)
            {
                await __tagHelperExecutionContext.SetOutputContentAsync();
            }
            Write(__tagHelperExecutionContext.Output);
            __tagHelperExecutionContext = __tagHelperScopeManager.End();
            WriteLiteral("\n    </select>\n</div>\n<div class=\"col-md-2\">\n    <label for=\"send-day\" class=\"form-label\">");
            Write(L["Day"]);
            WriteLiteral("</label>\n    <input id=\"send-day\" type=\"number\" min=\"1\" max=\"28\"");
            BeginWriteAttribute("name", " name=\"", 880, "\"", 910, 2);
            WriteAttributeValue("", 887, Model.Prefix, 887, 15, false);
#nullable restore
#line (25,40)-(25,48) 1 "/repo/CustomerPortal/Pages/Admin/DocumentRequests/_ScheduleSendFields.cshtml"
WriteAttributeValue("", 902, ".SendDay", 902, 8, true);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            BeginWriteAttribute("value", " value=\"", 911, "\"", 929, 1);
#nullable restore
#line (25,104)-(25,112) 1 "/repo/CustomerPortal/Pages/Admin/DocumentRequests/_ScheduleSendFields.cshtml"
WriteAttributeValue("", 919, Model.Day, 919, 10, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(" class=\"form-control\" />\n</div>\n<div class=\"col-md-2\">\n    <label for=\"month-offset\" class=\"form-label\">");
            Write(L["Months later"]);
            WriteLiteral("</label>\n    <input id=\"month-offset\" type=\"number\" min=\"0\" max=\"11\"");
            BeginWriteAttribute("name", " name=\"", 1120, "\"", 1154, 2);
            WriteAttributeValue("", 1127, Model.Prefix, 1127, 15, false);
#nullable restore
#line (29,42)-(29,50) 1 "/repo/CustomerPortal/Pages/Admin/DocumentRequests/_ScheduleSendFields.cshtml"
WriteAttributeValue("", 1142, ".MonthOffset", 1142, 12, true);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            BeginWriteAttribute("value", " value=\"", 1155, "\"", 1181, 1);
#nullable restore
#line (29,108)-(29,121) 1 "/repo/CustomerPortal/Pages/Admin/DocumentRequests/_ScheduleSendFields.cshtml"
WriteAttributeValue("", 1163, Model.MonthOffset, 1163, 18, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(" class=\"form-control\" />\n</div>\n<div class=\"col-md-2\">\n    <label for=\"due-days\" class=\"form-label\">");
            Write(L["Due after (days)"]);
            WriteLiteral("</label>\n    <input id=\"due-days\" type=\"number\" min=\"0\" max=\"365\"");
            BeginWriteAttribute("name", " name=\"", 1369, "\"", 1399, 2);
            WriteAttributeValue("", 1376, Model.Prefix, 1376, 15, false);
#nullable restore
#line (33,41)-(33,49) 1 "/repo/CustomerPortal/Pages/Admin/DocumentRequests/_ScheduleSendFields.cshtml"
WriteAttributeValue("", 1391, ".DueDays", 1391, 8, true);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            BeginWriteAttribute("value", " value=\"", 1400, "\"", 1422, 1);
#nullable restore
#line (33,105)-(33,113) 1 "/repo/CustomerPortal/Pages/Admin/DocumentRequests/_ScheduleSendFields.cshtml"
WriteAttributeValue("", 1408, Model.DueDays, 1408, 14, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(" class=\"form-control\" />\n</div>\n<div class=\"col-12 form-text mt-0\">");
            Write(L["Sent in the month after the period ends (plus the months later): e.g. working day 5 sends a quarter's request on the 5th working day of the next month. Weekends and Dutch public holidays are not working days. Due after 0 days: no due date."]);
            WriteLiteral("</div>\n");
        }
        #pragma warning restore 1998
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public CustomerPortal.Services.Documents.DocumentNumbering DocNumbers { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Localization.IHtmlLocalizer<SharedResource> H { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.Extensions.Localization.IStringLocalizer<SharedResource> L { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.ViewFeatures.IModelExpressionProvider ModelExpressionProvider { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IUrlHelper Url { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IViewComponentHelper Component { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IJsonHelper Json { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<(CustomerPortal.Data.ScheduleSendRule Rule, int Day, int MonthOffset, int DueDays, string Prefix)> Html { get; private set; } = default!;
    }
}
#pragma warning restore 1591
