namespace CustomerPortal.Services;

/// <summary>
/// Safe place for stable audit event names (no PII) — used by the portal and by ops tooling.
/// </summary>
public static class AuditEvents
{
    /// <summary>
    /// These strings, not the constant names, are what end up in the log. Renaming a constant is
    /// harmless, but changing a string splits one event into two names across old and new rows.
    /// </summary>
    public const string SetupCompleted = "setup.completed";
    /// <summary>
    /// The part before the dot groups events for filtering. Prefixes are not always the constant's
    /// own area, so search by the string, not by the constant name.
    /// </summary>
    public const string SignInSucceeded = "signin.succeeded";
    public const string SignInFailed = "signin.failed";
    public const string SignInLockedOut = "signin.locked_out";
    public const string SignedOut = "signin.signed_out";
    /// <summary>
    /// Two-factor events share the "2fa." prefix. RememberedDevicesForgotten below uses it too,
    /// even though its name does not say so.
    /// </summary>
    public const string TwoFactorEnabled = "2fa.enabled";
    public const string TwoFactorFailed = "2fa.failed";
    public const string TwoFactorReset = "2fa.reset";
    public const string PasswordChanged = "password.changed";
    public const string RememberedDevicesForgotten = "2fa.devices_forgotten";
    /// <summary>
    /// "signin_settings." is a different prefix from "signin." and from "signing.settings_changed"
    /// further down. Keep the three apart when filtering.
    /// </summary>
    public const string SignInSettingsChanged = "signin_settings.changed";
    public const string NotificationSettingsChanged = "notification_settings.changed";

    /// <summary>
    /// Invitation outcomes: created, redeemed, revoked and rejected each get their own event, so
    /// the trail shows how an invitation ended.
    /// </summary>
    public const string InvitationCreated = "invitation.created";
    public const string InvitationRedeemed = "invitation.redeemed";
    public const string InvitationRevoked = "invitation.revoked";
    public const string InvitationRejected = "invitation.rejected";

    public const string CustomerCreated = "customer.created";
    public const string CustomerUpdated = "customer.updated";
    /// <summary>
    /// The client's shield changed — moved to an encrypted folder of their own,
    /// or back to the normal ones. Its own event so the audit log shows it
    /// without the folder names, which are personal data.
    /// </summary>
    public const string CustomerShieldChanged = "customer.shield_changed";
    /// <summary>
    /// Deleting a customer is logged under the customer prefix. Removing their files is the
    /// separate "customer.files_deleted" event further down.
    /// </summary>
    public const string CustomerDeleted = "customer.deleted";
    public const string CustomerProfileChanged = "customer.profile_changed";
    /// <summary>
    /// A bank change is requested, then confirmed or rejected. These are three events so that
    /// either outcome can be matched to its request.
    /// </summary>
    public const string CustomerBankChangeRequested = "customer.bank_change_requested";
    public const string CustomerBankConfirmed = "customer.bank_confirmed";
    public const string CustomerBankRejected = "customer.bank_rejected";
    public const string CustomerVatChecked = "customer.vat_checked";
    public const string CustomerLogoChanged = "customer.logo_changed";
    public const string CustomerLogoRemoved = "customer.logo_removed";
    public const string AccountManagerCreated = "account_manager.created";
    public const string AccountManagerUpdated = "account_manager.updated";
    public const string AccountManagerDeleted = "account_manager.deleted";
    public const string AccountManagerSeesAllChanged = "account_manager.sees_all_changed";
    public const string CompanyMailAddressConfirmed = "company.mail_address_confirmed";
    /// <summary>Someone who cannot set permissions signed off on the set of people who can.</summary>
    public const string BackupLibraryPermissionsConfirmed = "backup.library_permissions_confirmed";
    /// <summary>
    /// Deactivation and reactivation are a pair, and so are owner granted and removed. Log both
    /// halves so the current state can be read back from the trail.
    /// </summary>
    public const string UserDeactivated = "user.deactivated";
    public const string UserReactivated = "user.reactivated";
    public const string OwnerGranted = "user.owner_granted";
    public const string OwnerRemoved = "user.owner_removed";
    /// <summary>
    /// The folder linked and renamed events carry no folder names, in line with the shield event
    /// above.
    /// </summary>
    public const string SharePointFolderLinked = "sharepoint.folder_linked";
    public const string SharePointFolderRenamed = "sharepoint.folder_renamed";

