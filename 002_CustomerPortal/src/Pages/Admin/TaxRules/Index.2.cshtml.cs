/*
 * Writes the HTML for small forms on an admin page of yearly tax rules. One form adds a new year
 * copied from the latest year, one adds the viewed year copied from the nearest year, and two
 * confirm or reset a single rule. Each nested class holds the values one fragment needs and
 * reaches the page through outer references, so RuleScope goes through GroupScope and then iag to
 * bvtb. The write methods are async but never await, so each runs synchronously to its end.
 * Literal markup is written raw, while localized text and attribute values go through the page's
 * encoding writers.
 */
using CustomerPortal.Services.Tax;

namespace CustomerPortal.Pages.Admin.TaxRules {
    internal sealed partial class Pages_Admin_TaxRules_Index : global::Microsoft.AspNetCore.Mvc.RazorPages.Page {
        #pragma warning disable 1998

        private sealed partial class iaj {
            /// <summary>
            /// Posts newYear and from. For example, with latest at 2024, the year box starts at
            /// 2025 and the hidden from field carries 2024. The box is bounded to 2000 through
            /// 2100.
            /// </summary>
            internal async System.Threading.Tasks.Task WriteAddYearForm()
            {
                var page = bvtz.bvtb;
                page.WriteLiteral("\n        <div class=\"col-auto\">\n            <label for=\"newYear\" class=\"form-label small mb-0\">");
                page.Write(page.L["Add a year"]);
                page.WriteLiteral("</label>\n            <input id=\"newYear\" name=\"newYear\" type=\"number\" class=\"form-control form-control-sm\"");
                page.BeginWriteAttribute("min", " min=\"", 10611, "\"", 10631, 1);
                page.WriteAttributeValue("", 10617, 2000, 10617, 14, false);
                page.EndWriteAttribute();
                page.BeginWriteAttribute("max", " max=\"", 10632, "\"", 10652, 1);
                page.WriteAttributeValue("", 10638, 2100, 10638, 14, false);
                page.EndWriteAttribute();
                page.BeginWriteAttribute("value", " value=\"", 10653, "\"", 10690, 1);
                // The default is one past latest and is formatted through bvtz.inv, the same way
                // as the hidden from value, so both post in one number format.
                page.WriteAttributeValue("", 10661, (latest + 1).ToString(bvtz.inv), 10661, 29, false);
                page.EndWriteAttribute();
                page.WriteLiteral(" />\n        </div>\n        <div class=\"col-auto\">\n            <input type=\"hidden\" name=\"from\"");
                page.BeginWriteAttribute("value", " value=\"", 10785, "\"", 10814, 1);
                page.WriteAttributeValue("", 10793, latest.ToString(bvtz.inv), 10793, 21, false);
                page.EndWriteAttribute();
                page.WriteLiteral(" />\n            <button type=\"submit\" class=\"btn btn-sm btn-outline-primary\">");
                // The {0} placeholder gets the same formatted latest as the hidden from field, so
                // the button label always names the year that is actually posted as the source.
                page.Write(page.L["Add as a copy of {0}", latest.ToString(bvtz.inv)]);
                page.WriteLiteral("</button>\n        </div>\n        <div class=\"col-12 form-text\">");
                // This note is only text: copying and marking values provisional happen wherever
                // the posted form is handled, not here.
                page.Write(page.L["All values are copied and marked provisional until you check and confirm them."]);
                page.WriteLiteral("</div>\n    ");
            }
        }

        private sealed class CopyYearScope {
            public int nearest;
            public iag outer;

