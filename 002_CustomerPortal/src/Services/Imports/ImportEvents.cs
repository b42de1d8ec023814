namespace CustomerPortal.Services.Imports;

/// <summary>
/// What an import did, in the audit log's vocabulary — and no name, number or contact from
/// the file, because the log is not where a bulk import's names belong.
/// </summary>
public static class ImportEvents
{
    /// <summary>
    /// Kept apart from AuditEvents, under the "import." prefix.
    /// </summary>
    public const string FileUploaded = "import.file_uploaded";
    public const string Completed = "import.completed";
    /// <summary>
    /// Logged per company, with no name from the file.
    /// </summary>
    public const string CompanyCreated = "import.company_created";
    public const string CompanyUpdated = "import.company_updated";
}