    public const string UploadCompleted = "upload.completed";
    /// <summary>The advisor added file(s) straight from the Documents area — not via a request.</summary>
    public const string UploadAddedByStaff = "upload.added_by_staff";

    // Bulk intake — record EVENTS, not addresses or contents.
    public const string BulkIntakeStarted = "bulk_intake.started";
    /// <summary>
    /// The bulk intake lifecycle: started, then rejected or approved, then finished, cancelled or
    /// deleted.
    /// </summary>
    public const string BulkIntakeRejected = "bulk_intake.rejected";
    public const string BulkIntakeApproved = "bulk_intake.approved";
    public const string BulkIntakeFinished = "bulk_intake.finished";
    public const string BulkIntakeCancelled = "bulk_intake.cancelled";
    public const string BulkIntakeDeleted = "bulk_intake.deleted";
    /// <summary>
    /// Settings and rule changes sit under their own "bulk_intake_settings." and
    /// "bulk_intake_rule." prefixes, not "bulk_intake.".
    /// </summary>
    public const string BulkIntakeSettingsChanged = "bulk_intake_settings.changed";
    public const string BulkIntakeRuleSaved = "bulk_intake_rule.saved";
    public const string BulkIntakeRuleDeleted = "bulk_intake_rule.deleted";
    /// <summary>One batch file added straight from the Documents area.</summary>
    public const string BulkIntakeFileAdded = "bulk_intake.file_added";
    /// <summary>A zip came in and its contents were taken out.</summary>
    public const string UploadZipUnpacked = "upload.zip_unpacked";
    /// <summary>
    /// Upload outcomes share the "upload." prefix. CustomerFilesDeleted below sits under
    /// "customer." instead.
    /// </summary>
    public const string UploadOpened = "upload.opened";
    /// <summary>File(s) in the upload were refused.</summary>
    public const string UploadRejected = "upload.rejected";
    public const string UploadCancelled = "upload.cancelled";
    public const string UploadAbandoned = "upload.abandoned";
    public const string UploadDeleted = "upload.deleted";
    /// <summary>
    /// A separate event from UploadDeleted, so that removing a duplicate can be told apart from a
    /// real deletion.
    /// </summary>
    public const string UploadDuplicateRemoved = "upload.duplicate_removed";
    public const string CustomerFilesDeleted = "customer.files_deleted";
    public const string UploadRulesChanged = "upload_rules.changed";
    /// <summary>
    /// Changing the retention setting and the purge it causes are logged as two separate events.
    /// </summary>
    public const string RetentionChanged = "retention.changed";
    public const string RetentionPurged = "retention.purged";
    public const string BrandingChanged = "branding.changed";
    public const string LicenseChanged = "license.changed";
    public const string EmailCancelled = "email.cancelled";

