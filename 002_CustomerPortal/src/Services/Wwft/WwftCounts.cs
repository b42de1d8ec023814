/*
 * Dossier upload states, review groups and Wwft statuses; each enum's first member is zero.
 */
namespace CustomerPortal.Services.Wwft;

public enum WwftDossierState { Uploaded, Failed, NotConfigured }

public enum WwftReviewGroup { Overdue, WithinThreeMonths, Planned }

public enum WwftStatus { NotStarted, InProgress, Complete, ReviewDue, Overdue }
