/*
 * Holds one Kvk data service function entry, linking a role and authority code to a person, an
 * optional representative, volmacht, capital amounts and a validity span. Ended checks that span
 * against a day the caller supplies, and AuthorityText merges the authority fields into one
 * display string.
 */
namespace CustomerPortal.Services.Kvk.Dataservice;

// Equality is by value.
public sealed record KvkDsFunction
{
    public KvkDsFunction()
    {
        this.Kind = "";
        this.Relation = "heeft";
    }

    public required string Kind {get; set; }

    public required string Relation { get; set; }

    public required KvkCode Function { get; set; }

    public string? Title { get; set; }

    public bool? StatutoryTitle { get; set; }

    public required KvkCode Authority { get; set; }

    public bool? AuthorisedWithOthers { get; set; }

    public string? AuthorityLimit { get; set; }

    public KvkDsVolmacht? Volmacht { get; set; }

    public KvkDsCapital? IssuedCapital { get; set; }

    public KvkDsCapital? PaidUpCapital { get; set; }

    public bool Suspended { get; set; }

    public KvkDate? Since { get; set; }

    public KvkDate? Until { get; set; }

    public KvkDsPerson? Person { get; set; }

    public KvkDsPerson? RepresentedBy { get; set; }

    /// <summary>
    /// A missing Until or Until date gives false, and an end date equal to today still counts as
    /// not ended.
    /// </summary>
    public bool Ended(DateOnly today) => this.Until?.Date is { } d && d < today;

    /// <summary>
    /// Best single-string authority description for display.
    /// </summary>
    public string? AuthorityText
    {
        get
        {
            // Parts are joined in a fixed order: authority text, volmacht type, authority limit,
            // then volmacht limit. Null or empty values are skipped.
            List<string> parts = [];
            string? baseAuthority = this.Authority?.Text;
            if (baseAuthority is { Length: > 0 })
            {
                parts.Add(baseAuthority);
            }

            string? volmachtType = this.Volmacht?.Type;
            if (volmachtType is { Length: > 0 })
            {
                parts.Add(volmachtType);
            }

            string? autorisatieLimit = this.AuthorityLimit;
            if (autorisatieLimit is { Length: > 0 })
            {
                parts.Add(autorisatieLimit);
            }

            string? volmachtLimit = this.Volmacht?.Limit;
            if (volmachtLimit is { Length: > 0 })
            {
                parts.Add(volmachtLimit);
            }

            // For example, Authority text "A" and AuthorityLimit "B" give "A; B". Null means no
            // part had text.
            return parts.Count == 0 ? null : string.Join("; ", parts);
        }
    }
}