    // Signing.
    public const string SigningRequested = "signing.requested";
    /// <summary>
    /// The signing round runs requested, viewed, signed or declined, completed, and possibly
    /// withdrawn. Downloaded can follow completion.
    /// </summary>
    public const string SigningViewed = "signing.viewed";
    public const string SigningSigned = "signing.signed";
    public const string SigningDeclined = "signing.declined";
    public const string SigningCompleted = "signing.completed";
    public const string SigningWithdrawn = "signing.withdrawn";
    public const string SigningDownloaded = "signing.downloaded";
    public const string SigningCertificateChanged = "signing.certificate_changed";
    /// <summary>
    /// Failed codes and failed seals are logged as events of their own, apart from the signing
    /// round itself.
    /// </summary>
    public const string SigningCodeFailed = "signing.code_failed";
    public const string SigningSealFailed = "signing.seal_failed";
    /// <summary>Where the signed file went — the end of the chain no other recorded event covered.</summary>
    public const string SigningSavedToSharePoint = "signing.saved_to_sharepoint";
    public const string SigningSettingsChanged = "signing.settings_changed";
    /// <summary>The token card's PIN was set or changed — never the PIN itself.</summary>
    public const string SigningTokenPinSet = "signing.token_pin_set";
    /// <summary>
    /// Pairs with SigningTokenPinSet above. Like it, it never carries the PIN.
    /// </summary>
    public const string SigningTokenPinCleared = "signing.token_pin_cleared";
    /// <summary>A test stamp was sealed with it, so someone knows the PIN is right.</summary>
    public const string SigningTestSealed = "signing.test_sealed";
    /// <summary>
    /// The expiry warning is logged once it goes out, so the trail shows that someone was told.
    /// </summary>
    public const string SigningCertificateExpiryWarned = "signing.certificate_expiry_warned";
    /// <summary>The audit log records events, not addresses or names.</summary>
    public const string SigningTokenMissingWarned = "signing.token_missing_warned";

    // Mailings.
    public const string MailingCreated = "mailing.created";
    /// <summary>
    /// A mailing can be changed, run, paused, resumed, archived or deleted. A refused run is its
    /// own event, apart from one that started.
    /// </summary>
    public const string MailingChanged = "mailing.changed";
    public const string MailingRunStarted = "mailing.run_started";
    public const string MailingRunFinished = "mailing.run_finished";
    public const string MailingRunRefused = "mailing.run_refused";
    public const string MailingTestSent = "mailing.test_sent";
    public const string MailingPaused = "mailing.paused";
    public const string MailingResumed = "mailing.resumed";
    public const string MailingDeleted = "mailing.deleted";
    public const string MailingArchived = "mailing.archived";
    /// <summary>A private person unsubscribed through the link in their mail. No email
    /// address in the log — the event and the moment are what the trail needs.</summary>
    public const string MailingUnsubscribed = "mailing.unsubscribed";
    /// <summary>
    /// The counterpart of MailingUnsubscribed. Like it, it carries no email address.
    /// </summary>
    public const string MailingResubscribed = "mailing.resubscribed";
    public const string MailingTranslated = "mailing.translated";
    public const string MailingTemplateSaved = "mailing.template_saved";
    public const string MailingTemplateDeleted = "mailing.template_deleted";
    public const string MailingFileAdded = "mailing.file_added";
    public const string MailingFileRemoved = "mailing.file_removed";

    // Birthday mail — the one message the portal sends without being asked. On and off,
    // each send per client, and every customer switching on and off.
    public const string BirthdayMailApproved = "mailing.birthday_approved";
    /// <summary>
    /// Approved and switched off are the firm-wide switch. CustomerOff and CustomerOn below are the
    /// switch for one customer.
    /// </summary>
    public const string BirthdayMailSwitchedOff = "mailing.birthday_switched_off";
    public const string BirthdayMailTextChanged = "mailing.birthday_text_changed";
    public const string BirthdayMailCustomerOff = "mailing.birthday_customer_off";
    public const string BirthdayMailCustomerOn = "mailing.birthday_customer_on";
    /// <summary>
    /// Logged once per client per send, as the comment above the group says.
    /// </summary>
    public const string BirthdayMailSent = "mailing.birthday_sent";

