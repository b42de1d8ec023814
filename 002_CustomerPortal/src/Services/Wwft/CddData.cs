using CustomerPortal.Data;

namespace CustomerPortal.Services.Wwft;

/// <summary>
/// Per-regime data checklists — what Article 33 Wwft and AMLR Article 20 require to be recorded.
/// Pure functions over the data model: the customer-profile incomplete-action and the AMLR
/// verification checklist share these methods, so the two can never disagree about what is missing.
/// </summary>
public static class CddData
{
    /// <summary>
    /// Data the firm holds on a natural person. <paramref name="hasIdDocument"/> is whether at least
    /// one document is stored — the pseudonym and national-ID number stay encrypted and are never
    /// decrypted just to test for presence.
    /// </summary>
    public static List<string> PersonGaps(Person p, bool hasIdDocument)
    {
        // Order of the checks is the order the gaps are listed; an empty list means no data is
        // missing.
        var gaps = new List<string>();
        if (p.DateOfBirth is null) gaps.Add("Date of birth");
        if (string.IsNullOrWhiteSpace(p.PlaceOfBirth)) gaps.Add("Place of birth");
        if (string.IsNullOrWhiteSpace(p.Nationality)) gaps.Add("Nationality");
        // Street, city and country must all be present; any one blank yields a single "Residential
        // address" gap, not one per field.
        if (string.IsNullOrWhiteSpace(p.Street) || string.IsNullOrWhiteSpace(p.City) || string.IsNullOrWhiteSpace(p.Country))
            gaps.Add("Residential address");
        if (!hasIdDocument) gaps.Add("Identity document");
        return gaps;
    }

    /// <summary>Data the firm holds on a client entity and its directors.</summary>
    public static List<string> EntityGaps(Customer customer, CompanyProfile? profile, IEnumerable<WwftPersonRow> people)
    {
        var gaps = new List<string>();
        // A missing profile counts the same as an unknown legal form.
        if (profile is null || profile.LegalForm == LegalForm.Unknown) gaps.Add("Legal form");
        // The display name stands in for the legal name, so "Name" is a gap only when both are
        // blank.
        if (string.IsNullOrWhiteSpace(profile?.LegalName) && string.IsNullOrWhiteSpace(customer.DisplayName))
            gaps.Add("Name");
        // A missing profile makes both sides null here, so it also yields the registered-office
        // gap.
        if (string.IsNullOrWhiteSpace(profile?.Street) || string.IsNullOrWhiteSpace(profile?.City))
            gaps.Add("Registered office");
        if (string.IsNullOrWhiteSpace(profile?.KvkNumber)) gaps.Add("Registration number (KvK)");
        // Any one person holding any of these four roles satisfies the item; with no people at all
        // the gap is always added.
        if (!people.Any(p => p.Roles.Any(r => r is CompanyRole.Owner or CompanyRole.Partner
            or CompanyRole.Director or CompanyRole.AuthorisedSignatory)))
            gaps.Add("Legal representatives");
        // Two-state compliance element: only an explicit true/false satisfies the checklist —
        // null means the firm has not answered the question yet.
        if (profile?.Nominees is not bool ||
            (profile.Nominees.Value && string.IsNullOrWhiteSpace(profile.NomineeNote)))
            gaps.Add("Nominee shareholders or directors");
        return gaps;
    }
}
