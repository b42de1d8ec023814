namespace CustomerPortal.Services.Backup;

/// <summary>
/// The connection seam — kept to exactly the set of calls the backup uses.
/// </summary>
public interface ISftpConnector
{
    /// <summary>
    /// The fingerprint of the server's host key, read so an administrator can check it
    /// before trusting it from then on.
    /// </summary>
    Task<string> ReadHostKeyAsync(string host, int port, CancellationToken ct);

    /// <summary>
    /// The folder a session is opened in becomes the root for every path in ISftpSession.
    /// </summary>
    Task<ISftpSession> ConnectAsync(SftpTarget target, CancellationToken ct);
}