    // Private company structure.
    // What the advisor decides about the structure — its own events, as everywhere else:
    // the trail says what was done, not who or with which name.
    public const string GroupLinked = "group.linked";
    /// <summary>
    /// Every structure event uses the "group." prefix, including the certificate-holder ones whose
    /// constant names do not say so.
    /// </summary>
    public const string GroupUnlinked = "group.unlinked";
    public const string GroupShareChanged = "group.share_changed";
    public const string GroupKindChanged = "group.kind_changed";
    public const string CertificateHolderCompanySet = "group.certificate_holder_set";
    public const string CertificateHolderCompanyRemoved = "group.certificate_holder_removed";
    /// <summary>
    /// A structure change that says something to the trail — changed, dissolved, added,
    /// undone. Its own events, not raw data.
    /// </summary>
    public const string StructureRelationSet = "group.relation_set";
    public const string StructureRelationRemoved = "group.relation_removed";
    /// <summary>
    /// The constant is named like the StructureTemplate enum. It is the logged string
    /// "group.template".
    /// </summary>
    public const string StructureTemplate = "group.template";
    public const string StructureBoxFilled = "group.box_filled";
    public const string StructurePersonUnlinked = "group.person_unlinked";
    public const string StructureRoleChanged = "group.role_changed";
    public const string StructureHoldingAbove = "group.holding_above";
    public const string StructureContactMade = "group.contact_made";
    public const string StructureSwapped = "group.swapped";
    public const string StructureBoxRemoved = "group.box_removed";
    public const string StructureCompanyRemoved = "group.company_removed";
    public const string StructureCompanyDeleted = "group.company_deleted";
    public const string StructurePercentagesSet = "group.percentages_set";

    public const string AccountManagerInvitedFromM365 = "account_manager.invited_from_m365";
    public const string AdminInvitedFromM365 = "admin.invited_from_m365";

    // Document requests.
    public const string DocRequestCreated = "docrequest.created";
    /// <summary>
    /// DocRequestReceived and DocRequestMarkedReceived are separate strings. Keep them apart when
    /// counting receipts.
    /// </summary>
    public const string DocRequestReceived = "docrequest.received";
    public const string DocRequestCancelled = "docrequest.cancelled";
    public const string DocRequestDeleted = "docrequest.deleted";
    public const string DocRequestReopened = "docrequest.reopened";
    public const string DocRequestDueChanged = "docrequest.due_changed";
    public const string DocRequestReminderQueued = "docrequest.reminder_queued";
    public const string DocRequestMailResent = "docrequest.mail_resent";
    /// <summary>
    /// A refused mail is logged as well as a sent one, so a missing reminder can be traced.
    /// </summary>
    public const string DocRequestMailRefused = "docrequest.mail_refused";
    public const string DocRequestMarkedReceived = "docrequest.marked_received";

    // The real review of a received file.
    public const string DocRequestAccepted = "docrequest.accepted";
    /// <summary>
    /// Review outcomes are kept per request and per file. Completed closes the request.
    /// </summary>
    public const string DocRequestNotApplicable = "docrequest.not_applicable";
    public const string DocRequestFileAccepted = "docrequest.file_accepted";
    public const string DocRequestFileRejected = "docrequest.file_rejected";
    public const string DocRequestCompleted = "docrequest.completed";

    // Templates and the recurring run — all have outcomes worth knowing who caused.
    public const string DocRequestTemplateCreated = "docrequest.template_created";
    public const string DocRequestTemplateChanged = "docrequest.template_changed";
    public const string DocRequestTemplateDeleted = "docrequest.template_deleted";
    public const string DocRequestCampaignSent = "docrequest.campaign_sent";
    public const string DocRequestScheduleCreated = "docrequest.schedule_created";
    public const string DocRequestScheduleChanged = "docrequest.schedule_changed";
    /// <summary>
    /// Logged each time the schedule runs, next to when it was created or changed.
    /// </summary>
    public const string DocRequestScheduleRun = "docrequest.schedule_run";

    // Recognition.
    /// <summary>
    /// What the advisor confirms on a scan — recorded once, at the moment of confirmation,
    /// so the event log reads like the trail.
    /// </summary>
    public const string RecognitionConfirmed = "recognition.confirmed";
    /// <summary>A scan the advisor never opened was filed by the sweeper — wrong people
    /// in the filing need finding quickly.</summary>
    public const string RecognitionAutoReceived = "recognition.auto_received";
    /// <summary>
    /// Recognition events are spread over several groups in this class. All of them share the
    /// "recognition." prefix.
    /// </summary>
    public const string RecognitionReaderStopped = "recognition.reader_stopped";

