using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Text;
using System.Security.Cryptography.X509Certificates;

namespace CustomerPortal.Services.Kvk.Dataservice;

/// <summary>
/// The certificates which KVK has published for the Dataservice, read from the
/// files the operator uploads: a ZIP archive with the .cer files in it, or the
/// certificate files themselves (.cer, .crt, .pem, .der, .p7b, .p7c).
/// </summary>
public static class KvkCertificateReader
{
    // The whole archive and each entry are at most a few KB; these limits stop
    // a deliberately large or deeply nested upload before it is read in full.
    public const long MaxUploadBytes = 5L * 1024 * 1024;
    public const int MaxCertificates = 50;

    // A deflated entry can expand far beyond its stored size, whether it is one
    // large entry or many small ones which all point at the same bytes.
    public const int MaxEntryBytes = 1024 * 1024;
    /// <summary>
    /// Twenty entries at the full one-entry limit, so 20 MB unpacked across one archive or several.
    /// </summary>
    public const long MaxUnpackedBytes = 20L * MaxEntryBytes;
    /// <summary>
    /// Counted from the central directory before any entry is opened, so an archive of many tiny
    /// entries is refused without reading them.
    /// </summary>
    public const int MaxEntries = 500;

    // The error texts; {0} is the name of the file.
    public const string TooLarge = "The files are too large: at most 5 MB together.";
    public const string TooMany = "There are more than 50 certificates in the files. " +
                                  "Upload only KVK's certificates.";
    public const string NoCertificates = "No certificates were found. Upload the ZIP file from " +
                                         "KVK's page, or the .cer/.crt/.pem files in it.";
    public const string NotACertificate = "{0} is not a certificate the portal can read.";
    public const string WrongType = "{0} is not a ZIP file or a certificate (.cer, .crt, .pem, .der, .p7b).";
    public const string BadZip = "{0} is not a readable ZIP file.";
    public const string UnsafeZip =
        "{0} contains a file with an unsafe name (such as ..\\) and was refused.";

    // KVK publishes nothing which holds a private key. An upload which does is
    // a mistake (or a leak) and is refused rather than read.
    public const string PrivateKey =
        "{0} contains a private key. Upload only KVK's public certificates.";

    private static readonly string[] CertificateExtensions =
    {
        ".cer", ".crt", ".pem", ".der", ".p7b", ".p7c",
    };

    /// <summary>True when <paramref name="name"/> is a certificate file (not a ZIP).</summary>
    public static bool IsCertificateFile(string name) =>
        CertificateExtensions.Contains(Path.GetExtension(name).ToLowerInvariant());

    /// <summary>Read the uploaded files into one trust store, and say why not if that fails.</summary>
    public static KvkCertificateReadResult Read(IReadOnlyList<(string Name, byte[] Content)> files)
    {
        KvkCertificateFilesResult each = ReadEach(files);
        if (!each.Ok)
            return Fail(each.Error!, each.ErrorArg);

        List<X509Certificate2> certificates = each.Files
            .SelectMany(f => f.Certificates)
            .DistinctBy(c => c.Thumbprint)
            .ToList();
        if (certificates.Count > 0)
            return new(certificates, null, null, each.Ignored);

        return Fail(NoCertificates);
    }

    /// <summary>Read the uploaded files one at a time, so each keeps its own certificates.</summary>
    public static KvkCertificateFilesResult ReadEach(IReadOnlyList<(string Name, byte[] Content)> files)
    {
        if (files.Sum(f => (long)f.Content.Length) > MaxUploadBytes)
            return FailEach(TooLarge);

        var result = new List<KvkCertificateFile>();
        var all = new List<X509Certificate2>();
        int ignored = 0;
        long unpacked = 0;

        foreach ((string name, byte[] content) in files)
        {
            // A file's name may arrive with a path; the name is what is shown.
            string fileName = Path.GetFileName(name ?? "");
            string extension = Path.GetExtension(fileName).ToLowerInvariant();

            var certificates = new List<X509Certificate2>();
            // The content is checked as well as the ending, so a ZIP renamed to .cer is still
            // unpacked and its entries checked.
            bool isZip = extension == ".zip" || IsZip(content);
            string? error;
            if (isZip)
            {
                (error, int skipped) = ReadZip(fileName, content, certificates, ref unpacked);
                ignored += skipped;
            }
            else if (IsCertificateFile(fileName))
            {
                error = ReadFile(fileName, content, certificates);
            }
            else
            {
                error = WrongType;
            }

            if (error is not null)
                return FailEach(error, fileName);

            // A certificate which is uploaded twice — once in the ZIP and once
            // as a file — is one certificate, and counting it twice could push
            // the limit.
            all.AddRange(certificates);
            // Counted over all files so far, not this file alone; a duplicate across files counts
            // once.
            if (all.DistinctBy(c => c.Thumbprint).Count() > MaxCertificates)
                return FailEach(TooMany);

            // Each file's own list is also de-duplicated, so a certificate repeated inside one ZIP
            // is listed once for that file.
            result.Add(new(fileName, isZip, certificates.DistinctBy(c => c.Thumbprint).ToList()));
        }

        // Ignored counts the ZIP entries skipped as not certificates or as macOS metadata; it is
        // never an error.
        return new(result, null, null, ignored);
    }

