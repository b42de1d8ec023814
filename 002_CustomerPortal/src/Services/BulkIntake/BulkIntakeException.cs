namespace CustomerPortal.Services.BulkIntake;

/// <summary>
/// An uploaded ZIP that cannot be read safely.
/// The message is English; <see cref="BulkIntakeText"/> shows the reasons in the reader's language.
/// </summary>
public sealed class BulkIntakeException(string message) : Exception(message);
