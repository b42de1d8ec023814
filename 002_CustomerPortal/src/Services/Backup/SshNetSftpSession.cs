using Microsoft.Extensions.Localization;
using Renci.SshNet;
using Renci.SshNet.Common;
using Renci.SshNet.Sftp;

namespace CustomerPortal.Services.Backup;

/// <summary>
/// An <see cref="ISftpSession"/> over the SSH.NET client. SSH.NET has no async API for these
/// operations, so each runs on a pool thread and the task completes when it does; cancelling
/// disconnects the session, which is how an operation gets interrupted
/// </summary>
internal sealed class SshNetSftpSession(
    SftpClient client, PrivateKeyFile? keyFile, IStringLocalizer<SharedResource> L) : ISftpSession
{
    /// <summary>SSH.NET has no recursive create, so build the path part by part</summary>
    public Task EnsureDirectoryAsync(string path, CancellationToken ct) => Run(() =>
    {
        // An absolute path keeps its leading slash by starting from the empty string, so "/a/b"
        // becomes "/a" then "/a/b"; a relative one starts from null, so "a/b" becomes "a" then
        // "a/b".
        var current = path.StartsWith('/') ? "" : null;
        foreach (var part in path.Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            current = current == null ? part : current + "/" + part;
            // Each level is checked before it is created, so parts that already exist are left
            // alone and the call can be repeated.
            if (!client.Exists(current)) client.CreateDirectory(current);
        }
    }, ct);

    public Task UploadAsync(Stream content, string path, CancellationToken ct) => Run(() =>
    {
        // An upload to an existing path replaces that file.
        client.UploadFile(content, path, canOverride: true);
    }, ct);

    public Task RenameAsync(string from, string to, CancellationToken ct) => Run(() =>
        client.RenameFile(from, to), ct);

    public Task<List<SftpEntry>> ListAsync(string path, CancellationToken ct) => Run(() =>
        client.ListDirectory(path.Length == 0 ? "." : path)
            .Where(f => f.Name is not "." and not "..")
            .Select(f => new SftpEntry(f.Name, f.Length,
                new DateTimeOffset(f.LastWriteTimeUtc, TimeSpan.Zero), f.IsRegularFile))
            .ToList(), ct);

    public Task DeleteAsync(string path, CancellationToken ct) => Run(() => client.DeleteFile(path), ct);

    public Task DownloadAsync(string path, Stream destination, CancellationToken ct) => Run(() =>
        client.DownloadFile(path, destination), ct);

    private Task Run(Action action, CancellationToken ct) => Run(() =>
    {
        action();
        return true;
    }, ct);

    private async Task<T> Run<T>(Func<T> action, CancellationToken ct)
    {
        // Disconnecting on cancellation is what stops a blocking SSH.NET call that has no token of
        // its own.
        await using var reg = ct.Register(Interrupt);
        try
        {
            return await Task.Run(action, ct);
        }
        catch (Exception ex) when (ex is SshException or System.Net.Sockets.SocketException or IOException)
        {
            // An error caused by the disconnect is reported as a cancellation rather than as a
            // destination failure.
            ct.ThrowIfCancellationRequested();
            throw new BackupDestinationException(
                ex is SftpPermissionDeniedException
                    ? L["The SFTP server refused access to the folder or file."] : L["SFTP: {0}", ex.Message], ex);
        }
    }

    private void Interrupt() => client.Disconnect();

    public ValueTask DisposeAsync()
    {
        // A dead client (for instance one interrupted by a cancellation) has nothing to
        // disconnect; either way the object has to be disposed or it keeps the private key file
        // locked until the process ends
        try
        {
            // Disconnect errors are swallowed so the dispose below always runs.
            if (client.IsConnected) client.Disconnect();
        }
        catch (Exception ex) when (ex is SshException or System.Net.Sockets.SocketException
            or ObjectDisposedException)
        {
            // Nothing to hand this back on; the connection is going away anyway
        }
        client.Dispose();
        keyFile?.Dispose();
        return ValueTask.CompletedTask;
    }
}
