using System.IO;
using System.Security.Cryptography;
using PdfSharp.Pdf.IO;

namespace CustomerPortal.Services.Signing;

/// <summary>Small structural checks on an uploaded PDF, and the small file-name clean-up the rest relies on.</summary>
public static class PdfInspection
{
	/// <summary>Hard ceiling on one PDF.</summary>
	public const long MaxBytes = 25L * 1024 * 1024;

	/// <summary>
	/// Looks at the file's structure without rendering it: the begin-of-file marker and the page count.
	/// A PDF that is password-protected, encrypted, truncated or corrupt has no page count, so this is
	/// also what catches those.
	/// </summary>
	public static PdfCheck Check(byte[] content)
	{
		if (content.Length == 0)
		{
			return PdfCheck.Fail("The file is empty.");
		}

		if (content.Length > MaxBytes)
		{
			return PdfCheck.Fail("The PDF is larger than 25 MB.");
		}

		if (!content.AsSpan().StartsWith("%PDF-"u8))
		{
			return PdfCheck.Fail("This is not a PDF file. Only PDF files can be signed.");
		}

		// Encryption is checked before the PDF is opened, so a protected file gets its own message
		// and not the generic "damaged" one that a failed open would give.
		if (IsEncrypted(content))
		{
			return PdfCheck.Fail("This PDF is protected with a password or encryption. Save it without protection and try again.");
		}

		int pageCount;
		try
		{
			// Import mode reads the catalogue without rebuilding the file, so a damaged PDF fails here
			// and not somewhere later.
			using var stream = new MemoryStream(content, writable: false);
			using var document = PdfReader.Open(stream, PdfDocumentOpenMode.Import);
			pageCount = document.PageCount;
		}
		catch (Exception ex) when (ex is not OutOfMemoryException)
		{
			// Every read failure except running out of memory gets this one message. An
			// OutOfMemoryException still propagates to the caller.
			return PdfCheck.Fail("The portal can't read this PDF. It may be damaged. Save it again as PDF and try again.");
		}

		// A file that opens but has zero pages still fails. Only a passing check carries the page
		// count and the hash.
		return pageCount < 1
			? PdfCheck.Fail("This PDF has no pages.")
			: new PdfCheck(true, pageCount, Sha256(content), null);
	}

	/// <summary>Lower-case hex with no separators.</summary>
	public static string Sha256(byte[] content) => Convert.ToHexStringLower(SHA256.HashData(content));

	/// <summary>
	/// An encrypted PDF is stored with an /Encrypt entry, so a byte search for it finds one.
	/// </summary>
	private static bool IsEncrypted(byte[] content) => content.AsSpan().IndexOf("/Encrypt"u8) >= 0;

	/// <summary>
	/// Makes a PDF file name safe for a download: drops any path, turns control and reserved characters into
	/// spaces, collapses runs of spaces, trims dots and spaces and makes sure the name ends in .pdf.
	/// An empty name becomes "document.pdf" and a name longer than 200 characters is cut.
	/// </summary>
	public static string CleanFileName(string? name)
	{
		var basename = Path.GetFileName(name ?? "") ?? "";
		var replaced = new System.Text.StringBuilder();
		foreach (var c in basename)
		{
			// '#', '%', '&', '~' and braces are turned into spaces along with the characters
			// Windows reserves.
			replaced.Append(char.IsControl(c) || "\"*:<>?/\\|#%~&{}".Contains(c) ? ' ' : c);
		}

		// Splitting on spaces with RemoveEmptyEntries collapses runs, so "a   b" becomes "a b".
		// Trimming dots means a name such as "report." does not end up as "report..pdf".
		var collapsed = string.Join(' ', replaced.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries)).Trim('.', ' ');

		if (!collapsed.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
		{
			// Only a name with nothing left becomes "document.pdf". Any other extension is kept,
			// so "report.docx" becomes "report.docx.pdf".
			collapsed = (collapsed.Length == 0 ? "document" : collapsed) + ".pdf";
		}

		if (collapsed.Length > 200)
		{
			// 196 characters plus ".pdf" is at most 200. Trimming trailing dots and spaces after
			// the cut can make the name shorter still.
			return collapsed[..196].TrimEnd('.', ' ') + ".pdf";
		}

		return collapsed;
	}
}