            /// <summary>
            /// Both years are hidden fields, so the user cannot change them. For example, viewing
            /// 2026 with nearest at 2024 posts newYear 2026 and from 2024, and the button reads
            /// "Add 2026 as a copy of 2024".
            /// </summary>
            internal async System.Threading.Tasks.Task WriteCopyFromNearestForm()
            {
                var page = outer.bvtb;
                page.WriteLiteral("\n                <input type=\"hidden\" name=\"newYear\"");
                page.BeginWriteAttribute("value", " value=\"", 16183, "\"", 16193, 1);
                // outer.y is passed as an object and formatted by the writer, while nearest below
                // is formatted through outer.inv.
                page.WriteAttributeValue("", 16191, outer.y, 16191, 2, false);
                page.EndWriteAttribute();
                page.WriteLiteral(" />\n                <input type=\"hidden\" name=\"from\"");
                page.BeginWriteAttribute("value", " value=\"", 16246, "\"", 16276, 1);
                page.WriteAttributeValue("", 16254, nearest.ToString(outer.inv), 16254, 22, false);
                page.EndWriteAttribute();
                page.WriteLiteral(" />\n                <button type=\"submit\" class=\"btn btn-sm btn-outline-primary\">");
                page.Write(page.L["Add {0} as a copy of {1}", outer.y, nearest.ToString(outer.inv)]);
                page.WriteLiteral("</button>\n            ");
            }
        }

        private sealed class GroupScope {
            public (string Key, string Label, string Note, string Group) g;
            public iag outer;

            /// <summary>
            /// This is a filter for picking the rules of group g. String == is ordinal and
            /// case-sensitive, and a rule with a null Group matches only a group whose Key is also
            /// null.
            /// </summary>
            internal bool IsInGroup(CustomerPortal.Services.Tax.TaxRuleState v) => v.Rule.Group == g.Key;
        }

        /// <summary>
        /// Ties one rule state v to its group. The page is reached through group.outer.bvtb, so
        /// group and its outer must be set before either write method runs.
        /// </summary>
        private sealed class RuleScope {
            public CustomerPortal.Services.Tax.TaxRuleState v;
            public GroupScope group;

            /// <summary>
            /// Posts the year and rule key as a pair that names one rule in one year. Neither value
            /// is written as a literal, so any special characters in the key are encoded in the
            /// attribute.
            /// </summary>
            internal async System.Threading.Tasks.Task WriteConfirmForm()
            {
                var page = group.outer.bvtb;
                page.WriteLiteral("\n                                                                <input type=\"hidden\" name=\"year\"");
                page.BeginWriteAttribute("value", " value=\"", 33024, "\"", 33034, 1);
                page.WriteAttributeValue("", 33032, group.outer.y, 33032, 2, false);
                page.EndWriteAttribute();
                page.WriteLiteral(" />\n                                                                <input type=\"hidden\" name=\"key\"");
                page.BeginWriteAttribute("value", " value=\"", 33134, "\"", 33153, 1);
                page.WriteAttributeValue("", 33142, v.Rule.Key, 33142, 11, false);
                page.EndWriteAttribute();
                page.WriteLiteral(" />\n                                                                <button type=\"submit\" class=\"btn btn-sm btn-outline-success\">");
                page.Write(page.L["Confirm this value"]);
                page.WriteLiteral("</button>\n                                                            ");
            }

            /// <summary>
            /// Posts the same year and key pair as WriteConfirmForm. The two forms differ only in
            /// button text and style.
            /// </summary>
            internal async System.Threading.Tasks.Task WriteResetForm()
            {
                var page = group.outer.bvtb;
                page.WriteLiteral("\n                                                                <input type=\"hidden\" name=\"year\"");
                page.BeginWriteAttribute("value", " value=\"", 33815, "\"", 33825, 1);
                page.WriteAttributeValue("", 33823, group.outer.y, 33823, 2, false);
                page.EndWriteAttribute();
                page.WriteLiteral(" />\n                                                                <input type=\"hidden\" name=\"key\"");
                page.BeginWriteAttribute("value", " value=\"", 33925, "\"", 33944, 1);
                page.WriteAttributeValue("", 33933, v.Rule.Key, 33933, 11, false);
                page.EndWriteAttribute();
                page.WriteLiteral(" />\n                                                                <button type=\"submit\" class=\"btn btn-sm btn-outline-secondary\">");
                page.Write(page.L["Back to the built-in value"]);
                page.WriteLiteral("</button>\n                                                            ");
            }
        }

        private sealed partial class ian {
            public bool open;
            /// <summary>
            /// The rule's scope, through which its group, iag and the page are reached.
            /// </summary>
            public RuleScope rule;
        }

        #pragma warning restore 1998
    }
}
