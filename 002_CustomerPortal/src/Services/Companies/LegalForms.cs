namespace CustomerPortal.Services.Companies;

using System.ComponentModel.DataAnnotations;
using System.Reflection;
using CustomerPortal.Data;
using CustomerPortal.Services.Lists;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.Extensions.Localization;

/// <summary>The legal forms and what they are called. The name follows from the value of <see cref="LegalForm"/>.</summary>
public static class LegalForms
{
    /// <summary>
    /// Built once when the class loads. A value without a Display attribute is named after its enum
    /// identifier.
    /// </summary>
    private static readonly Dictionary<LegalForm, string> Names = Enum.GetValues<LegalForm>().ToDictionary(f => f, f => typeof(LegalForm).GetField(f.ToString())?.GetCustomAttribute<DisplayAttribute>()?.Name ?? f.ToString());

    /// <summary>Every legal form except the unknown one, in the declaration order of <see cref="LegalForm"/>.</summary>
    public static IReadOnlyList<LegalForm> All { get; } = [.. Enum.GetValues<LegalForm>().Where(f => f != LegalForm.Unknown)];

    /// <summary>What a legal form is called; a form without a name shows its value.</summary>
    public static string Name(LegalForm form) => Names.GetValueOrDefault(form, form.ToString());

    /// <summary>
    /// The forms in the language of the page. "Other" is the catch-all of what is left and always goes to the bottom, whatever the collator says.
    /// </summary>
    public static List<LegalForm> Ordered(IStringLocalizer L, IEnumerable<LegalForm>? forms = null) =>
        DisplayOrder.Alphabetical((forms ?? All).Distinct(), f => L[Name(f)].Value, f => f == LegalForm.Other ? "other" : null).ToList();

    /// <summary>The select-list of legal forms, with the empty one in front when it is allowed to be empty.</summary>
    public static List<SelectListItem> SelectList(IStringLocalizer L, bool notSet = true, IEnumerable<LegalForm>? forms = null)
    {
        // Values are written as invariant integers, so a posted "3" binds back to enum value 3
        // whatever the page culture is.
        var list = Ordered(L, forms).Select(f => new SelectListItem(L[Name(f)].Value, ((int)f).ToString(System.Globalization.CultureInfo.InvariantCulture))).ToList();
        // The empty choice posts 0, which has to stay the value of Unknown for the form to read as
        // unset.
        if (notSet)
            list.Insert(0, new SelectListItem(L[Name(LegalForm.Unknown)].Value, 0.ToString(System.Globalization.CultureInfo.InvariantCulture)));
        return list;
    }

    /// <summary>
    /// The form the structure rules see. A stichting administratiekantoor is, to the rules and to the edges, a foundation; the Societas Europaea and the European cooperative are served by the tables of the form they are the European version of; a rederij and an EESV by those of the general partnership.
    /// </summary>
    public static LegalForm RuleForm(LegalForm form) => form switch
    {
        LegalForm.StichtingAdministratiekantoor => LegalForm.Foundation,
        LegalForm.EuropeanCompany => LegalForm.PublicLimitedCompany,
        LegalForm.EuropeanCooperative => LegalForm.Cooperative,
        LegalForm.Rederij or LegalForm.EESV => LegalForm.GeneralPartnership,
        _ => form,
    };

    /// <summary>Whether the form is a public-law entity or a church.</summary>
    public static bool IsPublicBody(LegalForm form) =>
        form is LegalForm.Kerkgenootschap or LegalForm.PublicLawEntity;

    /// <summary>Whether the form is a partnership whose control is the people in it.</summary>
    public static bool IsMemberPartnership(LegalForm form) =>
        form is LegalForm.GeneralPartnership or LegalForm.LimitedPartnership;
}
