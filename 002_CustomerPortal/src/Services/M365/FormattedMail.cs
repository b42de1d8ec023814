using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using CustomerPortal.Data;
using CustomerPortal.Services.Branding;
using CustomerPortal.Services.Mailings;

namespace CustomerPortal.Services.M365;

/// <summary>
/// Builds a branded message and sends it through Microsoft Graph.
/// </summary>
/// <remarks>
/// <para>A message that fits in one request, or has no attachments, goes straight through as
/// one MIME document. A larger one is drafted first without its attachments; each attachment
/// then follows as its own request, and the draft is sent once all are in.</para>
/// <para>An attachment below 3&#160;MB is added to the draft directly; a larger one goes
/// through an upload session. If anything fails along the way, the draft is deleted.</para>
/// </remarks>
public sealed class FormattedMail
{
    /// <summary>
    /// The largest base64-encoded MIME document, in characters, that is sent in a single request.
    /// </summary>
    public const int MaxMimeRequest = 3_500_000;
    /// <summary>Attachments smaller than this are added to a draft directly, before base64.</summary>
    public const int MaxSmallAttachment = 3 * 1024 * 1024;

    private readonly Brand _brand;
    private readonly string _to;
    private readonly string _subject;
    private readonly string _html;
    private readonly string _text;
    private readonly IReadOnlyList<File> _files;

    public FormattedMail(Brand brand, string to, string subject, string innerHtml, string plainText,
        IReadOnlyList<File> files)
    {
        _brand = brand;
        _to = to;
        _subject = subject;
        _text = plainText;
        _html = BrandedEmail.FormattedHtml(brand, innerHtml);
        // Attachments always go; an image goes only if the HTML refers to it.
        _files = files.Where(f => f.Kind == MailingFileKind.Attachment
                               || files.Where(i => i.Kind == MailingFileKind.Image).Contains(f)
                               && innerHtml.Contains("cid:" + MailingHtml.ContentId(f.Id), StringComparison.Ordinal))
                      .ToList();
    }

    private IEnumerable<File> Attachments => _files.Where(f => f.Kind == MailingFileKind.Attachment);

    /// <summary>The whole message as one MIME document.</summary>
    public string Mime(string replyTo, bool withAttachments)
    {
        var mime = new StringBuilder();
        mime.Append("MIME-Version: 1.0\r\n");
        mime.Append("To: ").Append(Address(_to)).Append("\r\n");
        if (!string.IsNullOrWhiteSpace(replyTo))
            mime.Append("Reply-To: ").Append(Address(replyTo)).Append("\r\n");
        mime.Append("Subject: ").Append(Encoded(_subject)).Append("\r\n");

        // The draft path builds the message without attachments, so it has no multipart/mixed
        // wrapper and the related part is the top level.
        var attachments = withAttachments ? Attachments.ToList() : [];
        // Every boundary is a fresh GUID, so it cannot collide with base64 text or with another
        // boundary in the same document.
        var mixed = Boundary();
        if (attachments.Count > 0)
        {
            mime.Append($"Content-Type: multipart/mixed; boundary=\"{mixed}\"\r\n\r\n");
            mime.Append($"--{mixed}\r\n");
        }

        var related = Boundary();
        var alternative = Boundary();
        // The type parameter names the root part, which is the alternative block opened just below
        // it.
        mime.Append($"Content-Type: multipart/related; boundary=\"{related}\"; type=\"multipart/alternative\"\r\n\r\n");
        mime.Append($"--{related}\r\n");
        mime.Append($"Content-Type: multipart/alternative; boundary=\"{alternative}\"\r\n\r\n");
        // Plain text comes before HTML because a reader shows the last alternative it understands.
        Part(mime, alternative, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes(_text), null);
        Part(mime, alternative, "text/html; charset=utf-8", Encoding.UTF8.GetBytes(_html), null);
        mime.Append($"--{alternative}--\r\n");

        // Related to the HTML above, so inside the same part as it.
        if (_brand.Logo is { } logo)
            Part(mime, related, logo.ContentType, logo.Content,
                "Content-ID: <brand-logo>\r\n" +
                $"Content-Disposition: inline; filename=\"logo{BrandedEmail.Extension(logo.ContentType)}\"\r\n");
        foreach (var image in _files.Where(f => f.Kind == MailingFileKind.Image))
            Part(mime, related, image.ContentType, image.Content,
                $"Content-ID: <{MailingHtml.ContentId(image.Id)}>\r\n" +
                $"Content-Disposition: inline; {FileNameParameter(image.FileName)}\r\n");
        mime.Append($"--{related}--\r\n");

        if (attachments.Count > 0)
        {
            foreach (var file in attachments)
                Part(mime, mixed, file.ContentType, file.Content,
                    $"Content-Disposition: attachment; {FileNameParameter(file.FileName)}\r\n");
            mime.Append($"--{mixed}--\r\n");
        }

        return mime.ToString();
    }

