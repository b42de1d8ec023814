using System.Net;

namespace CustomerPortal.Services.M365;

/// <summary>
/// Microsoft Graph answered with an error: the HTTP status, Graph's own error code (when it gave
/// one) and its message.
/// </summary>
public class GraphException(HttpStatusCode status, string? code, string message) : Exception(message)
{
    public HttpStatusCode Status { get; } = status;

    public string? Code { get; } = code;
}