    private static KvkCertificateFilesResult FailEach(string error, string? arg = null) => new(
        Array.Empty<KvkCertificateFile>(), error, arg, 0);

    private static KvkCertificateReadResult Fail(string error, string? arg = null) => new(
        Array.Empty<X509Certificate2>(), error, arg, 0);

    private static bool IsZip(byte[] content) =>
        content.Length >= 4 && content[0] == 0x50 && content[1] == 0x4B && content[2] == 3 && content[3] == 4;

    private static (string? Error, int Ignored) ReadZip(string name, byte[] content,
        List<X509Certificate2> found, ref long unpacked)
    {
        ZipArchive zip;
        // The stream is read-only and wraps the uploaded bytes; nothing is written back.
        try { zip = new ZipArchive(new MemoryStream(content, false), ZipArchiveMode.Read); }
        catch (InvalidDataException) { return (BadZip, 0); }

        using (zip)
        {
            if (zip.Entries.Count > MaxEntries)
                return (TooMany, 0);

            int ignored = 0;
            foreach (ZipArchiveEntry entry in zip.Entries)
            {
                // Backslashes count as separators too, so "..\\x" and "C:\\x" are caught by the
                // same checks as their forward-slash forms.
                string entryName = entry.FullName.Replace('\\', '/');
                // Any absolute, parent-relative or drive-letter name refuses the whole archive,
                // not just that entry.
                if (entryName.StartsWith('/') ||
                    entryName.Split('/').Any(part => part == "..") ||
                    (entryName.Length > 1 && entryName[1] == ':'))
                {
                    return (UnsafeZip, 0);
                }
                // Directory entries hold no data and are passed over without counting as ignored.
                if (entryName.EndsWith('/'))
                    continue;

                string entryFile = Path.GetFileName(entryName);
                if (!IsCertificateFile(entryFile) ||
                    entryName.Split('/').Any(part =>
                        part.StartsWith("__MACOSX", StringComparison.Ordinal) ||
                        part.StartsWith("._", StringComparison.Ordinal)))
                {
                    ignored++;
                    continue;
                }

                byte[]? bytes;
                // The limit is applied to the bytes actually inflated, not the size the entry
                // declares, which can be false.
                try { bytes = ReadBounded(entry, MaxEntryBytes); }
                catch (InvalidDataException) { return (BadZip, 0); }
                if (bytes is null)
                    return (TooLarge, 0);

                unpacked += bytes.Length;
                if (unpacked > MaxUnpackedBytes)
                    return (TooLarge, 0);

                string? entryError = ReadFile(entryFile, bytes, found);
                if (entryError is not null)
                    return (entryError, 0);

                // A looser per-archive bound, four times the upload limit, which stops a
                // .p7b-heavy archive early; duplicates still count here, and the exact limit is
                // applied after de-duplication in ReadEach.
                if (found.Count > MaxCertificates * 4)
                    return (TooMany, 0);
            }
            return (null, ignored);
        }
    }

    /// <summary>Read an entry which is at most <paramref name="max"/> bytes; null if it is larger.</summary>
    private static byte[]? ReadBounded(ZipArchiveEntry entry, int max)
    {
        using Stream stream = entry.Open();
        using var buffer = new MemoryStream();
        var chunk = new byte[81920];
        int read;
        while ((read = stream.Read(chunk, 0, chunk.Length)) > 0)
        {
            buffer.Write(chunk, 0, read);
            // Checked after each write, so at most one chunk (80 KB) beyond the limit is held
            // before giving up.
            if (buffer.Length > max)
                return null;
        }
        return buffer.ToArray();
    }

