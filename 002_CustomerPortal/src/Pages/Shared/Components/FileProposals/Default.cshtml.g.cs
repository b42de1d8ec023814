[assembly: global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemAttribute(typeof(CustomerPortal.Pages.Shared.Components.FileProposals.Pages_Shared_Components_FileProposals_Default), @"mvc.1.0.view", @"/Pages/Shared/Components/FileProposals/Default.cshtml")]
namespace CustomerPortal.Pages.Shared.Components.FileProposals
{
    using System;
    using System.Linq;
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.Localization;
    using Microsoft.AspNetCore.Mvc.Rendering;
    using Microsoft.AspNetCore.Mvc.ViewFeatures;
    using Microsoft.Extensions.Localization;
    using CustomerPortal.Data;
    using CustomerPortal.Pages.Admin.NewCompany;
    using CustomerPortal.Services;
    using CustomerPortal.Services.BulkIntake;
    using CustomerPortal.Services.Onboarding;
    using CustomerPortal.Services.Persons;
    using CustomerPortal.Services.Recognition;

    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Pages/Shared/Components/FileProposals/Default.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed class Pages_Shared_Components_FileProposals_Default : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<FileProposalsViewComponent.Model>
    {
        public async override global::System.Threading.Tasks.Task ExecuteAsync()
        {
            var p = Model.Proposals;
            var structure = Model.Step == 3;
            var mine = p.SuggestionsFor(structure).ToList();
            var other = structure || Model.HasStructure
                ? p.SuggestionsFor(!structure).Count() + (structure ? p.Persons.Count : 0) : 0;
            var unread = p.Extracts.Where(x => !x.Read).ToList();
            var anything = mine.Count > 0 || (!structure && p.Persons.Count > 0)
                || unread.Count > 0 || p.IdDocuments > 0 || other > 0 || Model.Documents.Count > 0;

            WriteLiteral("<section class=\"card mt-3\" id=\"file-proposals\" aria-labelledby=\"file-proposals-title\">\n    <div class=\"card-body\">\n        <h2 class=\"h5 card-title\" id=\"file-proposals-title\">");
            Write(await Html.PartialAsync("_WizardIcon", "files"));
            WriteLiteral(" ");
            Write(L["Suggestions from the files"]);
            WriteLiteral("</h2>\n");
            if (!anything && Model.Wizard)
            {
                WriteLiteral("            <p class=\"small text-muted mb-0\">");
                Write(L["No suggestions yet. Add a KvK extract or a ZIP in step 4 (in any order): the portal then suggests people, shares and a holding here."]);
                WriteLiteral("\n                <a href=\"");
                Write(WizardLinks.Url(Url, NewCompanySteps.Documents, Model.CustomerId));
                WriteLiteral("\">");
                Write(L["To step 4, files"]);
                WriteLiteral("</a></p>\n");
            }
            else if (!anything)
            {
                WriteLiteral("            <p class=\"small text-muted mb-0\">");
                Write(L["No suggestions from the files."]);
                WriteLiteral("</p>\n");
            }
            else
            {
                WriteLiteral("            <p class=\"small text-muted\">");
                Write(L["Read from the company's files. Nothing is taken over until you confirm it."]);
                WriteLiteral("</p>\n            <ul class=\"list-unstyled mb-0\">\n");
                foreach (var group in mine.GroupBy(m => m.Item1))
                {
                    var x = group.Key;
                    if (!structure)
                    {
                        WriteLiteral("                        <li>\n                            <form method=\"post\" action=\"");
                        Write(Url.Page("/Admin/Customers/KvkExtract", "Apply", new { id = Model.CustomerId, back = Model.Back }));
                        WriteLiteral("\">\n                                <input type=\"hidden\" name=\"payload\" value=\"");
                        Write(x.Payload);
                        WriteLiteral("\" />\n                                <input type=\"hidden\" name=\"group\" value=\"persons\" />\n                                <ul class=\"list-unstyled mb-0\">\n");
                        foreach (var (_, s) in group)
                        {
                            WriteLiteral("                                        <li class=\"d-flex flex-wrap align-items-center gap-2 border-bottom py-2 file-suggestion\">\n");
                            if (s.OneClick)
                            {
                                WriteLiteral("                                                <input type=\"hidden\" name=\"person[");
                                Write(s.Index);
                                WriteLiteral("]\" value=\"");
                                Write(s.Choice);
                                WriteLiteral("\" />\n");
                            }
                            WriteLiteral("                                            ");
                            Write(await Html.PartialAsync("_EntityIcon", "person"));
                            WriteLiteral("\n                                            <span class=\"fw-semibold\">");
                            Write(s.Name);
                            WriteLiteral("</span>\n                                            <span>");
                            Write(RoleName(s.Role));
                            Write(ShareText(s.Share));
                            WriteLiteral("</span>\n                                            <span class=\"small text-body-secondary flex-grow-1\">\n                                                ");
                            Write(s.Existing != null ? L["already in the portal as {0}", s.Existing].Value : L["new person"].Value);
                            WriteLiteral(" · ");
                            Write(L["found in {0}", x.FileName]);
                            WriteLiteral("\n                                            </span>\n");
                            if (s.OneClick)
                            {
                                WriteLiteral("                                                <button type=\"submit\" name=\"pick\" value=\"");
                                Write(s.Index);
                                WriteLiteral("\" class=\"btn btn-sm btn-primary\">");
                                Write(L["Confirm"]);
                                WriteLiteral("</button>\n");
                            }
                            else
                            {
                                WriteLiteral("                                                <a class=\"btn btn-sm btn-outline-primary\" href=\"");
                                Write(ExtractUrl(x));
                                WriteLiteral("\">");
                                Write(L["Check"]);
                                WriteLiteral("</a>\n");
                            }
                            WriteLiteral("                                        </li>\n");
                        }
                        WriteLiteral("                                </ul>\n                            ");
                        Write(Html.AntiForgeryToken());
                        WriteLiteral("</form>\n                        </li>\n");
                    }
                    else
                    {
                        foreach (var (_, s) in group)
                        {
                            WriteLiteral("                            <li class=\"border-bottom py-2 file-suggestion\">\n                                <form method=\"post\" class=\"d-flex flex-wrap align-items-center gap-2\" action=\"");
                            Write(Url.Page("/Admin/Customers/KvkExtract", "Apply", new { id = Model.CustomerId, back = Model.Back }));
                            WriteLiteral("\">\n                                    <input type=\"hidden\" name=\"payload\" value=\"");
                            Write(x.Payload);
                            WriteLiteral("\" />\n                                    <input type=\"hidden\" name=\"group\" value=\"persons\" />\n                                    <input type=\"hidden\" name=\"parent\" value=\"");
                            Write(s.Index);
                            WriteLiteral("\" />\n");
                            if (s.DirectorRow is int parentRow)
                            {
                                WriteLiteral("                                        <input type=\"hidden\" name=\"parentDirector\" value=\"");
                                Write(parentRow);
                                WriteLiteral("\" />\n");
                            }
                            WriteLiteral("                                    ");
                            Write(await Html.PartialAsync("_WizardIcon", "structure"));
                            WriteLiteral("\n                                    <span class=\"fw-semibold\">");
                            Write(s.Name);
                            WriteLiteral("</span>\n                                    <span>");
                            Write(L["holding above the company"]);
                            Write(ShareText(s.Share));
                            WriteLiteral("</span>\n                                    <span class=\"small text-body-secondary flex-grow-1\">\n                                        ");
                            Write(s.Existing != null ? L["already in the portal"].Value : L["new company"].Value);
                            WriteLiteral(" · ");
                            Write(L["found in {0}", x.FileName]);
                            WriteLiteral("\n                                    </span>\n");
                            if (!s.OneClick)
                            {
                                WriteLiteral("                                        <a class=\"btn btn-sm btn-outline-primary\" href=\"");
                                Write(ExtractUrl(x));
                                WriteLiteral("\">");
                                Write(L["Check"]);
                                WriteLiteral("</a>\n");
                            }
                            else if (s.OfferCreate)
                            {
                                WriteLiteral("                                        <span class=\"w-100 small\">");
                                Write(L["Add this company as a client too?"]);
                                WriteLiteral("</span>\n                                        <button type=\"submit\" name=\"holdingClient\" value=\"true\" class=\"btn btn-sm btn-primary\">");
                                Write(L["Yes, as a client too"]);
                                WriteLiteral("</button>\n                                        <button type=\"submit\" name=\"holdingClient\" value=\"false\" class=\"btn btn-sm btn-outline-primary\">");
                                Write(L["No, only in the structure"]);
                                WriteLiteral("</button>\n");
                            }
                            else
                            {
                                WriteLiteral("                                        <button type=\"submit\" class=\"btn btn-sm btn-primary\">");
                                Write(L["Confirm"]);
                                WriteLiteral("</button>\n");
                            }
                            WriteLiteral("                                ");
                            Write(Html.AntiForgeryToken());
                            WriteLiteral("</form>\n                            </li>\n");
                        }
                    }
                }
                if (!structure)
                {
                    foreach (var person in p.Persons)
                    {
                        var sources = BulkIntakeWizard.SourcesOf(person.Sources).Select(s => s.Item1).Distinct().Take(3).ToList();
                        WriteLiteral("                        <li class=\"d-flex flex-wrap align-items-center gap-2 border-bottom py-2 file-suggestion\">\n                            ");
                        Write(await Html.PartialAsync("_EntityIcon", "person"));
                        WriteLiteral("\n                            <span class=\"fw-semibold\">");
                        Write(person.Name);
                        WriteLiteral("</span>\n                            <span>");
                        Write(person.Role is CompanyRole role ? RoleName(role) : "");
                        Write(ShareText(person.Share));
                        WriteLiteral("</span>\n                            <span class=\"small text-body-secondary flex-grow-1\">");
                        Write(L["found in {0}", string.Join(", ", sources)]);
                        WriteLiteral("</span>\n                            <form method=\"post\" class=\"d-inline\" action=\"");
                        Write(Url.Page("/Admin/Customers/Details", "ConfirmFile", new { id = Model.CustomerId }));
                        WriteLiteral("\">\n                                <input type=\"hidden\" name=\"intakeId\" value=\"");
                        Write(person.IntakeId);
                        WriteLiteral("\" />\n                                <input type=\"hidden\" name=\"rowId\" value=\"");
                        Write(person.RowId);
                        WriteLiteral("\" />\n                                <input type=\"hidden\" name=\"back\" value=\"");
                        Write(Model.Back);
                        WriteLiteral("\" />\n                                <button type=\"submit\" class=\"btn btn-sm btn-primary\">");
                        Write(L["Confirm"]);
                        WriteLiteral("</button>\n                            ");
                        Write(Html.AntiForgeryToken());
                        WriteLiteral("</form>\n                        </li>\n");
                    }
                }
                foreach (var d in Model.Documents)
                {
                    WriteLiteral("                    <li class=\"d-flex flex-wrap align-items-center gap-2 border-bottom py-2 corporate-document\">\n                        <span class=\"flex-grow-1\">");
                    Write(L["{0} {1}: shareholders, UBOs or company details", RecognitionView.TypeName(d.Type, L), d.FileName]);
                    WriteLiteral("</span>\n                        <a class=\"btn btn-sm btn-outline-primary\" href=\"");
                    Write(Url.Page("/Admin/Customers/CompanyDocument", new { id = Model.CustomerId, uploadId = d.UploadId, bulkItemId = d.BulkItemId, back = Model.Back }));
                    WriteLiteral("\">");
                    Write(L["Check and take over"]);
                    WriteLiteral("</a>\n                    </li>\n");
                }
                foreach (var x in unread)
                {
                    WriteLiteral("                    <li class=\"d-flex flex-wrap align-items-center gap-2 border-bottom py-2\">\n                        <span class=\"flex-grow-1\">");
                    Write(L["KvK extract {0}: people, roles and a holding", x.FileName]);
                    WriteLiteral("</span>\n                        <a class=\"btn btn-sm btn-outline-primary\" href=\"");
                    Write(ExtractUrl(x));
                    WriteLiteral("\">");
                    Write(L["Check and take over"]);
                    WriteLiteral("</a>\n                    </li>\n");
                }
                if (p.IdDocuments > 0)
                {
                    WriteLiteral("                    <li class=\"d-flex flex-wrap align-items-center gap-2 py-2\">\n                        <span class=\"flex-grow-1\">");
                    Write(L["{0} ID document(s) recognised, waiting for your confirmation", p.IdDocuments]);
                    WriteLiteral("</span>\n                        <a class=\"btn btn-sm btn-outline-primary\" href=\"");
                    Write(Url.Page("/Admin/Customers/Details", null, new { id = Model.CustomerId }, null, null, "tab-wwft"));
                    WriteLiteral("\">");
                    Write(L["Check"]);
                    WriteLiteral("</a>\n                    </li>\n");
                }
                WriteLiteral("            </ul>\n");
                if (other > 0)
                {
                    WriteLiteral("                <p class=\"small mt-2 mb-0\">\n");
                    if (structure && Model.Wizard)
                    {
                        WriteLiteral("                        <a href=\"");
                        Write(Url.Page("/Admin/NewCompany/Persons", null, new { id = Model.CustomerId }, null, null, "file-proposals"));
                        WriteLiteral("\">");
                        Write(L["{0} suggestion(s) for people: step 2", other]);
                        WriteLiteral("</a>\n");
                    }
                    else if (structure)
                    {
                        WriteLiteral("                        <a href=\"");
                        Write(Url.Page("/Admin/Customers/Details", null, new { id = Model.CustomerId }, null, null, "file-proposals"));
                        WriteLiteral("\">");
                        Write(L["{0} suggestion(s) for people", other]);
                        WriteLiteral("</a>\n");
                    }
                    else if (Model.Wizard)
                    {
                        WriteLiteral("                        <a href=\"");
                        Write(Url.Page("/Admin/Customers/Structure", null, new { id = Model.CustomerId, wizard = "true" }, null, null, "file-proposals"));
                        WriteLiteral("\">");
                        Write(L["{0} suggestion(s) for the structure: step 3", other]);
                        WriteLiteral("</a>\n");
                    }
                    else
                    {
                        WriteLiteral("                        <a href=\"");
                        Write(Url.Page("/Admin/Customers/Structure", null, new { id = Model.CustomerId }, null, null, "file-proposals"));
                        WriteLiteral("\">");
                        Write(L["{0} suggestion(s) for the structure", other]);
                        WriteLiteral("</a>\n");
                    }
                    WriteLiteral("                </p>\n");
                }
                foreach (var x in p.Extracts.Where(x => x.Read))
                {
                    WriteLiteral("                <p class=\"small mt-2 mb-0\"><a href=\"");
                    Write(ExtractUrl(x));
                    WriteLiteral("\">");
                    Write(L["Everything from {0} (company details, activities, locations)", x.FileName]);
                    WriteLiteral("</a></p>\n");
                }
                foreach (var (intake, fileName) in p.Intakes.Take(3))
                {
                    WriteLiteral("                <p class=\"small mt-2 mb-0\"><a href=\"");
                    Write(Url.Page("/Admin/BulkIntake/Wizard", new { id = intake }));
                    WriteLiteral("\">");
                    Write(L["Everything from {0} in the ZIP wizard", fileName]);
                    WriteLiteral("</a></p>\n");
                }
            }
            WriteLiteral("    </div>\n</section>\n");
        }

        private string RoleName(CompanyRole role)
        {
            return L[LegalFormRoles.Name(role, Model.Form)].Value;
        }

        internal static string ShareText(decimal? share)
        {
            if (share is decimal value)
            {
                return " " + CompanyGroups.FormatShare(value);
            }
            return "";
        }

        private string ExtractUrl(FileExtract x)
        {
            return Url.Page("/Admin/Customers/KvkExtract", new { id = Model.CustomerId, uploadId = x.UploadId, bulkItemId = x.BulkItemId, back = Model.Back });
        }

        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public CustomerPortal.Services.Documents.DocumentNumbering DocNumbers { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IHtmlLocalizer<SharedResource> H { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IStringLocalizer<SharedResource> L { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IModelExpressionProvider ModelExpressionProvider { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IUrlHelper Url { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IViewComponentHelper Component { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IJsonHelper Json { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IHtmlHelper<FileProposalsViewComponent.Model> Html { get; private set; }
    }
}
