/*
 * Binds one typed field of TaxYearRates to a keyed rule through the get and set delegates, so
 * callers handle its value only as JSON text. Reads return parts of the Rated wrapper, With stores
 * a new Rated through set, and user text passes through parse, normalize and validate.
 */
using CustomerPortal.Services;

namespace CustomerPortal.Services.Tax;

public sealed class TaxRule<T>(string key, string group, TaxRuleKind kind,
    Func<TaxYearRates, Rated<T>> get, Func<TaxYearRates, Rated<T>, TaxYearRates> set,
    Func<T, T> normalize, Func<T, TaxRuleError?> validate,
    Func<T, string> edit, Func<string, (T? Value, TaxRuleError? Error)> parse)
    : TaxRule(key, group, kind)
{
    /// <summary>
    /// Serialize normalizes first, so the returned JSON is the normalized form.
    /// </summary>
    public override string ValueJson(TaxYearRates rates) => Serialize(get(rates).Value);
    public override RateCheck Check(TaxYearRates rates) => get(rates).Check;
    public override string Source(TaxYearRates rates) => get(rates).Source;
    public override bool Provisional(TaxYearRates rates) => get(rates).Provisional;
    /// <summary>
    /// Malformed JSON throws here; Validate reports it as an error instead.
    /// </summary>
    public override TaxYearRates With(TaxYearRates rates, string json, RateCheck check,
        string source, bool provisional)
        => set(rates, new(Deserialize(json), check, source, provisional));

    public override object? Read(string json) => Deserialize(json);

    public override TaxRuleError? Validate(string json)
    {
        T? value;
        // Only these four exception types become an error; JSON null deserializes to null and is
        // rejected below.
        try { value = Deserialize(json); }
        catch (Exception e) when (e is System.Text.Json.JsonException or NotSupportedException or InvalidOperationException or FormatException)
        { return new("The value is not valid."); }
        return value is not null ? validate(value) : new("The value is not valid.");
    }

    public override string EditText(string json) => edit(Deserialize(json));

    public override TaxRuleError? TryParse(string text, out string json)
    {
        json = "";
        var (value, error) = parse(text);
        if (error is not null || value is null) return error ?? new("The value is not valid.");
        // json is filled before validation, so it holds a value even when an error is returned.
        json = Serialize(value);
        return validate(normalize(value));
    }

    private string Serialize(T value) => System.Text.Json.JsonSerializer.Serialize(normalize(value), Json);
    private static T? Deserialize(string json) => System.Text.Json.JsonSerializer.Deserialize<T>(json, Json);
}
