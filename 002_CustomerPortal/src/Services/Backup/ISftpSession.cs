namespace CustomerPortal.Services.Backup;

/// <summary>Every call here is relative to the folder the session was opened in.</summary>
public interface ISftpSession : IAsyncDisposable
{
    /// <summary>
    /// The path is relative to the session's folder, like every call in this interface.
    /// </summary>
    Task EnsureDirectoryAsync(string path, CancellationToken ct);
    /// <summary>
    /// Rename is listed so an upload can be written under one name and then moved to its final one.
    /// </summary>
    Task UploadAsync(Stream content, string path, CancellationToken ct);
    Task RenameAsync(string from, string to, CancellationToken ct);
    /// <summary>
    /// The session must be disposed asynchronously, because it implements IAsyncDisposable.
    /// </summary>
    Task<List<SftpEntry>> ListAsync(string path, CancellationToken ct);
    Task DeleteAsync(string path, CancellationToken ct);
    /// <summary>
    /// Straight to the given stream, in increments.
    /// </summary>
    Task DownloadAsync(string path, Stream destination, CancellationToken ct);
}