    /// <summary>
    /// Read a certificate file. A PEM file may hold a certificate or a chain; a
    /// .cer/.crt/.der file holds one certificate; a .p7b holds a whole
    /// certificate store. A file is taken by what it holds, not by its ending.
    /// </summary>
    private static string? ReadFile(string name, byte[] content, List<X509Certificate2> found)
    {
        // Only the first 64 bytes are tested; text further on is decoded as ASCII, with other
        // bytes becoming '?'.
        string? text = LooksLikeText(content) ? Encoding.ASCII.GetString(content) : null;
        // Matches any PEM private key label, e.g. "BEGIN RSA PRIVATE KEY-----" and "BEGIN
        // ENCRYPTED PRIVATE KEY-----".
        if (text is not null && text.Contains("PRIVATE KEY-----", StringComparison.Ordinal))
            return PrivateKey;

        int before = found.Count;

        // PEM text that yields no certificate is refused outright; it is not also tried as DER or
        // PKCS#7.
        if (text is not null && text.Contains("-----BEGIN ", StringComparison.Ordinal))
        {
            ReadPem(text, found);
            return found.Count > before ? null : NotACertificate;
        }

        try
        {
            // Handles a single DER certificate; a PKCS#7 store fails here and falls through.
            found.Add(X509CertificateLoader.LoadCertificate(content));
            return null;
        }
        catch (CryptographicException) { }

        return ReadPkcs7(content, found) ? null : NotACertificate;
    }

    private static bool LooksLikeText(byte[] content)
    {
        if (content.Length == 0)
            return false;
        return content.Take(64).All(b =>
            b is 9 or 10 or 13 || (b is >= 32 and < 127));
    }

    /// <summary>Every certificate (and PKCS#7 store) in PEM text.</summary>
    internal static void ReadPem(string text, List<X509Certificate2> found)
    {
        var start = 0;
        while (true)
        {
            int begin = text.IndexOf("-----BEGIN ", start, StringComparison.Ordinal);
            if (begin < 0)
                return;
            // 11 is the length of "-----BEGIN ", so the label starts right after it.
            int labelEnd = text.IndexOf("-----", begin + 11, StringComparison.Ordinal);
            if (labelEnd < 0)
                return;
            string label = text[(begin + 11)..labelEnd];
            string end = "-----END " + label + "-----";
            // A block with no matching END stops the scan; later blocks in the text are not read.
            int stop = text.IndexOf(end, labelEnd, StringComparison.Ordinal);
            if (stop < 0)
                return;

            string body = new(text[(labelEnd + 5)..stop].Where(c => !char.IsWhiteSpace(c)).ToArray());
            // Advanced before decoding, so a block with bad Base64 is skipped with continue and
            // the scan moves on.
            start = stop + end.Length;

            byte[] der;
            try { der = Convert.FromBase64String(body); }
            catch (FormatException) { continue; }

            // Labels other than these (such as a public key) are passed over without error;
            // ReadFile then fails only if nothing at all was found.
            if (label is "CERTIFICATE" or "X509 CERTIFICATE" or "TRUSTED CERTIFICATE")
                try { found.Add(X509CertificateLoader.LoadCertificate(der)); }
                catch (CryptographicException) { }
            else if (label is "PKCS7" or "CMS")
                ReadPkcs7(der, found);
        }
    }

    private static bool ReadPkcs7(byte[] der, List<X509Certificate2> found)
    {
        try
        {
            var cms = new SignedCms();
            cms.Decode(der);
            int before = found.Count;
            // Only the store's certificates are taken; the content and any signatures are not
            // checked.
            found.AddRange(
                cms.Certificates.Cast<X509Certificate2>());
            return found.Count > before;
        }
        catch (CryptographicException)
        {
            return false;
        }
    }
}

/// <summary>
/// One uploaded file: its name, whether it was a ZIP archive, and the
/// certificates read from it.
/// </summary>
public sealed record KvkCertificateFile(
    string Name,
    bool IsZip,
    IReadOnlyList<X509Certificate2> Certificates);

/// <summary>
/// The result of reading several uploaded files at once — each file's
/// certificates, or why they could not be read (<see cref="Error"/> is then the
/// message to show, with <see cref="ErrorArg"/> filled into it).
/// </summary>
public sealed record KvkCertificateFilesResult(
    IReadOnlyList<KvkCertificateFile> Files,
    string? Error,
    string? ErrorArg,
    int Ignored)
{
    public bool Ok => Error is null;
}
