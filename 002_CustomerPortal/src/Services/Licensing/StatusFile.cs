using System.Buffers.Text;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace CustomerPortal.Services.Licensing;

/// <summary>One licence in the status file that must stop running here.</summary>
/// <param name="LicenseId">The licence.</param>
/// <param name="Office">The office, for the message. May be blank.</param>
/// <param name="From">The day the licence stops running.</param>
/// <param name="Reason">Why, in a sentence, for the message. May be blank.</param>
public sealed record StatusEntry(Guid LicenseId, string Office, DateOnly From, string Reason);

/// <summary>When the status file was produced, and the licences in it.</summary>
/// <param name="Issued">When the status file was produced.</param>
/// <param name="Entries">Every licence that stops running, now or later.</param>
public sealed record StatusList(DateTimeOffset Issued, IReadOnlyList<StatusEntry> Entries);

/// <summary>What one signed unlock code says: which licence it is for, and when it was issued.</summary>
/// <param name="LicenseId">The licence the code is for.</param>
/// <param name="Issued">When the code was issued. UTC.</param>
public sealed record UnlockGrant(Guid LicenseId, DateTimeOffset Issued);

/// <summary>
/// Signs and verifies the status file, the CPS1, and the unlock code, the CPU1. The part
/// that is signed is compact JSON in a fixed order; the signature is ECDSA with SHA-256,
/// 64 bytes.
///
/// The two formats:
/// <code>
/// CPS1  { "format": "CPS1", "payload": b64url(signed part), "signature": b64url(signature) }
///       signed part: { "v": 1, "type": "status", "issued": "2026-07-10T06:00:00Z",
///         "entries": [ { "licenseId", "office", "from": "2026-07-17",
///                        "reason"? }, ... ] }
///
/// CPU1  "CPU1." + b64url({ "v": 1, "type": "unlock", "licenseId", "issued" })
///             + "." + b64url(signature)
/// </code>
/// </summary>
public static class StatusFileFormat
{
    /// <summary>The name of the format, in the file.</summary>
    public const string Format = "CPS1";

    /// <summary>What comes in front of the unlock code.</summary>
    public const string UnlockPrefix = "CPU1.";

    /// <summary>More than this and reading it is refused, so no file can eat the memory.</summary>
    public const int MaxBytes = 64 * 1024;

    /// <summary>More licences in one file than this is already far more than any portal would know.</summary>
    public const int MaxEntries = 5000;

    /// <summary>The longest reason that is kept.</summary>
    public const int MaxReason = 500;

    /// <summary>The longest office name that is kept.</summary>
    public const int MaxOffice = 200;

    /// <summary>An unlock code longer than this is not one.</summary>
    private const int MaxUnlockLength = 2000;

    /// <summary>Signs a status list and returns the whole status file.</summary>
    public static string Sign(StatusList list, ECDsa privateKey)
    {
        // Property order is fixed here; the signature covers these exact bytes, so reordering or
        // renaming fields makes every existing signature fail against newly signed files.
        var payload = Payload(writer =>
        {
            writer.WriteNumber("v", 1);
            writer.WriteString("type", "status");
            writer.WriteString("issued", FormatIssued(list.Issued));
            writer.WriteStartArray("entries");
            foreach (var entry in list.Entries)
            {
                writer.WriteStartObject();
                writer.WriteString("licenseId", entry.LicenseId.ToString("D"));
                // A null office is written as an empty string, so the field is always present.
                writer.WriteString("office", entry.Office ?? "");
                writer.WriteString("from", entry.From.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
                // Reason is left out entirely when blank; Verify reads a missing reason as null.
                if (!string.IsNullOrWhiteSpace(entry.Reason))
                    writer.WriteString("reason", entry.Reason);
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
        });

        // SignData yields the fixed 64-byte r||s form by default, which CheckSignature requires on
        // the way back.
        return Envelope(payload, privateKey.SignData(payload, HashAlgorithmName.SHA256));
    }

    /// <summary>The status file: a JSON object with the format, the payload and its signature.</summary>
    public static string Envelope(byte[] payload, byte[] signature)
    {
        using var stream = new MemoryStream();
        using var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = false });
        writer.WriteStartObject();
        writer.WriteString("format", Format);
        writer.WriteString("payload", Base64Url.EncodeToString(payload));
        writer.WriteString("signature", Base64Url.EncodeToString(signature));
        writer.WriteEndObject();
        writer.Flush();

        return Encoding.UTF8.GetString(stream.ToArray());
    }

