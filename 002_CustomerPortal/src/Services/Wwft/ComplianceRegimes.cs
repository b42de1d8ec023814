using CustomerPortal.Data;

namespace CustomerPortal.Services.Wwft;

/// <summary>
/// The two regimes behind a review: the Wwft as it ran until the Act implementing the
/// AMLR takes over, and the AMLR, applicable in the Netherlands from 10 July 2027
/// (Instructions 93, 94 and 121). Offices act on the regime they document, and the
/// portal follows them with a per-review choice; without one, the date decides.
/// The ownership threshold is more than 25 % under the Wwft and 25 % or more under
/// the AMLR.
/// </summary>
public static class ComplianceRegimes
{
    /// <summary>10 July 2027, the date offices apply the AMLR from (Instructions 121).</summary>
    public static readonly DateOnly AmlrApplicationDate = new(2027, 7, 10);

    /// <summary>
    /// The stored mode values; NormalizeMode turns anything other than the last two into this one,
    /// and For then decides by the review date.
    /// </summary>
    public const string Automatic = "auto";
    /// <summary>
    /// Pins the review to the Wwft whatever its date, also after AmlrApplicationDate.
    /// </summary>
    public const string WwftOnly = "wwft";
    /// <summary>
    /// Pins the review to the AMLR, also for a date before AmlrApplicationDate.
    /// </summary>
    public const string AmlrOnly = "amlr";

    /// <summary>The days within which a discrepancy with the register is reported (AMLR art. 24 lid 2).</summary>
    public const int DiscrepancyReportDays = 14;

    /// <summary>
    /// The regime a review falls under: <paramref name="mode"/> decides it when it
    /// pins one regime, otherwise the regime that applies on <paramref name="date"/>.
    /// </summary>
    public static ComplianceRegime For(DateOnly date, string mode = Automatic) => mode switch
    {
        WwftOnly => ComplianceRegime.Wwft,
        AmlrOnly => ComplianceRegime.Amlr,
        _ => date >= AmlrApplicationDate ? ComplianceRegime.Amlr : ComplianceRegime.Wwft
    };

    /// <summary>Anything unrecognised decides by date.</summary>
    public static string NormalizeMode(string? mode) =>
        mode is WwftOnly or AmlrOnly ? mode : Automatic;

    /// <summary>
    /// Only a case-insensitive match on "Amlr" gives the AMLR; anything else, including an empty or
    /// unknown value, reads as the Wwft, so a regime written under another name is lost as Wwft.
    /// </summary>
    public static ComplianceRegime Parse(string value) =>
        string.Equals(value, nameof(ComplianceRegime.Amlr), StringComparison.OrdinalIgnoreCase)
            ? ComplianceRegime.Amlr
            : ComplianceRegime.Wwft;

    /// <summary>Short label for overviews, lists and selection screens.</summary>
    public static string ShortName(ComplianceRegime regime) =>
        regime == ComplianceRegime.Amlr ? "AMLR + Iwt" : "Wwft";

    /// <summary>The legal basis printed on the PDF and shown in the review (Instructions 93 and 121).</summary>
    public static string LegalBasis(ComplianceRegime regime) => regime == ComplianceRegime.Amlr
        ? "Regulation (EU) 2024/1624 (AMLR), applicable from 10 July 2027, with the Dutch Implementatiewet ter voorkoming van witwassen en terrorismefinanciering (Iwt)"
        : "Wet ter voorkoming van witwassen en financieren van terrorisme (Wwft) and Uitvoeringsbesluit Wwft 2018";

    /// <summary>
    /// The ownership threshold is "more than 25 %" in the Uitvoeringsbesluit (art. 12
    /// lid 1) and "25 % or more" in the AMLR (Instructions 123).
    /// </summary>
    public static bool MeetsThreshold(decimal? percent, ComplianceRegime regime) => percent is { } p &&
        (regime == ComplianceRegime.Amlr ? p >= 25 : p > 25);

    /// <summary>
    /// What serves as the pseudo-UBO when no UBO is recorded (Wwft art. 3 lid 2 sub
    /// d). The AMLR names senior managing officials instead (art. 22).
    /// </summary>
    public static string FallbackLabel(ComplianceRegime regime) => regime == ComplianceRegime.Amlr
        ? "Senior managing official"
        : "Pseudo-UBO";

    /// <summary>
    /// The AMLR review cycle, in months, by risk (Instructions 21): 12 at high risk,
    /// 60 otherwise. Null means the Wwft cycle decides.
    /// </summary>
    public static int? MaxReviewMonths(ComplianceRegime regime, WwftRiskLevel risk) => regime switch
    {
        ComplianceRegime.Amlr => risk == WwftRiskLevel.High ? 12 : 60,
        _ => null
    };

    /// <summary>The cycle to use: organisation setting, capped at the regime maximum.</summary>
    public static int ReviewMonths(ComplianceRegime regime, WwftRiskLevel risk, int settingMonths) =>
        MaxReviewMonths(regime, risk) is { } max ? Math.Min(settingMonths, max) : settingMonths;

    /// <summary>
    /// The next review date: the AMLR maximum when either side of the cycle falls
    /// under it, otherwise the setting as before.
    /// </summary>
    public static DateOnly NextReviewDate(
        DateOnly completedOn, WwftRiskLevel risk, int settingMonths, string mode)
    {
        // The date the organisation setting alone would give; it decides the regime on the far
        // side of the cycle, so a cycle started under the Wwft that ends on or after 10 July 2027
        // is still capped. Example: completed 1 March 2027, high risk, setting 24 months:
        // onSetting 1 March 2029 is AMLR, so the next review is 1 March 2028 (12 months).
        var onSetting = completedOn.AddMonths(settingMonths);
        // Either end under the AMLR applies the cap; with the setting below the cap, ReviewMonths
        // returns the setting and the date equals onSetting. With mode "wwft" both calls give the
        // Wwft, so the setting always applies.
        return For(onSetting, mode) == ComplianceRegime.Amlr ||
               For(completedOn, mode) == ComplianceRegime.Amlr
            ? completedOn.AddMonths(ReviewMonths(ComplianceRegime.Amlr, risk, settingMonths))
            : onSetting;
    }

