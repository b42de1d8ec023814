using CustomerPortal.Data;

namespace CustomerPortal.Services.Wwft;

/// <summary>
/// What the MRZ settled about an ID document, and only that.
/// </summary>
///
/// <remarks>
/// <para>
/// Kept on the upload (PRIVACY.md §9) and shown beside the id picture (doc/plan.md).
/// The first banding test earlier saved none of it, on the grounds that the same numbers
/// sit in the picture at readable size; what it adds over the picture is that the check
/// digits prove the system read them true, which is the ground a West-European passport
/// actually satisfies before the boundary does. A document whose own MRZ does not settle
/// it is left out (<see cref="Mrz"/>), and none of this is shown until the office has
/// released the picture, because a passport or residence-permit number is not a thing
/// the member should see before then.
/// </para>
///
/// <para>
/// The number is shown in its masked form, within reach of being shown in either: on the
/// member's own page the one between which they can switch is the same one the office
/// compares, and the banner says so, so nothing here is what the member could not
/// otherwise read off the picture (<c>portal-wwft.json</c>, section 11.6).
/// </para>
/// </remarks>
public sealed record MrzFields(
    string Kind,
    string IssuingCountry,
    string Nationality,
    string NumberMasked,
    string Surname,
    string GivenNames,
    DateOnly? BirthDate,
    string Sex,
    DateOnly? ExpiryDate)
{
    /// <summary>The settled fields recorded on an upload.</summary>
    public static MrzFields Of(WwftIdDocument d) => new(
        d.DocumentKind, d.IssuingCountry, d.Nationality, d.NumberMasked,
        d.Surname, d.GivenNames, d.BirthDate, d.Sex, d.ExpiryDate);
}