    /// <summary>One signed unlock code for one licence.</summary>
    public static string SignUnlock(UnlockGrant grant, ECDsa privateKey)
    {
        var payload = Payload(writer =>
        {
            writer.WriteNumber("v", 1);
            writer.WriteString("type", "unlock");
            writer.WriteString("licenseId", grant.LicenseId.ToString("D"));
            writer.WriteString("issued", FormatIssued(grant.Issued));
        });

        // Two base64url parts joined by '.', which cannot occur inside base64url, so the split in
        // VerifyUnlock yields exactly two parts.
        return UnlockPrefix + Base64Url.EncodeToString(payload) + "."
            + Base64Url.EncodeToString(privateKey.SignData(payload, HashAlgorithmName.SHA256));
    }

    /// <summary>The issued time, UTC, to the second.</summary>
    public static string FormatIssued(DateTimeOffset issued) =>
        issued.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);

    /// <summary>The JSON object that is signed.</summary>
    private static byte[] Payload(Action<Utf8JsonWriter> write)
    {
        using var stream = new MemoryStream();
        // Relaxed escaping keeps non-ASCII office names and reasons readable in the payload; it
        // changes the bytes, so it must match whatever signed earlier files.
        using var writer = new Utf8JsonWriter(stream, new JsonWriterOptions
        {
            Indented = false,
            // Relaxed escaping: text is written as it is.
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
        });
        writer.WriteStartObject();
        write(writer);
        writer.WriteEndObject();
        writer.Flush();
        return stream.ToArray();
    }

    /// <summary>Reads a status file and checks its signature with the key.</summary>
    /// <exception cref="FormatException">The file is not a correct status file.</exception>
    public static StatusList Verify(string content, ECDsa publicKey)
    {
        // Counts UTF-16 characters, not bytes, against the limit.
        if (content.Length > MaxBytes)
            throw new FormatException("The status file is too large.");

        string format, payload, signature;
        try
        {
            // A leading byte order mark is removed, since files saved by some editors start with
            // one and JsonDocument would reject it.
            using var document = JsonDocument.Parse(content.TrimStart('\uFEFF'));
            if (document.RootElement.ValueKind != JsonValueKind.Object)
                throw new FormatException("The status file is not a JSON object.");
            format = Text(document.RootElement, "format");
            payload = Text(document.RootElement, "payload");
            signature = Text(document.RootElement, "signature");
        }
        catch (JsonException)
        {
            throw new FormatException("The status file is not JSON.");
        }

        // A missing format arrives as null from Text and fails here with an empty name in the
        // message.
        if (format != Format)
            throw new FormatException($"The status file has format '{format}', not {Format}.");

        var bytes = Decode(payload, "payload");
        var signed = Decode(signature, "signature");
        // The signature is checked before the payload is parsed, so unsigned content never reaches
        // the entry reader.
        CheckSignature(bytes, signed, publicKey, "status file");

        try
        {
            using var document = JsonDocument.Parse(bytes);
            var root = document.RootElement;
            CheckHeader(root, "status");
            var issued = Issued(root);

            if (!root.TryGetProperty("entries", out var list) || list.ValueKind != JsonValueKind.Array)
                throw new FormatException("The status file has no entries list.");
            // The count is checked before any entry is read, so an oversized list is refused as a
            // whole.
            if (list.GetArrayLength() > MaxEntries)
                throw new FormatException("The status file has too many entries.");

            var entries = new List<StatusEntry>();
            foreach (var element in list.EnumerateArray())
            {
                if (element.ValueKind != JsonValueKind.Object)
                    throw new FormatException("An entry of the status file is not an object.");

                // Any bad entry rejects the whole file; there is no partial list.
                var licenseId = LicenseIdOf(element);
                var from = Text(element, "from");
                if (!DateOnly.TryParseExact(from, "yyyy-MM-dd",
                        CultureInfo.InvariantCulture, DateTimeStyles.None, out var moves))
                {
                    throw new FormatException($"An entry of the status file has a 'from' that is not yyyy-MM-dd: {from}");
                }

                // Office and reason are cleaned here, so a signed file still cannot put control
                // characters or overlong text into the messages.
                entries.Add(new StatusEntry(licenseId, Clean(Text(element, "office"), MaxOffice),
                    moves, Clean(Text(element, "reason"), MaxReason)));
            }

            return new StatusList(issued, entries);
        }
        catch (InvalidOperationException)
        {
            throw new FormatException("The payload of the status file has a value of the wrong kind.");
        }
        catch (JsonException)
        {
            throw new FormatException("The payload of the status file is not JSON.");
        }
    }

    /// <summary>Reads an unlock code, ignoring any whitespace in it.</summary>
    /// <returns>The grant, or in <paramref name="error"/> a sentence that explains why the code does not work.</returns>
    public static UnlockGrant VerifyUnlock(string code, ECDsa publicKey, out string error)
    {
        // Whitespace anywhere is stripped, so a code broken across lines in an email still reads.
        var flat = new string((code ?? "").Where(c => !char.IsWhiteSpace(c)).ToArray());
        // The length limit applies after whitespace is removed; a null code becomes empty and
        // fails the prefix test.
        var parts = flat.Length <= MaxUnlockLength && flat.StartsWith(UnlockPrefix, StringComparison.Ordinal)
            ? flat[UnlockPrefix.Length..].Split('.')
            : [];
        // More or fewer than two parts after the prefix means it is not an unlock code at all,
        // with its own message.
        if (parts.Length != 2)
        {
            error = "This is not an unlock code. Copy the whole code, starting with CPU1.";
            return null;
        }

        try
        {
            var payload = Decode(parts[0], "payload");
            CheckSignature(payload, Decode(parts[1], "signature"), publicKey, "unlock code");

            using var document = JsonDocument.Parse(payload);
            var root = document.RootElement;
            CheckHeader(root, "unlock");
            error = "";
            return new UnlockGrant(LicenseIdOf(root), Issued(root));
        }
        catch (Exception exception) when (exception is FormatException or JsonException or InvalidOperationException)
        {
            // One message, whatever exactly is wrong with the code.
            error = "This unlock code is not valid. Check that you copied all of it.";
            return null;
        }
    }

    /// <summary>Checks the signature with the key of the portal. <paramref name="what"/> names the code, for the sentence.</summary>
    private static void CheckSignature(byte[] payload, byte[] signature, ECDsa publicKey, string what)
    {
        if (publicKey == null)
            throw new FormatException("This portal has no public key to check the " + what + ".");
        // Only the 64-byte IEEE P1363 form is accepted; a DER-encoded signature fails here even if
        // it would verify.
        if (signature.Length != 64 || !publicKey.VerifyData(payload, signature,
                HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
        {
            throw new FormatException("The signature of the " + what + " is not valid.");
        }
    }

    /// <summary>Checks the version and the type of a payload.</summary>
    private static void CheckHeader(JsonElement root, string type)
    {
        if (root.ValueKind != JsonValueKind.Object)
            throw new FormatException("The payload is not a JSON object.");
        // The version must be the integer 1; 1.0 or "1" fail.
        if (!root.TryGetProperty("v", out var version) || version.ValueKind != JsonValueKind.Number
            || !version.TryGetInt32(out var number) || number != 1)
        {
            throw new FormatException("The payload is not version 1.");
        }
        if (Text(root, "type") != type)
            throw new FormatException("The payload is not of type '" + type + "'.");
    }

    private static DateTimeOffset Issued(JsonElement root)
    {
        var text = Text(root, "issued");
        // Both forms need the literal Z; offsets such as +02:00 are refused. Up to seven fraction
        // digits are accepted, though signing writes none.
        if (!DateTimeOffset.TryParseExact(text, ["yyyy-MM-dd'T'HH:mm:ss'Z'", "yyyy-MM-dd'T'HH:mm:ss.FFFFFFF'Z'"],
                CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var issued))
        {
            throw new FormatException("The payload has an 'issued' that is not UTC ISO 8601 (yyyy-MM-ddTHH:mm:ssZ): " + text);
        }
        return issued;
    }

    private static Guid LicenseIdOf(JsonElement e)
    {
        var text = Text(e, "licenseId");
        // The empty GUID is refused as well as text that does not parse.
        return Guid.TryParse(text, out var licenseId) && licenseId != Guid.Empty
            ? licenseId
            : throw new FormatException("The payload has a licenseId that is not a licence ID: " + text);
    }

    /// <summary>
    /// Returns null for a missing field or one that is not a string, so callers treat both alike.
    /// </summary>
    private static string Text(JsonElement e, string name) =>
        e.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    private static byte[] Decode(string text, string what)
    {
        byte[] bytes;
        try
        {
            // Trailing '=' padding is stripped, so padded base64 from other tools decodes too.
            bytes = Base64Url.DecodeFromChars((text ?? "").TrimEnd('='));
        }
        catch (FormatException)
        {
            throw new FormatException("The " + what + " is not base64url.");
        }

        // An empty part is refused here rather than passed on to the signature check or the JSON
        // parser.
        if (bytes.Length == 0)
            throw new FormatException("The " + what + " is empty.");

        return bytes;
    }

    private static string Clean(string value, int max)
    {
        // No control characters, and not too long.
        var text = new string((value ?? "").Where(c => !char.IsControl(c)).ToArray()).Trim();
        // Blank after cleaning becomes null; longer text is cut to max characters, e.g. 600
        // characters of reason keep the first 500.
        return text is "" ? null : text.Length <= max ? text : text[..max];
    }
}
