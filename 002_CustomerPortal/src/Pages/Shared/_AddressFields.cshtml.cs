/*
 * Renders the address part of a form as a Bootstrap grid: postcode, house number and addition on
 * one row, street and city on the next, and a country select on a third when the model asks for
 * it. Each field gets a label with an optional badge, its input, an optional hint and any
 * model-state errors found under the field's form name. The wrapper and the status line carry the
 * lookup endpoint and the status texts as data attributes, and each input carries a data-address
 * key naming its part.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CustomerPortal.Data;
using CustomerPortal.Services.Companies;
using CustomerPortal.Services.Documents;
using CustomerPortal.Services.Lists;
using CustomerPortal.Services.Persons;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.Extensions.Localization;

[assembly: global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemAttribute(typeof(CustomerPortal.Pages.Shared.Pages_Shared__AddressFields), @"mvc.1.0.view", @"/Pages/Shared/_AddressFields.cshtml")]
namespace CustomerPortal.Pages.Shared;

[Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Pages/Shared/_AddressFields.cshtml")]
[System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
internal sealed class Pages_Shared__AddressFields : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<global::CustomerPortal.Services.Persons.AddressForm>
{
    [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute] public global::Microsoft.AspNetCore.Mvc.Localization.IHtmlLocalizer<global::CustomerPortal.SharedResource> H {get; private set;}
    [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute] public global::Microsoft.Extensions.Localization.IStringLocalizer<SharedResource> L {get; private set;}
    [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute] public global::Microsoft.AspNetCore.Mvc.ViewFeatures.IModelExpressionProvider ModelExpressionProvider {get; private set;}
    [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute] public global::Microsoft.AspNetCore.Mvc.IUrlHelper Url {get; private set;}
    [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute] public global::Microsoft.AspNetCore.Mvc.IViewComponentHelper Component {get; private set;}
    [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute] public global::Microsoft.AspNetCore.Mvc.Rendering.IJsonHelper Json {get; private set;}
    [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute] public global::Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<global::CustomerPortal.Services.Persons.AddressForm> Html {get; private set;}
    [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute] public CustomerPortal.Services.Documents.DocumentNumbering DocNumbers {get; private set;}

    /// <summary>Writes an attribute with an encoded value; no attribute at all when the value is null.</summary>
    private void WriteOptionalAttribute(string prefix, object value)
    {
        // A null value writes nothing at all, not even the prefix. The prefix already holds the
        // opening quote, so only the closing quote is written after the encoded value; (" for=\"",
        // "home-City") gives for="home-City".
        if (value is null) return;
        WriteLiteral(prefix);
        Write(value);
        WriteLiteral("\"");
    }

    #pragma warning disable 1998
    public override async global::System.Threading.Tasks.Task ExecuteAsync()
    {
        var (number, addition) = CompanyLocation.SplitNumber(Model.Value("HouseNumber"));
        // An empty or blank country falls back to "NL". The value is trimmed and upper-cased so
        // that a stored " nl " still matches the "NL" option code when the select is built.
        var country = string.IsNullOrWhiteSpace(Model.Value("Country")) ? "NL" : Model.Value("Country").Trim().ToUpperInvariant();
        string sm = Model.Small ? "-sm" : "";
        var labels = new Dictionary<string, string>
        {
            ["Postcode"] = L["Postcode"].Value,
            ["HouseNumber"] = L["House number"].Value,
            ["HouseNumberAddition"] = L["Addition"].Value,
            ["Street"] = L["Street"].Value,
            ["City"] = L["City"].Value,
            ["Country"] = L["Country"].Value
        };
        var placeholders = new Dictionary<string, string> { ["Postcode"] = "1234 AB", ["HouseNumber"] = "12", ["HouseNumberAddition"] = "A" };
        var data = new Dictionary<string, string>
        {
            ["Postcode"] = "postcode",
            ["HouseNumber"] = "number",
            ["HouseNumberAddition"] = "addition",
            ["Street"] = "street",
            ["City"] = "city",
            ["Country"] = "country"
        };
        var blocks = new[] { new[] { "Postcode", "HouseNumber", "HouseNumberAddition" }, new[] { "Street", "City" },
                             Model.ShowCountry ? new[] { "Country" } : System.Array.Empty<string>() };

        // Element ids combine the model's prefix with the field name, e.g. prefix "home" gives
        // "home-Postcode", which keeps ids distinct when the partial is used more than once on a
        // page.
        string Id(string field) => Model.IdPrefix + "-" + field;

        WriteLiteral("<div class=\"row g-2 address-form\" data-address-form=\"/api/address\" data-text-overwrite=\"");
        Write(L["Replace the address already filled in with the one from the BAG?"]);
        WriteLiteral("\">\n");
        foreach (var block in blocks.Where(l => l.Length > 0))
        {
            foreach (var field in block)
            {
                // The addition field has no note of its own: it asks for the note under an empty
                // key instead of its field name.
                var note = Model.Note(field == "HouseNumberAddition" ? "" : field);
                var name = Model.NameOf(field);

                WriteLiteral("            <div");
                WriteOptionalAttribute(" class=\"", PersonFormLayout.Width(field));
                WriteLiteral(">\n                <label class=\"form-label small mb-0\"");
                WriteOptionalAttribute(" for=\"", Id(field));
                WriteLiteral(">");
                Write(labels[field]);
                WriteLiteral("\n");
                // The badge span is written only when a note exists and has a badge; without a
                // badge class it is a plain "badge".
                if (note?.Badge is not null)
                {
                    WriteLiteral(" <span");
                    WriteOptionalAttribute(" class=\"", note.BadgeClass is null ? "badge" : "badge " + note.BadgeClass);
                    WriteLiteral(">");
                    Write(note.Badge);
                    WriteLiteral("</span> ");
                }
                WriteLiteral("                </label>\n");
                if (field == "Country")
                {
                    WriteLiteral("                    <select");
                    WriteOptionalAttribute(" id=\"", Id(field));
                    WriteOptionalAttribute(" name=\"", name);
                    WriteOptionalAttribute(" class=\"", "form-select" + (Model.Small ? " form-select-sm" : ""));
                    WriteLiteral(" data-address=\"country\">\n");
                    // Countries are listed sorted by their localized names, and the one matching
                    // the normalized country code is marked selected.
                    foreach (var (code, countryName) in DisplayOrder.Alphabetical(Countries.All, c => L[c.Item2].Value))
                    {
                        WriteLiteral("                            <option");
                        WriteOptionalAttribute(" value=\"", code);
                        if (country == code) WriteLiteral(" selected=\"selected\"");
                        WriteLiteral(">");
                        Write(L[countryName].Value);
                        WriteLiteral("</option>\n");
                    }
                    // A stored code that is not in the known list is still offered, and selected,
                    // as a raw option. Otherwise the browser would select the first listed
                    // country, and saving the form would replace the stored value.
                    if (!Countries.IsKnown(country))
                    {
                        WriteLiteral("                            <option");
                        WriteOptionalAttribute(" value=\"", country);
                        WriteLiteral(" selected>");
                        Write(country);
                        WriteLiteral("</option>\n");
                    }
                    WriteLiteral("                    </select>\n");
                }
                else
                {
                    WriteLiteral("                    <input");
                    WriteOptionalAttribute(" id=\"", Id(field));
                    WriteOptionalAttribute(" name=\"", name);
                    WriteOptionalAttribute(" class=\"", "form-control form-control" + sm);
                    WriteOptionalAttribute(" value=\"", field == "HouseNumber" ? number : field == "HouseNumberAddition" ? addition : Model.Value(field));
                    WriteLiteral(" data-address=\"");
                    Write(data[field]);
                    WriteLiteral("\"");
                    // Length limits: 12 for the postcode, 10 for the number and the addition, 100
                    // for street and city. The boxed int is never null, so this attribute is
                    // always written.
                    WriteOptionalAttribute("\n                           maxlength=\"", field == "Postcode" ? 12 : field is "HouseNumber" or "HouseNumberAddition" ? 10 : 100);
                    // Only postcode, house number and addition have placeholders; for other fields
                    // the lookup yields null and no placeholder attribute is written.
                    WriteOptionalAttribute("\n                           placeholder=\"", placeholders.GetValueOrDefault(field));
                    WriteOptionalAttribute(" autocomplete=\"", field == "Postcode" ? "postal-code" : field == "Street" ? "address-line1" : field == "City" ? "address-level2" : "off");
                    // Only the house number gets a numeric keyboard hint; for every other field
                    // the null value leaves the attribute out.
                    WriteOptionalAttribute("\n                           inputmode=\"", field == "HouseNumber" ? "numeric" : null);
                    WriteLiteral(" />\n");
                }
                if (note?.Hint is not null)
                {
                    WriteLiteral(" <div class=\"form-text\">");
                    Write(note.Hint);
                    WriteLiteral("</div> ");
                }
                // Errors are looked up under the same name the input posts with; when no entry
                // exists the loop runs over an empty collection and writes nothing.
                foreach (var error in ViewData.ModelState.TryGetValue(name, out var entry) ? entry.Errors : new ModelErrorCollection())
                {
                    WriteLiteral("                    <span class=\"text-danger small d-block\">");
                    Write(error.ErrorMessage);
                    WriteLiteral("</span>\n");
                }
                WriteLiteral("            </div>\n");
            }
            // The full-width empty div forces the next block onto a new row of the flex grid, so
            // fields from different blocks never share a line.
            WriteLiteral("        <div class=\"w-100 m-0\"></div>\n");
        }
        // The status line starts with the instruction text and carries the found, not-found and
        // abroad texts as data attributes.
        WriteLiteral("    <div class=\"col-12 mt-0\">\n        <div class=\"form-text\" data-address-status data-text-found=\"");
        Write(L["Address found."]);
        WriteLiteral("\"\n             data-text-not-found=\"");
        Write(L["No address found for this postcode and house number. Check them, or fill in the street and city yourself."]);
        WriteLiteral("\"\n             data-text-foreign=\"");
        Write(L["Abroad: fill in the address yourself."]);
        WriteLiteral("\">");
        Write(L["Fill in the postcode and house number: the street and city follow by themselves."]);
        WriteLiteral("</div>\n    </div>\n</div>\n");
    }
    #pragma warning restore 1998
}