    // Tax overview — every change the tax office would want the reason for.
    public const string TaxFigureOverridden = "tax_overview.figure_overridden";
    /// <summary>
    /// Every tax-overview change is logged under "tax_overview.". The annual statement link and
    /// unlink events use it too, despite their constant names.
    /// </summary>
    public const string TaxItemAdded = "tax_overview.item_added";
    public const string TaxDocumentExcluded = "tax_overview.document_excluded";
    public const string TaxEntryRemoved = "tax_overview.entry_removed";
    public const string TaxAccountHolderSet = "tax_overview.account_holder_set";
    public const string TaxChildUsufructSet = "tax_overview.child_usufruct_set";
    public const string TaxBox3SplitSet = "tax_overview.box3_split_set";
    public const string TaxResultSet = "tax_overview.result_set";
    public const string TaxEntrepreneurSet = "tax_overview.entrepreneur_set";
    public const string TaxAllowanceFactSet = "tax_overview.allowance_fact_set";
    public const string AnnualStatementPersonLinked = "tax_overview.statement_person_linked";
    public const string AnnualStatementPersonUnlinked = "tax_overview.statement_person_unlinked";

    // Key-registration connections. The value never goes in the log.
    public const string WozLookup = "woz.lookup";
    /// <summary>
    /// Connection settings share the "settings." prefix. This is not the prefix of their own area.
    /// </summary>
    public const string WozSettingsChanged = "settings.woz_changed";
    public const string BagSettingsChanged = "settings.bag_changed";
    public const string DeepLSettingsChanged = "settings.deepl_changed";

    /// <summary>
    /// The retry, the reread review and the settings event sit apart from the other recognition
    /// events, but share their prefix.
    /// </summary>
    public const string RecognitionRetried = "recognition.retried";
    public const string RecognitionRereadReviewed = "recognition.reread_reviewed";
    public const string RecognitionSettingsChanged = "recognition.settings_changed";
    /// <summary>Detail is the version and (for after a switch-back) the reason — never paths.</summary>
    public const string RecognitionPaddleInstall = "recognition.paddle_install";
    /// <summary>
    /// Install, switch and uninstall are three strings. A switch-back is a switch whose detail
    /// gives the reason, as noted above.
    /// </summary>
    public const string RecognitionPaddleSwitched = "recognition.paddle_switched";
    public const string RecognitionPaddleUninstall = "recognition.paddle_uninstall";
    /// <summary>Run from the setup card — how the path was derived stays out of the log.</summary>
    public const string RecognitionMrzDiagnosis = "recognition.mrz_diagnosis";

    /// <summary>An advisor fixed a scan before reading it — size and steps, never identifying
    /// details.</summary>
    public const string RecognitionPictureEdited = "recognition.picture_edited";

    /// <summary>A single field — name or MRZ — read again by an advisor drawing its place on a
    /// picture. One line, no field values.</summary>
    public const string RecognitionRegionRead = "recognition.region_read";

    /// <summary>Detail is: which side and the result or the outcome (no result), and "guide"
    /// where the read used a person-calibrated guide. The values never go in the log.</summary>
    public const string RecognitionTested = "recognition.tested";
    /// <summary>How an advisor taught error-by-error — what they saw, what was right, and
    /// which rules came out. No values in the log.</summary>
    public const string RecognitionTaught = "recognition.taught";