    /// <summary>The checklist sentence for a compliance step key, in the regime that applies.</summary>
    public static string CheckText(string key, ComplianceRegime regime) => key switch
    {
        "client" => regime == ComplianceRegime.Amlr
            ? "Client identified and identity verified (AMLR art. 20 and 22)"
            : "Client identified and identity verified (art. 3 lid 2 sub a)",
        "representative" => regime == ComplianceRegime.Amlr
            ? "Representative identified and authority checked (AMLR art. 20 and 22)"
            : "Representative identified and authority checked (art. 3 lid 2 sub a and lid 15)",
        "ubos" => regime == ComplianceRegime.Amlr
            ? "Beneficial owners identified and verified, ownership and control structure understood (AMLR art. 20 and 51-58)"
            : "UBOs identified and confirmed (art. 3 lid 2 sub b)",
        "uboregister" => regime == ComplianceRegime.Amlr
            ? "UBO register consulted, differences reported within 14 days (AMLR art. 22 and 24)"
            : "UBO register extract checked, differences reported (art. 10c)",
        "purpose" => regime == ComplianceRegime.Amlr
            ? "Purpose and intended nature of the relationship and the client's business recorded (AMLR art. 20 and 25)"
            : "Purpose and nature of the relationship recorded (art. 3 lid 2 sub c)",
        "pep" => regime == ComplianceRegime.Amlr
            ? "PEP check done for every person, including family members and close associates (AMLR art. 20 and 42-46)"
            : "PEP check done for every person (art. 8 lid 4)",
        "sanctions" => regime == ComplianceRegime.Amlr
            ? "Targeted financial sanctions checked for the client and its beneficial owners, no open possible matches (AMLR art. 20 and 26)"
            : "Sanctions screening done, no open possible matches",
        "countries" => regime == ComplianceRegime.Amlr
            ? "High-risk third country check (AMLR art. 29-31 and 34)"
            : "High-risk third country check (art. 9)",
        "funds" => regime == ComplianceRegime.Amlr
            ? "Source of funds and wealth (AMLR art. 34 and 42, high risk)"
            : "Source of funds and wealth (art. 8, high risk)",
        "approval" => regime == ComplianceRegime.Amlr
            ? "Approval by senior management for a PEP or high risk (AMLR art. 34 and 42)"
            : "Approval by senior management for a PEP (art. 8)",
        // Customer due diligence sections (AMLR art. 22 for individuals, art. 21 for entities).
        "cdd-data" => "Identification data complete for every person (AMLR art. 22(1)(a))",
        "entity-data" => "Data of the legal entity recorded (AMLR art. 22(1)(b))",
        _ => key
    };

    /// <summary>
    /// The note under the PDF's reporting step: who reports in the regime that
    /// applies (Wwft art. 16, AMLR art. 69).
    /// </summary>
    public static string ReportingNote(ComplianceRegime regime) => regime == ComplianceRegime.Amlr
        ? "The portal helps you record the due diligence; the office stays responsible for it. Report suspicious transactions to FIU-Nederland yourself, through your compliance officer (AMLR art. 69)."
        : "The portal helps you record the due diligence; the office stays responsible for it. Report unusual transactions to FIU-Nederland yourself (Wwft art. 16).";

    /// <summary>The retention note on the PDF, in the regime that applies (Instructions 21).</summary>
    public static string RetentionNote(ComplianceRegime regime) => regime == ComplianceRegime.Amlr
        ? "Each completed review is kept as it was, five years after the relationship ends (AMLR art. 77), also when the company is deleted, and then removed."
        : "Each completed review is kept as it was, at least five years after the relationship ends (Wwft art. 33), also when the company is deleted.";

    /// <summary>The register-check note on the PDF, per regime.</summary>
    public static string RegisterNote(ComplianceRegime regime) => regime == ComplianceRegime.Amlr
        ? "AMLR art. 24: report a difference with the UBO register to the KvK within 14 calendar days of finding it, with your evidence and who you think the beneficial owners are. A typing error or outdated data that the client corrects within 14 days need not be reported (not for high risk). The register has no API: check it on kvk.nl."
        : "Wwft art. 10c: a difference with the UBO register must be reported to the KvK.";

    /// <summary>
    /// The who-is-a-UBO explanation on the capture step, per regime (Instructions 123).
    /// </summary>
    public static string UboExplainer(ComplianceRegime regime) => regime == ComplianceRegime.Amlr
        ? "Found under the AMLR: everyone with 25 % or more of the shares, votes or ownership interest (exactly 25 % counts), multiplied along a chain of holdings and added up over chains (art. 52); everyone who controls a holding that owns 25 % or more, or who owns 25 % or more of a company that controls this one (art. 53-54); for a stichting its founders, board, supervisory board, beneficiaries and anyone who controls it (art. 57); and people marked as UBO. No beneficial owner found: the senior managing officials are recorded, with the reason (art. 22 and 63)."
        : "Found from the people of this company: owners, partners, shareholders with more than 25 % (also through a holding), and people marked as UBO. Exactly 25 % is not a UBO. No UBO found: the directors count as pseudo-UBO.";
}