    /// <summary>Sends the message, deleting the draft again when that fails.</summary>
    public async Task SendAsync(GraphClient graph, IHttpClientFactory httpFactory, string mailbox,
        string replyTo, CancellationToken ct)
    {
        var user = "users/" + Uri.EscapeDataString(mailbox);

        // Without attachments there is nothing to split off, so the message goes in one request.
        var complete = Base64(Mime(replyTo, true));
        // The size test is on the base64 form, the one actually posted; a message over the limit
        // with no attachments is still sent whole, since drafting it would not make it smaller.
        if (complete.Length <= MaxMimeRequest || !Attachments.Any())
        {
            await graph.PostMimeAsync($"{user}/sendMail", complete, ct);
            return;
        }

        // Too large for one request: draft the message without its attachments, then add them one by one.
        var body = Base64(Mime(replyTo, false));
        // The draft is made in the mailbox, so any failure from here on must delete it.
        var res = await graph.PostMimeAsync($"{user}/messages", body, ct);
        string? draft = res.ValueKind == JsonValueKind.Object && res.TryGetProperty("id", out var id)
            ? id.GetString()
            : null;
        // Without a draft id there is nothing to attach to or clean up, so the send stops before
        // the try block.
        if (string.IsNullOrEmpty(draft))
            throw new GraphException(System.Net.HttpStatusCode.BadGateway, null,
                "Microsoft Graph made no draft for the email.");
        var message = user + "/messages/" + Uri.EscapeDataString(draft);

        try
        {
            foreach (var file in Attachments)
            {
                // The size is measured on raw bytes; for example, a 3,000,000-byte file is added
                // directly, though base64 makes it about 4,000,000 characters.
                if (file.Content.Length < MaxSmallAttachment)
                    await graph.PostAsync($"{message}/attachments", new Dictionary<string, object>
                    {
                        ["@odata.type"] = "#microsoft.graph.fileAttachment",
                        ["name"] = file.FileName,
                        ["contentType"] = file.ContentType,
                        ["contentBytes"] = Convert.ToBase64String(file.Content),
                    }, ct);
                else
                    await UploadAsync(graph, httpFactory, message, file, ct);
            }
            // Sending only after the loop means a draft missing any attachment is never sent.
            await graph.PostAsync($"{message}/send", new { }, ct);
        }
        catch
        {
            // Best effort: remove the unfinished draft. The failure that matters is the original
            // one, not the cleanup's.
            try { await graph.DeleteAsync(message, CancellationToken.None); }
            catch (Exception) { /* leaving a draft is nothing to be told about */ }
            throw;
        }
    }

