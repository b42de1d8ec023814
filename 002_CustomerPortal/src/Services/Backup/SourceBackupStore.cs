/*
 * Connects to SFTP servers through SSH.NET in two steps: ReadHostKeyAsync opens a login-less
 * connection only to capture the server's SHA-256 host key fingerprint, and ConnectAsync later
 * signs in and accepts the server only when its fingerprint equals the one stored in the
 * SftpTarget. Both methods turn SSH, socket, timeout and I/O failures into a
 * BackupDestinationException with a localized message from Explain. A fingerprint that differs
 * from the confirmed one raises SftpHostKeyMismatchException instead, carrying the fingerprint the
 * server showed. Both use the shared 30-second connection timeout.
 */
namespace CustomerPortal.Services.Backup;

/// <summary>Where and how to sign in to an SFTP server, with the host key fingerprint that was confirmed for it.</summary>
public sealed record SftpTarget(string Host, int Port, string UserName, string? Password, string? PrivateKey, string? PrivateKeyPassphrase, string ExpectedFingerprint)
{
    /// <summary>
    /// Shows only user, host and port, so the password and key fields never appear in the text.
    /// </summary>
    public override string ToString() => $"{UserName}@{Host}:{Port}";
}

/// <summary>One listed entry of the server's working directory.</summary>
public sealed record SftpEntry(string Name, long Size, DateTimeOffset ModifiedUtc, bool IsFile);

/// <summary>
/// Carries the fingerprint the server actually showed, so a caller can offer it for confirmation.
/// </summary>
public sealed class SftpHostKeyMismatchException(string seenFingerprint, string message) : BackupDestinationException(message)
{
    public string SeenFingerprint { get; } = seenFingerprint;
}

/// <summary>The SFTP connector (SSH.NET). Fingerprints take the form
/// "SHA256:&lt;base64 without padding&gt;".</summary>
public class SshNetSftpConnector(Microsoft.Extensions.Localization.IStringLocalizer<SharedResource> L) : ISftpConnector
{
    /// <summary>
    /// All trailing '=' are removed, for example "abc==" becomes "SHA256:abc", so stored and
    /// freshly seen fingerprints compare as plain strings.
    /// </summary>
    public static string Fingerprint(string sshNetSha256) => "SHA256:" + sshNetSha256.TrimEnd('=');

    public async Task<string> ReadHostKeyAsync(string host, int port, CancellationToken ct)
    {
        string? seen = null;
        // A throwaway "none" login: the host key is shown before authentication; the connection is never trusted.
        var connectionInfo = new Renci.SshNet.ConnectionInfo(host, port, "portal-host-key-check", new Renci.SshNet.AuthenticationMethod[] { new Renci.SshNet.NoneAuthenticationMethod("portal-host-key-check") })
        { Timeout = Timeout };
        using var client = new Renci.SshNet.SftpClient(connectionInfo);
        // Refusing trust makes ConnectAsync throw an SshException after the fingerprint has been
        // recorded.
        client.HostKeyReceived += (_, e) => { seen = Fingerprint(e.FingerPrintSHA256); e.CanTrust = false; };
        try
        {
            // The expected outcome is an SshException caused by the refused key; the first catch
            // swallows exactly that case once a fingerprint was seen.
            await client.ConnectAsync(ct);
        }
        catch (Exception exception) when (seen is not null && exception is Renci.SshNet.Common.SshException) { }
        catch (Exception exception) when (exception is Renci.SshNet.Common.SshException or System.Net.Sockets.SocketException or TimeoutException or IOException)
        {
            throw new BackupDestinationException(Explain(exception, host, port), exception);
        }
        // Covers a connection that ended without the host key event firing.
        return seen ?? throw new BackupDestinationException(L["The SFTP server {0} did not show a host key.", host]);
    }

    /// <summary>Turns the usual connection failures into a plain message: a server that is not found,
    /// a refused port, a timeout, a refused login.</summary>
    private string Explain(Exception exception, string host, int port) => exception switch
    {
        Renci.SshNet.Common.SshAuthenticationException => L["The SFTP server refused the user name, password or key."],
        System.Net.Sockets.SocketException { SocketErrorCode: System.Net.Sockets.SocketError.HostNotFound or System.Net.Sockets.SocketError.NoData }
            => L["The server \"{0}\" was not found. Check the name: only the server name, for example sftp.example.com, without sftp:// in front.", host],
        System.Net.Sockets.SocketException { SocketErrorCode: System.Net.Sockets.SocketError.ConnectionRefused }
            => L["The server {0} refuses connections on port {1}. Check the port (SFTP is usually 22) and whether SFTP is switched on at your provider.", host, port],
        System.Net.Sockets.SocketException { SocketErrorCode: System.Net.Sockets.SocketError.TimedOut } or TimeoutException
            => L["The server {0} does not answer on port {1}. A firewall may block it, or the port is wrong.", host, port],
        _ => L["The SFTP server {0} can't be reached on port {1}: {2}", host, port, exception.Message],
    };

