namespace CustomerPortal.Services.Companies;

using CustomerPortal.Data;

/// <summary>
/// What the buttons mean. The form and the ZZP tick are two answers to one question ("a sole proprietor, with or without staff"): a sole proprietor with staff and a sole proprietor marked ZZP are the same form to the rest of the system.
/// </summary>
public static class LegalFormChoices
{
    /// <summary>"Anything else": one of the forms that are not buttons.</summary>
    public const string OtherKey = "Other";

    /// <summary>
    /// The keys must be unique and must differ from OtherKey, because Resolve takes the first
    /// match. Two buttons share SoleProprietorship and differ only in Zzp.
    /// </summary>
    public static readonly IReadOnlyList<LegalFormChoice> Buttons =
    [
        new("BV", "BV", "Private limited company", "Besloten vennootschap", LegalForm.PrivateLimitedCompany, false),
        new("NV", "NV", "Public limited company", "Naamloze vennootschap", LegalForm.PublicLimitedCompany, false),
        new("VvE", "VvE", "Owners' association", "Vereniging van Eigenaars", LegalForm.HomeownersAssociation, false),
        new("VOF", "VOF", "General partnership", "Vennootschap onder firma", LegalForm.GeneralPartnership, false),
        new("Eenmanszaak", "Eenmanszaak", "Sole proprietorship", "One owner, with or without staff", LegalForm.SoleProprietorship, false),
        new("ZZP", "ZZP", "Self-employed without staff", "An eenmanszaak, marked as ZZP", LegalForm.SoleProprietorship, true),
    ];

    /// <summary>What is meant by one button; the values if it is none of them.</summary>
    public static (LegalForm Form, bool Zzp) Resolve(string? key, LegalForm? other)
    {
        // Keys are compared case-sensitively, and a null key matches no button.
        var b = Buttons.FirstOrDefault(b => b.Key == key);
        if (b is not null)
            return (b.Form, b.Zzp);
        // A form outside OtherForms, such as PrivateIndividual, resolves to Unknown instead of
        // being saved through "Other".
        if (key == OtherKey && other is { } f && OtherForms.Contains(f))
            return (f, false);
        // An unmatched key, or "Other" with no allowed form, gives Unknown.
        return (LegalForm.Unknown, false);
    }

    /// <summary>Which answer is checked on the screen, for what the rest of the system holds.</summary>
    public static (string? Key, LegalForm? Other) KeyFor(LegalForm form, bool zzp)
    {
        // Unknown checks nothing, so the screen starts with no answer chosen.
        if (form == LegalForm.Unknown)
            return (null, null);
        // The ZZP tick only counts for a sole proprietorship. A BV stored with zzp true still
        // matches the BV button, and a sole proprietorship with zzp false matches Eenmanszaak.
        var match = Buttons.FirstOrDefault(b => b.Form == form && b.Zzp == (zzp && form == LegalForm.SoleProprietorship));
        // A form with no button, for example a foundation, is shown as "Other" with that form
        // chosen in the dropdown.
        return match is null ? (OtherKey, form) : (match.Key, null);
    }

    /// <summary>The forms the dropdown offers besides the buttons, in declaration order, "Other" last.</summary>
    public static IReadOnlyList<LegalForm> OtherForms { get; } =
        [.. LegalForms.All.Where(f => f != LegalForm.PrivateIndividual).OrderBy(f => f == LegalForm.Other).ThenBy(f => (int)f)];
}

/// <summary>One button: the form it saves, and whether this time the tick was for ZZP.</summary>
public sealed record LegalFormChoice(string Key, string Short, string Name, string Hint, LegalForm Form, bool Zzp);
