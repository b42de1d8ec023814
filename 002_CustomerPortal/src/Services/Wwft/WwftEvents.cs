/*
 * Holds the activity log names for Wwft compliance events, all under the "wwft." prefix. Each one
 * is a compile-time constant, so callers embed the string value itself, and changing a value
 * changes what is logged. The constants cover reviews, questionnaires, sanctions lists, identity
 * verification, settings, dossiers and confirmations. Questionnaire events appear in two places.
 */
namespace CustomerPortal.Services.Wwft;

public static class WwftEvents
{
    public const string FileChanged = "wwft.file_changed";
    public const string RiskOverridden = "wwft.risk_overridden";
    public const string PersonCheckChanged = "wwft.person_check_changed";
    public const string ReviewCompleted = "wwft.review_completed";
    /// <summary>
    /// Due, overdue, needed, withdrawn, started and recalculated-date events follow ReviewCompleted
    /// through the review cycle.
    /// </summary>
    public const string ReviewDue = "wwft.review_due";
    public const string ReviewOverdue = "wwft.review_overdue";
    public const string ReviewNeeded = "wwft.review_needed";
    public const string ReviewNeededWithdrawn = "wwft.review_needed_withdrawn";
    public const string ReviewStarted = "wwft.review_started";
    public const string ReviewDateRecalculated = "wwft.review_date_recalculated";
    /// <summary>
    /// The questionnaire reminder sits here with the review events; the other questionnaire events
    /// come further down.
    /// </summary>
    public const string QuestionnaireReminded = "wwft.questionnaire_reminded";
    /// <summary>
    /// Retention setting and purge events for stored reviews.
    /// </summary>
    public const string ReviewsRetentionSet = "wwft.reviews_retention_set";
    public const string ReviewsPurged = "wwft.reviews_purged";
    /// <summary>
    /// Sanctions events cover list updates and uploads, a found address, and a possible match from
    /// being raised to being reviewed or withdrawn.
    /// </summary>
    public const string SanctionsListUpdated = "wwft.sanctions_list_updated";
    public const string SanctionsListUploaded = "wwft.sanctions_list_uploaded";
    public const string SanctionsListAddressFound = "wwft.sanctions_list_address_found";
    public const string SanctionsPossibleMatch = "wwft.sanctions_possible_match";
    public const string SanctionsHitReviewed = "wwft.sanctions_hit_reviewed";
    public const string SanctionsMatchWithdrawn = "wwft.sanctions_match_withdrawn";
    public const string QuestionnaireCreated = "wwft.questionnaire_created";
    public const string QuestionnaireSubmitted = "wwft.questionnaire_submitted";
    public const string QuestionnaireAccepted = "wwft.questionnaire_accepted";
    public const string QuestionnaireCancelled = "wwft.questionnaire_cancelled";
    /// <summary>
    /// Identity verification outcomes, and the start of an Idin transaction.
    /// </summary>
    public const string IdentityVerified = "wwft.identity_verified";
    public const string IdentityVerificationFailed = "wwft.identity_verification_failed";
    public const string IdinTransactionStarted = "wwft.idin_transaction_started";
    public const string SettingsChanged = "wwft.settings_changed";
    public const string DossierUploaded = "wwft.dossier_uploaded";
    public const string DossierUploadFailed = "wwft.dossier_upload_failed";
    public const string DossierDownloaded = "wwft.dossier_downloaded";
    /// <summary>
    /// Confirmation and automatic ID events; PurposeProposed pairs with PurposeConfirmed, and
    /// IdAutoVerified with IdAutoWithdrawn.
    /// </summary>
    public const string RepresentativeConfirmed = "wwft.representative_confirmed";
    public const string PurposeProposed = "wwft.purpose_proposed";
    public const string PurposeConfirmed = "wwft.purpose_confirmed";
    public const string IdAutoVerified = "wwft.id_auto_verified";
    public const string IdAutoWithdrawn = "wwft.id_auto_withdrawn";
}
