/*
 * Upload quality issues; None is member zero and the default value.
 */
namespace CustomerPortal.Services.Uploads;

public enum UploadQualityIssue { None, OldKvkExtract, Unreadable }