    /// <summary>The fast lane was switched off for a document type because an advisor found a
    /// difference — the read happens in a different way from then on.</summary>
    public const string RecognitionTypeTaught = "recognition.type_taught";
    /// <summary>
    /// The category counterpart of RecognitionTypeTaught above.
    /// </summary>
    public const string RecognitionCategoryTaught = "recognition.category_taught";
    /// <summary>An advisor named a new type — what it sees in the picture and when the lane may
    /// be used. One line; the signs themselves stay in the template.</summary>
    public const string RecognitionTemplateCreated = "recognition.template_created";
    /// <summary>
    /// Pairs with RecognitionTemplateCreated above.
    /// </summary>
    public const string RecognitionTemplateDeleted = "recognition.template_deleted";
    /// <summary>One check of one type switched on or off — the name and which check, never the
    /// values either of these checks reads.</summary>
    public const string RecognitionTemplateChanged = "recognition.template_changed";
    /// <summary>
    /// The knowledge export and import events carry no values, like the rest of this group.
    /// </summary>
    public const string RecognitionIdCorrectionDeleted = "recognition.id_correction_deleted";
    public const string RecognitionKnowledgeExported = "recognition.knowledge_exported";
    public const string RecognitionKnowledgeImported = "recognition.knowledge_imported";
    public const string RecognitionDoubtMarked = "recognition.doubt_marked";
    public const string RecognitionGuideSaved = "recognition.guide_saved";

    /// <summary>A second attempt that finishes for free, because the first one was still
    /// running. Carries no text.</summary>
    public const string RecognitionPreReadUsed = "recognition.pre_read_used";

    // Filing.
    public const string DocumentFiled = "document.filed";
    /// <summary>
    /// Filing events use "document.". The numbers change is the exception, under
    /// "document_numbers.".
    /// </summary>
    public const string DocumentCategoryChanged = "document.category_changed";
    public const string DocumentCategoryProposed = "document.category_proposed";
    public const string DocumentNumbersChanged = "document_numbers.changed";
    public const string DocumentFilingRefused = "document.filing_refused";

    // Identity documents — the unit of filing, not the scan.
    /// <summary>An advisor linked a scan to a person.</summary>
    public const string WwftIdDocumentProposed = "wwft.id_document_proposed";
    /// <summary>
    /// Identity documents go from proposed to confirmed or dismissed. Automatic applies can be
    /// undone or reviewed afterwards.
    /// </summary>
    public const string WwftIdDocumentConfirmed = "wwft.id_document_confirmed";
    public const string WwftIdDocumentDismissed = "wwft.id_document_dismissed";
    public const string WwftIdDocumentAutoApplied = "wwft.id_document_auto_applied";
    public const string WwftIdDocumentAutoUndone = "wwft.id_document_auto_undone";
    public const string WwftIdDocumentAutoReviewed = "wwft.id_document_auto_reviewed";
    /// <summary>
    /// Setting the side and pairing sides are logged per document, not per scan.
    /// </summary>
    public const string IdDocumentSideSet = "wwft.id_document_side_set";
    public const string IdDocumentPaired = "wwft.id_document_paired";

    /// <summary>
    /// Logged when a BSN is blacked out. Like the other wwft events, it never holds the number.
    /// </summary>
    public const string IdBsnRedacted = "wwft.id_bsn_redacted";

    /// <summary>The BSN register answered for a person — one line, no name or number.</summary>
    public const string IdBsnChecked = "wwft.id_bsn_checked";

    /// <summary>An advisor handed a person's identity papers to the recognition team — which
    /// people and how many documents went out, never their numbers or names.</summary>
    public const string TrainingIdHandedOver = "recognition.training_id_handed_over";

    /// <summary>A file the customer uploaded was fixed before it was accepted — size and steps
    /// only.</summary>
    public const string ClientPictureEdited = "upload.picture_edited_by_client";

    /// <summary>
    /// The taken-over and one-click applied events complete the set of ways an identity document
    /// gets assigned.
    /// </summary>
    public const string WwftIdDocumentTakenOver = "wwft.id_document_taken_over";
    public const string WwftIdDocumentOneClickApplied = "wwft.id_document_one_click_applied";

