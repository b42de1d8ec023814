/*
 * Renders the indicative income tax and Zvw card on a customer's tax tab from a TaxTab model.
 * ExecuteAsync reads Model.Overview.Estimate and writes nothing when it is null. Otherwise it
 * writes, in order: headline figures, a breakdown table with optional fiscal-partner and Together
 * columns, explanatory notes, a list of missing inputs with action links, and a disclaimer. Local
 * helpers turn decimals into Dutch-formatted euro and percent text, and turn estimate codes into
 * localized sentences through the injected L localizer. Links to the WOZ lookup and document
 * request pages are built by AnchorTagHelper instances, each run inside a scope from the lazily
 * created scope manager.
 */
#pragma warning disable 1591
[assembly: global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemAttribute(typeof(CustomerPortal.Pages.Admin.Customers.Pages_Admin_Customers__TaxEstimate), @"mvc.1.0.view", @"/Pages/Admin/Customers/_TaxEstimate.cshtml")]

namespace CustomerPortal.Pages.Admin.Customers
{
    using global::System;
    using global::System.Collections.Generic;
    using global::System.Linq;
    using global::System.Threading.Tasks;
    using global::Microsoft.AspNetCore.Mvc;
    using global::Microsoft.AspNetCore.Mvc.Rendering;
    using global::Microsoft.AspNetCore.Mvc.ViewFeatures;
    using global::Microsoft.AspNetCore.Razor.Hosting;
    using global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers;
    using global::CustomerPortal;

    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Pages/Admin/Customers/_TaxEstimate.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed class Pages_Admin_Customers__TaxEstimate : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<CustomerPortal.Services.Tax.TaxTab>
    {
        /// <summary>
        /// Target page of the WOZ lookup link; Page is set from this value and the attribute itself
        /// is recorded on the execution context so the rendered tag reflects it.
        /// </summary>
        private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_0 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("asp-page", "/Admin/Woz/Lookup", global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        /// <summary>
        /// Target page of the document request link used for annual statements, provisional
        /// assessments, alimony and annuity inputs.
        /// </summary>
        private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_1 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("asp-page", "/Admin/DocumentRequests/New", global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        /// <summary>
        /// Runs all tag helpers added to the current execution context; one runner serves every
        /// link on the page.
        /// </summary>
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner __tagHelperRunner = new global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner();
        /// <summary>
        /// Context of the link being built; it is replaced by Begin and restored by End, so each
        /// link's steps must sit between those two calls.
        /// </summary>
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperExecutionContext __tagHelperExecutionContext;
        /// <summary>
        /// Holds the string captured between BeginWriteTagHelperAttribute and
        /// EndWriteTagHelperAttribute before it is stored as a route value.
        /// </summary>
        private string __tagHelperStringValueBuffer;
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager __backed__tagHelperScopeManager = null;
        /// <summary>
        /// Created on first use and reused afterwards; it wires Start/EndTagHelperWritingScope so
        /// the child content of a tag helper is buffered rather than written straight to the page.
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
        /// Reassigned with a fresh instance from CreateTagHelper for each link, so settings of one
        /// link never carry into the next.
        /// </summary>
        private global::Microsoft.AspNetCore.Mvc.TagHelpers.AnchorTagHelper __Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper;
        #pragma warning disable 1998
        /// <summary>
        /// Writes the whole card in document order. Every await sits inside a tag-helper step, so
        /// the output stays in the same order as the source.
        /// </summary>
        public override async Task ExecuteAsync()
        {
            // Dutch culture for amounts and percentages: dot as group separator, comma as decimal
            // separator.
            var nl = System.Globalization.CultureInfo.GetCultureInfo("nl-NL");
            var customerId = Model.CustomerId;
            // Invariant culture keeps the year free of group separators, so it reads as a plain
            // four-digit number in texts and in the period route value.
            var y = Model.Overview.Year.ToString(System.Globalization.CultureInfo.InvariantCulture);
            // Example: 1234.5 gives "€ 1.234,50"; a negative value keeps its minus sign after the
            // euro sign, as in "€ -1.234,50".
            string fmt(decimal v) => "€ " + v.ToString("#,##0.00", nl);
            // The rate is a fraction. Example: 0.0526 becomes 5.26 and prints as "5,26%".
            string pct(decimal v) => (v * 100m).ToString("0.00", nl) + "%";
            // Maps rule keys to one localized rule name, so the three general-credit keys share a
            // name. Any key not listed, including an unknown one, falls through to the Zvw
            // contribution name.
            string ruleName(string key) => key switch
            {
                "credits-general-max" or "credits-general-phaseout-from" or "credits-general-phaseout-rate" => L["general tax credit"],
                "credits-labour" => L["labour tax credit"],
                "entrepreneur-self-employed" or "entrepreneur-starter" => L["entrepreneur's deductions"],
                "entrepreneur-mkb" => L["MKB profit exemption"],
                _ => L["Zvw contribution"]
            };
            // Turns a missing-input code and its Args into a localized sentence; a code not listed
            // is shown as the raw code itself.
            string inputText(CustomerPortal.Services.Tax.TaxEstimateInput i) => i.Code switch
            {
                "birth-date" => i.Args.Length >= 2
                    ? L["Date of birth of the person: needed to know whether the AOW age is reached (other rates and credits). {1} gives {0}: check it and record it on the person's page.", i.Args[0], i.Args[1]]
                    : L["Date of birth of the person: needed to know whether the AOW age is reached (other rates and credits)."],
                "partner-status" => L["No fiscal partner recorded for this year. Check whether that is right (married, registered partnership, or living together with a child or a joint home)."],
                "partner-income" => L["The income of {0} (fiscal partner): no annual statement of the partner is linked or in the partner's own overview yet. Link it below at 'Annual statements from other employers' or upload it at the partner.", i.Args[0]],
                "annual-statement" => L["The annual statements (jaaropgaven) of all employers and benefits agencies."],
                "annual-statement-unknown" => L["{0}: the fiscal wage or wage tax was not read. Enter the amount at the row below.", i.Args[0]],
                "provisional-assessment" => L["The provisional assessment(s) (voorlopige aanslag) for {0}: what was paid or received in advance.", i.Args[0]],
                "profit" => L["Profit from a business or result from other work (freelance, side income), if any: also needed for the Zvw contribution."],
                "zvw-unknown" => L["{0} annual statement(s) show no Zvw: assumed the employer paid the levy. Check the annual statement.", i.Args[0]],
                "woz" => L["The WOZ value for {0}: there is a mortgage but no WOZ value, so the eigenwoningforfait is missing.", i.Args[0]],
                "box3-unknown" => L["{0} box 3 balance(s) on 1 January are unknown: enter them at the account below.", i.Args[0]],
                "alimony" => L["Partner alimony paid (deductible) or received (income), if any."],
                "annuity" => L["Annuity premiums (lijfrente) or pension top-ups paid, if any."],
                "result" => L["The result (profit or loss) of {0}: enter it at the top. Bank balances do not show the result.", i.Args[0]],
                "result-company" => L["{0}: no result entered for {1}, so this person's share of the profit is missing.", i.Args[0], i.Args[1]],
                "hours-criterion" => L["Whether the hours criterion (at least 1,225 hours in the business) is met: without it there is no self-employed or starter's deduction."],
                "partners-own-overview" => L["Several partners: each partner's income tax is estimated on their own fiscal overview (private client), with their share of the result."],
                "entrepreneur-unknown" => L["No owner or partner is linked to this company: link the person(s) so their share of the profit reaches their own overview."],
                "dga-box2" => L["A director-major shareholder's (DGA) salary and dividend: box 2 and the customary salary are not calculated."],
                "foreign-income" => L["Foreign income or assets abroad, if any: not included in this estimate."],
                _ => i.Code
            };
            // Only "aow-age" gets the AOW text with the year filled in; every other code gets the
            // text about hand-entered profit.
            string unreliableText(string code) => code == "aow-age"
                ? L["The person reaches the AOW age in or before {0}: other rates and credits apply. This estimate is not reliable.", y]
                : L["Profit entered by hand under 'Profit from a business' is taxed without the entrepreneur's deductions and the MKB profit exemption: enter the result at the top instead."];
            var overview = Model.Overview;
            var e = overview.Estimate;
            // With no estimate, nothing of the card is rendered, not even an empty container.
            if (e is not null)
            {
                // The headline income tax and already-withheld figures come from Client, while the
                // Zvw and balance headlines read the estimate itself.
                var p = e.Client;
                WriteLiteral("    <div class=\"card mb-3 border-primary-subtle\" id=\"tax-estimate\">\n        <div class=\"card-body\">\n            <h3 class=\"h6 card-title\">");
                Write(L["Indicative estimate: income tax and Zvw {0}", y]);
                WriteLiteral(" <span class=\"badge text-bg-warning ms-1\">");
                Write(L["Indicative estimate"]);
                WriteLiteral("</span></h3>\n");
                // One red status alert per unreliable code, shown above the figures so it is read
                // before them.
                foreach (var unreliable in e.Unreliable)
                {
                    WriteLiteral("                <div class=\"alert alert-danger py-2 small tax-estimate-unreliable\" role=\"status\">");
                    Write(unreliableText(unreliable));
                    WriteLiteral("</div>\n");
                }
                WriteLiteral("            <dl class=\"row text-center g-2 mb-3 tax-estimate-figures\">\n                <div class=\"col-6 col-md-3\"><dt class=\"small text-body-secondary fw-normal\">");
                Write(L["Income tax (indicative)"]);
                WriteLiteral("</dt><dd class=\"fs-4 mb-0 tax-amount\">");
                Write(fmt(p.IncomeTax));
                WriteLiteral("</dd></div>\n                <div class=\"col-6 col-md-3\"><dt class=\"small text-body-secondary fw-normal\">");
                Write(L["Zvw"]);
                WriteLiteral("</dt><dd class=\"fs-4 mb-0 tax-amount\">");
                Write(fmt(e.Zvw.Due));
                WriteLiteral("</dd></div>\n                <div class=\"col-6 col-md-3\"><dt class=\"small text-body-secondary fw-normal\">");
                Write(L["Already withheld or paid"]);
                WriteLiteral("</dt><dd class=\"fs-4 mb-0 tax-amount\">");
                // A missing provisional payment counts as zero. Example: wage tax 3,000 with
                // ProvisionalPaid null shows € 3.000,00.
                Write(fmt(p.WageTax + (p.ProvisionalPaid ?? 0)));
                WriteLiteral("</dd></div>\n                <div class=\"col-6 col-md-3\"><dt class=\"small text-body-secondary fw-normal\">");
                // A balance of exactly zero is labelled as to pay. The amount is written as an
                // absolute value, so a balance of -250 reads "To get back" with € 250,00.
                Write(e.Balance >= 0 ? L["To pay (indicative)"] : L["To get back (indicative)"]);
                WriteLiteral("</dt><dd class=\"fs-4 mb-0 tax-amount fw-semibold\">");
                Write(fmt(Math.Abs(e.Balance)));
                WriteLiteral("</dd></div>\n            </dl>\n\n            <div class=\"table-responsive\">\n                <table class=\"table table-sm mb-2 tax-sum tax-estimate-table\">\n                    <thead><tr><th scope=\"col\"></th><th scope=\"col\" class=\"text-end\"");
                BeginWriteAttribute("title", " title=\"", 6242, "\"", 6352, 1);
                // Tooltip on the client column header explaining which documents count for this
                // person.
                WriteAttributeValue("", 6250, L["The person this overview is about: documents uploaded here and annual statements linked to them."], 6250, 102, false);
                EndWriteAttribute();
                WriteLiteral(">");
                // A null client name falls back to a generic label.
                Write(overview.ClientName ?? L["The person of this overview"]);
                WriteLiteral("</th>\n");
                // Partner and Together headers appear only with a partner. The row cells further
                // down test the same condition, so header and body column counts stay equal.
                if ((e.Partner is not null))
                {
                    WriteLiteral(" <th scope=\"col\" class=\"text-end\">");
                    // A null partner name becomes empty, leaving only the "(fiscal partner)" part
                    // of the header.
                    Write(L["{0} (fiscal partner)", overview.PartnerName ?? ""]);
                    WriteLiteral("</th><th scope=\"col\" class=\"text-end\">");
                    Write(L["Together"]);
                    WriteLiteral("</th> ");
                }
                WriteLiteral("</tr></thead>\n                    <tbody>\n");
                var partner = e.Partner;
                // Joins the client's and the partner's profit companies and drops names present in
                // both; without partner income only the client's list is used.
                var profitCompanies = overview.ProfitCompanies.Concat(overview.PartnerIncome?.Companies ?? []).Distinct().ToList();
                // Each row is label, client amount, partner amount (null without a partner) and a
                // bold flag. Deductions, credits, wage tax and provisional payments are negated so
                // each column reads as a running sum toward the subtotals.
                var rows = new List<(string Label, decimal Client, decimal? Partner, bool Subtotal)>
                {
                    (L["Income from work and benefits"], e.Work, partner?.Work, false),
                    ((profitCompanies.Count == 0 ? L["Profit and other work"] : L["Profit and other work"] + " (" + string.Join(", ", profitCompanies) + ")"), e.OtherIncome, partner?.OtherIncome, false),
                    (L["Own home balance"], e.Home, partner?.Home, false),
                    (L["Deductions (annuity, personal deductions)"], -e.Deductions, partner is null ? null : -partner.Deductions, false),
                    (L["Box 1 taxable income"], e.Box1Income, partner?.Box1Income, true),
                    (L["Box 1 tax (gross, bracket rates)"], e.Box1Tax, partner?.Box1Tax, false),
                    (L["Box 3 tax"], e.Box3Tax, partner?.Box3Tax, false),
                    (L["General tax credit"], -e.GeneralCredit, partner is null ? null : -partner.GeneralCredit, false),
                    (L["Labour tax credit"], -e.LabourCredit, partner is null ? null : -partner.LabourCredit, false),
                    (L["Tax credits not used (not paid out)"], e.CreditsAvailable - e.Credits, partner is null ? null : partner.CreditsAvailable - partner.Credits, false),
                    (L["Income tax (indicative)"], e.IncomeTax, partner?.IncomeTax, true),
                    (L["Wage tax withheld"], -e.WageTax, partner is null ? null : -partner.WageTax, false),
                    (L["Provisional assessment paid"], -(e.ProvisionalPaid ?? 0), partner is null ? null : -(partner.ProvisionalPaid ?? 0), false),
                    (L["Income tax to pay (+) or get back (−)"], e.Balance, partner?.Balance, true),
                };
                // Subtotal rows get the fw-semibold class; other rows get an empty class
                // attribute.
                foreach (var row in rows)
                {
                    WriteLiteral("                        <tr");
                    BeginWriteAttribute("class", " class=\"", 8857, "\"", 8897, 1);
                    WriteAttributeValue("", 8865, row.Subtotal ? "fw-semibold" : "", 8865, 32, false);
                    EndWriteAttribute();
                    WriteLiteral(">\n                            <th scope=\"row\" class=\"fw-normal\">");
                    Write(row.Label);
                    WriteLiteral("</th>\n                            <td class=\"text-end\">");
                    Write(fmt(row.Client));
                    WriteLiteral("</td>\n");
                    if ((partner is not null))
                    {
                        WriteLiteral(" <td class=\"text-end\">");
                        // With a partner present, each partner amount comes from a non-null
                        // partner, so GetValueOrDefault only guards the type. Together is the
                        // plain sum. Example: client box 1 income 40,000 and partner 30,000 give
                        // 70,000.
                        Write(fmt(row.Partner.GetValueOrDefault()));
                        WriteLiteral("</td><td class=\"text-end\">");
                        Write(fmt(row.Client + row.Partner.GetValueOrDefault()));
                        WriteLiteral("</td> ");
                    }
                    WriteLiteral("                        </tr>\n");
                }
                // The Zvw row is kept outside the list because the partner's Zvw is not estimated.
                // The partner cell shows "unknown" and Together repeats the client's amount alone.
                WriteLiteral("                    <tr>\n                        <th scope=\"row\" class=\"fw-normal\">");
                Write(L["Zvw contribution via the assessment"]);
                WriteLiteral("</th>\n                        <td class=\"text-end\">");
                Write(fmt(e.Zvw.Due));
                WriteLiteral("</td>\n");
                if ((partner is not null))
                {
                    WriteLiteral(" <td class=\"text-end\">");
                    Write(L["unknown"]);
                    WriteLiteral("</td><td class=\"text-end\">");
                    Write(fmt(e.Zvw.Due));
                    WriteLiteral("</td> ");
                }
                WriteLiteral("                    </tr>\n                    </tbody>\n                </table>\n            </div>\n");
                // The column note appears only with a partner, because it explains the partner and
                // Together columns.
                if ((e.Partner is not null))
                {
                    WriteLiteral("                <p class=\"small text-body-secondary mb-2 tax-estimate-columns\">\n                    ");
                    Write(L["Columns: {0} shows the figures of this overview (documents uploaded here and annual statements linked to this person); {1} shows the fiscal partner's own income (annual statements linked to the partner or in the partner's own overview) and their part of the home and box 3; Together adds both. A document counts in one column only.", overview.ClientName ?? L["The person of this overview"], overview.PartnerName ?? ""]);
                    WriteLiteral("\n");
                    // Lists the partner's annual statements only when partner income exists and
                    // has at least one work entry; otherwise the note ends after the column
                    // explanation.
                    if ((overview.PartnerIncome is { } pi && pi.Work is {Count:>0}))
                    {
                        Write(L["Partner's annual statements: {0}.", string.Join(", ", pi.Work.Select(r => r.Label))]);
                    }
                    WriteLiteral("                </p>\n");
                }
                WriteLiteral("            <p class=\"small text-body-secondary mb-2\">\n                ");
                // Shows the bases used: labour income for the labour credit and collective income
                // for the general credit.
                Write(L["Arbeidskorting on an arbeidsinkomen of {0}; general tax credit on a collective income (verzamelinkomen) of {1}. The credits reduce the tax to at most zero; they are not split into tax and premium parts.", fmt(e.LabourIncome), fmt(e.CollectiveIncome)]);
                WriteLiteral("\n                ");
                // Shows how the Zvw amount was derived: wages with employer levy owe nothing here,
                // and the own base is charged at the rate up to the maximum.
                Write(L["Zvw: wages with the employer's levy ({0}) need nothing via the assessment; other income ({1}) at {2} up to the maximum of {3}.", fmt(e.Zvw.WageWithEmployerLevy), fmt(e.Zvw.OwnBase), pct(e.Zvw.Rate), fmt(e.Zvw.Max)]);
                WriteLiteral("\n");
                // Explains how shared items were divided between the fiscal partners; it is shown
                // only when there is a partner.
                if ((e.Partner is not null))
                {
                    Write(L["Fiscal partners: the own-home balance is divided half each (they may choose another division); the personal deductions are with this person; box 3 as divided below."]);
                }
                WriteLiteral("            </p>\n\n            <h4 class=\"h6 small text-uppercase text-body-secondary mt-3\">");
                Write(L["Which input is still missing?"]);
                WriteLiteral("</h4>\n            <ul class=\"small tax-estimate-inputs\">\n");
                // One list item per missing input. The raw code goes into data-code, and the
                // switch adds an action link for some codes. Any code not handled by a case gets
                // only its sentence.
                foreach (var input in e.Inputs)
                {
                    WriteLiteral("                    <li data-code=\"");
                    Write(input.Code);
                    WriteLiteral("\">");
                    Write(inputText(input));
                    WriteLiteral("\n");
                    switch (input.Code)
                    {
                        // Jumps to the element with id tax-result on the same page.
                        case "result":
                            WriteLiteral("                                <a href=\"#tax-result\">");
                            Write(L["enter the result"]);
                            WriteLiteral("</a>\n");
                            break;

                        case "woz":
                            WriteLiteral("                                ");
                            // Opens a scope for an anchor whose child content is the "Look up WOZ"
                            // label. The child content is only written when the tag helper has not
                            // set its own content.
                            __tagHelperExecutionContext = __tagHelperScopeManager.Begin("a", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.StartTagAndEndTag, "1e53fc8517015f70e698f5f862045e790b5e559cf038345dbd10dc8a906e486428209", async() => {
                                Write(L["Look up WOZ"]);
                            }
                            );
                            __Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.AnchorTagHelper>();
                            __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper);
                            // Page and the recorded attribute are both set from the same static
                            // attribute, so the link target and the rendered attribute match.
                            __Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper.Page = (string)__tagHelperAttribute_0.Value;
                            __tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_0);
                            // Setting a route value requires the RouteValues dictionary; if it is
                            // null the link cannot be built and an exception stops the rendering.
                            if (__Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper.RouteValues == null)
                            {
                                throw new InvalidOperationException(InvalidTagHelperIndexerAssignment("asp-route-cid", "Microsoft.AspNetCore.Mvc.TagHelpers.AnchorTagHelper", "RouteValues"));
                            }
                            BeginWriteTagHelperAttribute();
                            // The customer id is captured into the buffer as text and becomes the
                            // cid route value; the year follows as ty.
                            WriteLiteral(customerId);
                            __tagHelperStringValueBuffer = EndWriteTagHelperAttribute();
                            __Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper.RouteValues["cid"] = __tagHelperStringValueBuffer;
                            __tagHelperExecutionContext.AddTagHelperAttribute("asp-route-cid", __Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper.RouteValues["cid"], global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
                            BeginWriteTagHelperAttribute();
                            WriteLiteral(overview.Year);
                            __tagHelperStringValueBuffer = EndWriteTagHelperAttribute();
                            __Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper.RouteValues["ty"] = __tagHelperStringValueBuffer;
                            __tagHelperExecutionContext.AddTagHelperAttribute("asp-route-ty", __Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper.RouteValues["ty"], global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
                            // The anchor helper builds the href from Page and the route values. If
                            // it has not set content, the buffered label is rendered as content.
                            await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
                            if (!__tagHelperExecutionContext.Output.IsContentModified)
                            {
                                await __tagHelperExecutionContext.SetOutputContentAsync();
                            }
                            Write(__tagHelperExecutionContext.Output);
                            // Ends the scope after writing, restoring the previous context before
                            // the next item.
                            __tagHelperExecutionContext = __tagHelperScopeManager.End();
                            WriteLiteral("\n");
                            break;

                        case "annual-statement":
                        case "provisional-assessment":
                        case "alimony":
                        case "annuity":
                            WriteLiteral("                                ");
                            // Same steps as the WOZ link, but it points to the document request
                            // page with customerId, templateId and period as route values.
                            __tagHelperExecutionContext = __tagHelperScopeManager.Begin("a", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.StartTagAndEndTag, "1e53fc8517015f70e698f5f862045e790b5e559cf038345dbd10dc8a906e486431602", async() => {
                                Write(L["Request the document"]);
                            }
                            );
                            __Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.AnchorTagHelper>();
                            __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper);
                            __Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper.Page = (string)__tagHelperAttribute_1.Value;
                            __tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_1);
                            if (__Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper.RouteValues == null)
                            {
                                throw new InvalidOperationException(InvalidTagHelperIndexerAssignment("asp-route-customerId", "Microsoft.AspNetCore.Mvc.TagHelpers.AnchorTagHelper", "RouteValues"));
                            }
                            BeginWriteTagHelperAttribute();
                            WriteLiteral(customerId);
                            __tagHelperStringValueBuffer = EndWriteTagHelperAttribute();
                            __Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper.RouteValues["customerId"] = __tagHelperStringValueBuffer;
                            __tagHelperExecutionContext.AddTagHelperAttribute("asp-route-customerId", __Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper.RouteValues["customerId"], global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
                            BeginWriteTagHelperAttribute();
                            WriteLiteral(overview.IncomeTaxTemplateId);
                            __tagHelperStringValueBuffer = EndWriteTagHelperAttribute();
                            __Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper.RouteValues["templateId"] = __tagHelperStringValueBuffer;
                            __tagHelperExecutionContext.AddTagHelperAttribute("asp-route-templateId", __Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper.RouteValues["templateId"], global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
                            BeginWriteTagHelperAttribute();
                            // The period is the invariant-culture year string, the same one used
                            // in the texts.
                            WriteLiteral(y);
                            __tagHelperStringValueBuffer = EndWriteTagHelperAttribute();
                            __Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper.RouteValues["period"] = __tagHelperStringValueBuffer;
                            __tagHelperExecutionContext.AddTagHelperAttribute("asp-route-period", __Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper.RouteValues["period"], global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
                            await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
                            if (!__tagHelperExecutionContext.Output.IsContentModified)
                            {
                                await __tagHelperExecutionContext.SetOutputContentAsync();
                            }
                            Write(__tagHelperExecutionContext.Output);
                            __tagHelperExecutionContext = __tagHelperScopeManager.End();
                            // Besides requesting the document, the user may type the amount in the
                            // section with id tax-add.
                            WriteLiteral("\n                                <span class=\"text-body-secondary\">");
                            Write(L["or"]);
                            WriteLiteral("</span> <a href=\"#tax-add\">");
                            Write(L["enter the amount"]);
                            WriteLiteral("</a>\n");
                            break;

                        case "hours-criterion":
                            // The confirm link appears only when IsIncomeTax accepts the
                            // overview's legal form; otherwise the hours-criterion item has no
                            // link.
                            if (CustomerPortal.Services.Tax.BusinessResults.IsIncomeTax(overview.LegalForm))
                            {
                                WriteLiteral("                                <a href=\"#tax-result\">");
                                Write(L["confirm at the top"]);
                                WriteLiteral("</a>\n");
                            }
                            break;

                        // These inputs can only be entered by hand, so they link straight to the
                        // entry section.
                        case "profit":
                        case "foreign-income":
                            WriteLiteral("                                <a href=\"#tax-add\">");
                            Write(L["enter the amount"]);
                            WriteLiteral("</a>\n");
                            break;
                    }
                    WriteLiteral("                    </li>\n");
                }
                WriteLiteral("            </ul>\n\n            <p class=\"small text-body-secondary mb-0 tax-estimate-disclaimer\">\n                <strong>");
                Write(L["Indicative estimate"]);
                WriteLiteral(".</strong>\n                ");
                // Names the year whose rates were used and what the estimate leaves out; it is
                // always shown when the card is.
                Write(L["Not advice and not a tax return: based only on the figures above, with the rates of Settings > Belastingregels for {0}. Not included: box 2, entrepreneur's deductions other than the self-employed and starter's deduction, AOW rates, the tax credits for the elderly and for parents, and foreign income.", y]);
                WriteLiteral("\n");
                // With no unverified rules, both the badge and the sentence are skipped, avoiding
                // an empty "Not verified" text.
                if (e.UnverifiedRules.Count > 0)
                {
                    WriteLiteral("                    <span class=\"badge text-bg-warning\">");
                    Write(L["not verified"]);
                    WriteLiteral("</span> ");
                    // Keys are mapped to names before Distinct, so several keys of one rule
                    // produce that rule's name once.
                    Write(L["Not verified for {0}: {1}.", y, string.Join(", ", e.UnverifiedRules.Select(ruleName).Distinct())]);
                }
                WriteLiteral("                ");
                Write(L["Sources:"]);
                // Fixed source links open in a new tab. rel noopener noreferrer keeps the opened
                // page from reaching this window and from receiving the referrer.
                WriteLiteral(" <a href=\"https://www.belastingdienst.nl/wps/wcm/connect/nl/werk-en-inkomen/content/hoev" +
                        "eel-inkomstenbelasting-betalen\" rel=\"noopener noreferrer\" target=\"_blank\">belastings" +
                        "dienst.nl</a>,\n                <a href=\"https://wetten.overheid.nl/BWBR0011353\" " +
                        "rel=\"noopener noreferrer\" target=\"_blank\">Wet IB 2001</a>,\n                <a hre" +
                        "f=\"https://wetten.overheid.nl/BWBR0018450\" rel=\"noopener noreferrer\" target=\"_bl" +
                        "ank\">Zorgverzekeringswet</a>.\n            </p>\n        </div>\n    </div>\n");
            }
        }
        #pragma warning restore 1998
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public CustomerPortal.Services.Documents.DocumentNumbering DocNumbers { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public Microsoft.AspNetCore.Mvc.Localization.IHtmlLocalizer<SharedResource> H { get; private set; } = default!;
        /// <summary>
        /// The localizer behind every visible text on the card; placeholders such as {0} and {1}
        /// are filled from the arguments passed with the key.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public Microsoft.Extensions.Localization.IStringLocalizer<SharedResource> L { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public Microsoft.AspNetCore.Mvc.ViewFeatures.IModelExpressionProvider ModelExpressionProvider { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public Microsoft.AspNetCore.Mvc.IUrlHelper Url { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public Microsoft.AspNetCore.Mvc.IViewComponentHelper Component { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public Microsoft.AspNetCore.Mvc.Rendering.IJsonHelper Json { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<CustomerPortal.Services.Tax.TaxTab> Html { get; private set; } = default!;
    }
}
#pragma warning restore 1591
