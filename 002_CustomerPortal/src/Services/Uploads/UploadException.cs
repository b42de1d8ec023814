namespace CustomerPortal.Services.Uploads;

/// <summary>
/// A refused upload step: the HTTP status, the message the client shows and a code the
/// client can act on. The endpoint filters answer it as JSON.
/// </summary>
public class UploadException(int status, string message, string code) : Exception(message)
{
    public int Status { get; } = status;

    public string Code { get; } = code;
}
