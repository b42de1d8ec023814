/*
 * Result records of ParseImport: the year, the values accepted per rule and the errors. Valid
 * holds when there are no errors.
 */
using System.Text.Json.Nodes;

namespace CustomerPortal.Services.Tax;

public static partial class TaxRules
{
    public sealed record ImportFile(int Year, IReadOnlyList<ImportedValue> Values,
        IReadOnlyList<TaxRuleError> Errors)
    {
        public bool Valid => Errors.Count == 0;
    }

    public sealed record ImportedValue(TaxRule Rule, string Json, RateCheck Check, string Source,
        bool Provisional);
}