    /// <summary>Graph's resumable upload, for attachments too large to add directly.</summary>
    private static async Task UploadAsync(GraphClient graph, IHttpClientFactory httpFactory, string message,
        File file, CancellationToken ct)
    {
        var res = await graph.PostAsync($"{message}/attachments/createUploadSession", new
        {
            AttachmentItem = new { attachmentType = "file", name = file.FileName, size = file.Content.Length,
                contentType = file.ContentType },
        }, ct);
        // The address must be absolute HTTPS because the upload requests go to it without the
        // Graph client.
        if (!Uri.TryCreate(res.GetProperty("uploadUrl").GetString(), UriKind.Absolute, out var url)
            || url.Scheme != Uri.UriSchemeHttps)
            throw new GraphException(System.Net.HttpStatusCode.BadGateway, null,
                "Microsoft Graph gave no usable upload address.");

        // Fragments must be a multiple of 320 KiB; ten of them stay under 4 MiB.
        const int chunk = 320 * 1024 * 10;
        // Uploads use their own named client.
        var client = httpFactory.CreateClient("graph-upload");
        // For example, a 7,000,000-byte file goes in three requests: bytes 0–3,276,799, then
        // 3,276,800–6,553,599, then the remaining 446,400.
        for (var offset = 0; offset < file.Content.Length; offset += chunk)
        {
            var count = Math.Min(chunk, file.Content.Length - offset);
            using var req = new HttpRequestMessage(HttpMethod.Put, url);
            req.Content = new ByteArrayContent(file.Content, offset, count);
            // The range end is inclusive, hence the minus one; the total length lets the service
            // tell when the upload is complete.
            req.Content.Headers.ContentRange = new ContentRangeHeaderValue(offset, offset + count - 1,
                file.Content.Length);
            req.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            // The upload URL carries its own authorisation, so no token is sent.
            using var send = await client.SendAsync(req, ct);
            // A failed fragment throws and leaves the draft for the caller's cleanup; no fragment
            // is retried.
            if (!send.IsSuccessStatusCode)
                throw new GraphException(send.StatusCode, null, "The attachment upload was refused.");
        }
    }

    public static string Base64(string mime) => Convert.ToBase64String(Encoding.UTF8.GetBytes(mime));

    private static void Part(StringBuilder mime, string boundary, string contentType, byte[] content,
        string? headers)
    {
        mime.Append($"--{boundary}\r\n");
        mime.Append("Content-Type: ").Append(contentType).Append("\r\n");
        mime.Append("Content-Transfer-Encoding: base64\r\n");
        if (headers is not null)
            mime.Append(headers);
        mime.Append("\r\n");

        // 57 bytes make exactly 76 base64 characters, the most MIME allows on a line.
        var b64 = Convert.ToBase64String(content);
        // Each step writes one 76-character line; only the last may be shorter.
        for (var i = 0; i < b64.Length; i += 76)
            mime.Append(b64, i, Math.Min(76, b64.Length - i)).Append("\r\n");
    }

    private static string Boundary() => "=_part_" + Guid.NewGuid().ToString("N");

    /// <summary>Makes the subject safe as a header value, encoding it when it is not plain ASCII.</summary>
    private static string Encoded(string value)
    {
        // Control characters, line breaks among them, would end the header early.
        var clean = new string(value.Where(c => !char.IsControl(c)).ToArray());
        // Anything outside printable ASCII turns the whole subject into one encoded word instead
        // of escaping single characters.
        if (!clean.All(c => c is >= ' ' and <= '~'))
            return "=?utf-8?B?" + Convert.ToBase64String(Encoding.UTF8.GetBytes(clean)) + "?=";
        return clean;
    }

    /// <summary>
    /// Quotes, commas, semicolons and angle brackets are removed so the value stays a single bare
    /// address rather than a list or a display name.
    /// </summary>
    private static string Address(string address)
        => new(address.Where(c => c is not ('"' or ',' or ';') and not '<' and not '>' && !char.IsControl(c))
                      .ToArray());

    /// <summary>
    /// The file name as an RFC 2231 parameter, so names outside ASCII survive.
    /// </summary>
    private static string FileNameParameter(string name)
    {
        // A stray control character would end the header line, which is how one would be
        // smuggled into the part.
        var clean = new string(name.Where(c => !char.IsControl(c)).ToArray());
        // The value is percent-encoded UTF-8, so spaces, quotes and semicolons cannot break out of
        // the parameter.
        return "filename*=utf-8''" + Uri.EscapeDataString(clean);
    }

    /// <summary>
    /// One file of the message, an inline image or an attachment, with its content.
    /// </summary>
    public sealed record File(
        Guid Id,
        MailingFileKind Kind,
        string FileName,
        string ContentType,
        byte[] Content);
}
