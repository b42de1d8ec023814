namespace CustomerPortal.Services.Backup;

/// <summary>A backup place could not be used; the message is meant for the owner.</summary>
public class BackupDestinationException(string message, Exception? inner = null) : Exception(message, inner);