    /// <summary>
    /// The authentication methods are added in a fixed order: private key, then password, then
    /// keyboard-interactive. With neither a key nor a password, the list stays empty.
    /// </summary>
    public async Task<ISftpSession> ConnectAsync(SftpTarget target, CancellationToken ct)
    {
        var methods = new List<Renci.SshNet.AuthenticationMethod>();
        Renci.SshNet.PrivateKeyFile? keyFile = null;
        if (!string.IsNullOrWhiteSpace(target.PrivateKey))
        {
            try
            {
                // The key text is trimmed and ended with exactly one newline before parsing.
                using var keySource = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(target.PrivateKey.Trim() + "\n"));
                // An empty or null passphrase selects the constructor without one.
                keyFile = string.IsNullOrEmpty(target.PrivateKeyPassphrase)
                    ? new Renci.SshNet.PrivateKeyFile(keySource)
                    : new Renci.SshNet.PrivateKeyFile(keySource, target.PrivateKeyPassphrase);
            }
            catch (Exception exception) when (exception is Renci.SshNet.Common.SshException or ArgumentException or InvalidOperationException or System.Security.Cryptography.CryptographicException or FormatException)
            {
                // A key the library does not understand is said in plain text, not as an internal ssh.net stack.
                throw new BackupDestinationException(L["The private key can't be read: {0}", exception.Message], exception);
            }
            // keyFile is not disposed here: on success it passes to the session, and on failure
            // the catch below disposes it.
            methods.Add(new Renci.SshNet.PrivateKeyAuthenticationMethod(target.UserName, keyFile));
        }
        if (!string.IsNullOrEmpty(target.Password))
        {
            methods.Add(new Renci.SshNet.PasswordAuthenticationMethod(target.UserName, target.Password));
            // Servers that only offer keyboard-interactive get the same password as the answer.
            var keyboard = new Renci.SshNet.KeyboardInteractiveAuthenticationMethod(target.UserName);
            keyboard.AuthenticationPrompt += (_, e) =>
            {
                foreach (var prompt in e.Prompts) prompt.Response = target.Password;
            };
            methods.Add(keyboard);
        }
        // The 30-second Timeout covers connecting; the five-minute OperationTimeout below covers
        // each SFTP operation.
        var connectionInfo = new Renci.SshNet.ConnectionInfo(target.Host, target.Port, target.UserName, methods.ToArray()) { Timeout = Timeout };
        var client = new Renci.SshNet.SftpClient(connectionInfo) { OperationTimeout = TimeSpan.FromMinutes(5) };
        string? seen = null;
        client.HostKeyReceived += (_, e) =>
        {
            seen = Fingerprint(e.FingerPrintSHA256);
            // Both fingerprints are ASCII-encoded and compared byte by byte; strings of different
            // lengths give false.
            e.CanTrust = System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(
                System.Text.Encoding.ASCII.GetBytes(seen), System.Text.Encoding.ASCII.GetBytes(target.ExpectedFingerprint));
        };
        try
        {
            await client.ConnectAsync(ct);
            // From here the session owns the client and the key file.
            return new SshNetSftpSession(client, keyFile, L);
        }
        catch (Exception exception) when (exception is Renci.SshNet.Common.SshException or System.Net.Sockets.SocketException or TimeoutException or IOException)
        {
            // No session took ownership, so the client and key are released before rethrowing.
            client.Dispose();
            keyFile?.Dispose();
            // A seen fingerprint equal to the expected one means the failure lay elsewhere, for
            // example a refused login, and it goes to Explain instead.
            if (seen is not null && seen != target.ExpectedFingerprint)
            {
                throw new SftpHostKeyMismatchException(seen,
                    L["The SFTP server's key has changed: it showed {0}, but {1} was confirmed. The backup was not sent. If the server was replaced, check the new fingerprint with its administrator and trust it on the Back-up page.", seen, target.ExpectedFingerprint]);
            }
            throw new BackupDestinationException(Explain(exception, target.Host, target.Port), exception);
        }
    }

    /// <summary>
    /// Shared by both connect paths.
    /// </summary>
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);
}
