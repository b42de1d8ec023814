namespace CustomerPortal.Services.M365;

/// <summary>
/// The portal is not (fully) connected to Microsoft 365; the message says what is missing and can
/// be shown as it is.
/// </summary>
public class GraphNotReadyException(string message) : Exception(message);