    // Backup.
    public const string BackupSettingsChanged = "backup.settings_changed";
    /// <summary>
    /// Each backup run logs either succeeded or failed.
    /// </summary>
    public const string BackupSucceeded = "backup.succeeded";
    public const string BackupFailed = "backup.failed";
    public const string BackupDownloaded = "backup.downloaded";
    public const string BackupRestoreTested = "backup.restore_tested";
    /// <summary>
    /// Logged when the host key fingerprint read by ISftpConnector is accepted.
    /// </summary>
    public const string BackupSftpHostKeyTrusted = "backup.sftp_hostkey_trusted";
    /// <summary>
    /// BackupRestored is separate from the requested, completed and failed events, which track a
    /// restore across the portal stopping.
    /// </summary>
    public const string BackupRestored = "backup.restored";
    public const string BackupRestoreRequested = "backup.restore_requested";
    public const string BackupRestoreCompleted = "backup.restore_completed";
    public const string BackupRestoreFailed = "backup.restore_failed";

    // The password letter.
    public const string BackupPasswordLinkSent = "backup.password_link_sent";
    /// <summary>
    /// The link sent, viewed, reminder and saved events track the password letter without ever
    /// logging the password.
    /// </summary>
    public const string BackupPasswordViewed = "backup.password_viewed";
    public const string BackupPasswordReminderSent = "backup.password_reminder_sent";
    public const string BackupPasswordSaved = "backup.password_saved";

    // Moving to a new server.

    public const string MovePackageCreated = "move.package_created";
    /// <summary>
    /// Moving packages: created, then cancelled or restored, with the checklist closed last.
    /// </summary>
    public const string MoveCancelled = "move.cancelled";
    public const string MoveRestored = "move.restored";
    public const string MoveChecklistClosed = "move.checklist_closed";

    // Checking the figures used to work from.

    public const string TaxRuleChanged = "tax_rules.value_changed";
    /// <summary>
    /// Reset and confirmed are logged per value. Whole years are covered by TaxRulesYearConfirmed
    /// below.
    /// </summary>
    public const string TaxRuleReset = "tax_rules.value_reset";
    public const string TaxRuleConfirmed = "tax_rules.value_confirmed";

    /// <summary>One year's whole set of figures checked.</summary>
    public const string TaxRulesYearConfirmed = "tax_rules.year_confirmed";

    /// <summary>A year added by hand.</summary>
    public const string TaxRulesYearAdded = "tax_rules.year_added";
    /// <summary>
    /// Pairs with TaxRulesYearAdded above.
    /// </summary>
    public const string TaxRulesYearDeleted = "tax_rules.year_deleted";

    /// <summary>
    /// The figures used to work from saved to a file and back in.
    /// </summary>
    public const string TaxRulesExported = "tax_rules.exported";
    /// <summary>
    /// Pairs with TaxRulesExported above.
    /// </summary>
    public const string TaxRulesImported = "tax_rules.imported";

    // Changes to the laws the portal works from.

    public const string LawWatchSettingsChanged = "lawwatch.settings_changed";

    /// <summary>
    /// Fetch successes and failures are logged separately, so gaps in the watch show up.
    /// </summary>
    public const string LawWatchFetched = "lawwatch.fetched";
    public const string LawWatchFetchFailed = "lawwatch.fetch_failed";
    /// <summary>
    /// Logged once the digest is sent.
    /// </summary>
    public const string LawWatchDigestSent = "lawwatch.digest_sent";

    /// <summary>
    /// Changes to who receives the watch are logged.
    /// </summary>
    public const string LawWatchOptOutChanged = "lawwatch.optout_changed";

    /// <summary>
    /// The RVO events mirror the law-watch set: settings, fetched, failed, plus a match status
    /// change.
    /// </summary>
    public const string RvoSettingsChanged = "rvo.settings_changed";
    public const string RvoFetched = "rvo.fetched";
    public const string RvoFetchFailed = "rvo.fetch_failed";
    public const string RvoMatchStatusChanged = "rvo.match_status_changed";
}
