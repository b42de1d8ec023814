using System.Text.Json;
using System.Text.RegularExpressions;
using CustomerPortal.Data;
using CustomerPortal.Services.Recognition;
using CustomerPortal.Services.Companies;
using CustomerPortal.Services.M365;
using CustomerPortal.Services.VirusScan;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using UglyToad.PdfPig.Content;

namespace CustomerPortal.Services.Persons;

public partial class KvkExtractImport(
	AppDbContext db,
	PersonService persons,
	CompanyGroups groups,
	KvkExtractDetails details,
	CompanyCreation creation,
	AuditLog audit,
	Notifier notifier,
	IOcrEngine ocr,
	GraphConnector connector,
	SharePointFiles files,
	IDataProtectionProvider protection,
	TimeProvider clock,
	ILogger<KvkExtractImport> logger,
	IStringLocalizer<SharedResource> L,
	LearnedLayoutService layouts,
	CompanyDataService companyData,
	StructureGuard guard,
	UploadScan scan)
{
	public const string ChoiceNew = "new";
	public const string ChoiceSkip = "skip";
	public const string ChoiceReplace = "replace:";

	/// <summary>
	/// This is 15 MiB, or 15,728,640 bytes, which is the 15 shown in the size messages.
	/// </summary>
	public const long MaxBytes = 15L * 1024 * 1024;

	public const string PricesCheckedOn = "2026-10-11";
	public const string OrderUrl = "https://www.kvk.nl/producten-bestellen/uittreksel-handelsregister-kamer-van-koophandel/";
	public const string PricesUrl = "https://www.kvk.nl/tarieven/";

    /// <summary>The company's SharePoint folder, where KVK sends its extracts, that the extract is
    /// saved into after it is read, so later checks need not fetch it from KVK again.</summary>
    public const string SharePointFolderName = "KVK";
	private const int MaxPages = 10;
	private const int MinCharsPerTextPage = 20;

	/// <summary>
	/// The purpose string separates these seals from every other use of Data Protection. Changing
	/// it makes every outstanding seal unreadable.
	/// </summary>
	private ITimeLimitedDataProtector Protector => protection.CreateProtector("CustomerPortal.KvkExtract.v1").ToTimeLimitedDataProtector();

	/// <summary>
	/// Reads an extract and returns the preview, or the message to show when it could not be read.
	/// Where asked, the file is saved in the company's SharePoint folder as well.
	/// </summary>
	public async Task<ReadResult> ReadAsync(Guid customerId, IFormFile file, bool saveToSharePoint, CancellationToken ct = default)
	{
		var (problem, extension, content) = await FileAsync(file, ct);
		if (problem is not null) return new ReadResult(problem, null, null);

		var (failure, extract) = await ParseAsync(extension, content, ct);
		if (failure is not null) return new ReadResult(failure, null, null);

		// The file is saved before the preview is built. A save problem comes back as a notice,
		// never as a failure.
		var notice = saveToSharePoint ? await SaveToSharePointAsync(customerId, extract!, extension, content, ct) : null;

		var preview = await PreviewAsync(customerId!, extract!, Seal(customerId, extract!), ct);
		return new ReadResult(null, preview, notice);
	}

	/// <summary>
	/// Reads an extract that is already in the company's SharePoint folder, the extracts KVK sends
	/// itself: fetched back by its drive item id, which is kept against the file.
	/// </summary>
	public async Task<ReadResult> ReadUploadAsync(Guid customerId, Guid uploadId, CancellationToken ct = default)
	{
		var upload = await db.Uploads.AsNoTracking()
			.SingleOrDefaultAsync(u => u.Id == uploadId && u.CustomerId == customerId, ct);
		if (upload is null)
			return new ReadResult(L["This uploaded file was not found among the company's files."]);

		// The type and size are checked against the stored record before anything is fetched, so a
		// file that would be refused is never downloaded.
		var extension = Path.GetExtension(upload.FileName).ToLowerInvariant();
		if (!Extensions.Contains(extension))
			return new ReadResult(L["Upload the extract as a PDF, or a photo or scan of it (JPEG, PNG, TIFF)."]);
		if (upload.SizeBytes > MaxBytes)
			return new ReadResult(L["The file is larger than {0} MB.", 15]);

		byte[] content;
		try
		{
			// A company with no drive of its own falls back to the connection's default drive.
			var driveId = await db.Customers.AsNoTracking().Where(c => c.Id == customerId)
				.Select(c => c.SharePointDriveId).SingleOrDefaultAsync(ct);
			var connection = await connector.ConnectAsync(ct);
			var bytes = await connection.Graph.GetBytesAsync(
				$"drives/{driveId ?? connection.DriveId}/items/{upload.SharePointItemId}/content", (int)MaxBytes, ct);
			if (bytes is null)
				return new ReadResult(L["The file is larger than {0} MB.", 15]);
			content = bytes.Value.Content;
		}
		catch (Exception e) when (e is GraphNotReadyException or GraphException or HttpRequestException
			or System.Text.Json.JsonException or InvalidOperationException
			|| e is OperationCanceledException && !ct.IsCancellationRequested)
		{
			logger.LogWarning(e, "Upload {UploadId} of {CustomerId} not fetched from SharePoint: {Message}", uploadId, customerId, e.Message);
			return new ReadResult(L["The file could not be fetched from SharePoint. Try again later, or download it and upload it here."]);
		}

		var (failure, extract) = await ParseAsync(extension, content, ct);
		if (failure is not null)
			return new ReadResult(failure);

		var preview = await PreviewAsync(customerId!, extract!, Seal(customerId, extract!), ct);
		return new ReadResult(null, preview, L["Read from {0}, uploaded on {1}.", upload.FileName, upload.CompletedAt.ToString("d", System.Globalization.CultureInfo.CurrentCulture)]);
	}

	/// <summary>Reads an uploaded extract for a company that is yet to be created, with the read
	/// sealed without a company.</summary>
	public async Task<(string? Failure, KvkExtract? Extract, string? Payload)> ReadNewAsync(IFormFile file, CancellationToken ct = default)
	{
		var (problem, name, content) = await FileAsync(file, ct);
		if (problem is not null) return (problem, null, null);
		var (failure, extract) = await ParseAsync(name, content, ct);
		// The read is sealed to Guid.Empty because the company has no id yet. ResealForNew moves
		// it to the real id once the company exists.
		return failure is not null ? (failure, null, null) : (null, extract, Seal(Guid.Empty, extract!));
	}

	/// <summary>Seals a read for a company that is yet to be created.</summary>
	public string SealNew(KvkExtract extract) => Seal(Guid.Empty, extract);

	/// <summary>The preview of an extract for a company, with the read sealed for that company.</summary>
	public Task<ExtractPreview> PreviewForAsync(Guid customerId, KvkExtract extract, CancellationToken ct = default) =>
		PreviewAsync(customerId, extract, Seal(customerId, extract), ct);

	/// <summary>A read that was not stored, carried back on the create form, still unstored.</summary>
	public KvkExtract? NewExtract(string payload) => Unprotect(Guid.Empty, payload);

	/// <summary>
	/// The read held for a company to be created, which has no id yet, sealed again for the company
	/// that was created from it.
	/// </summary>
	public string? ResealForNew(string payload, Guid customerId)
	{
		// This returns null when the seal has expired or was not made for a new company.
		var extract = Unprotect(Guid.Empty, payload);
		return extract is null ? null : Seal(customerId, extract);
	}

	/// <summary>The table of an extract that was pasted in, or typed, where there is no file, and no
	/// read to retain alongside the people it names.</summary>
	public async Task<ExtractPreview?> PreviewFromTextAsync(Guid customerId, string? text, CancellationToken ct = default)
	{
		if (string.IsNullOrWhiteSpace(text)) return null;

		var extract = KvkExtractParser.Parse(text);
		// Pasted text is subject to the same acceptance rule as a file read.
		return extract.LooksLikeExtract || extract.Entries.Count > 0
			? await PreviewAsync(customerId, extract, Seal(customerId, extract), ct) : null;
	}

	/// <summary>Takes the file off the form and checks it is one to read: the right size and type.</summary>
	private async Task<(string? Problem, string? Extension, byte[]? Content)> FileAsync(IFormFile? file, CancellationToken ct)
	{
		// An empty upload is treated as no file chosen.
		if (file is null || file.Length == 0)
			return (L["Choose the extract (a PDF, or a photo or scan of it)."], null, null);
		if (file.Length > MaxBytes)
			return (L["The file is larger than {0} MB.", 15], null, null);

		var extension = Path.GetExtension(file.FileName).ToLowerInvariant();
		if (!Extensions.Contains(extension))
			return (L["Upload the extract as a PDF, or a photo or scan of it (JPEG, PNG, TIFF)."], null, null);

		using var memory = new MemoryStream();
		await file.CopyToAsync(memory, ct);
		var content = memory.ToArray();
		// The bytes that are scanned are the same bytes that are later parsed and saved.
		var scanned = await scan.CheckBytesAsync(content,
			new ScanSubject("staff", Path.GetFileName(file.FileName), null, null, null), ct);
		return scanned.Allowed ? (null, extension, content) : (scanned.Message, null, null);
	}

	/// <summary>The text of the file through the portal's text extractor; a picture that needs OCR on a
	/// server without it throws <see cref="OcrUnavailableException"/>.</summary>
	private async Task<string> ReadTextAsync(string extension, byte[] content, CancellationToken ct)
	{
		var read = await new TextExtractor(ocr).ExtractAsync("extract" + extension, content, ct);
		if (read.OcrUnavailable && string.IsNullOrWhiteSpace(read.Text))
			throw new OcrUnavailableException("OCR is not available on this server.");
		return read.Text;
	}

	/// <summary>Reads the text out of the file and gathers what is in it. The failure, if there is one,
	/// is what to show.</summary>
	private async Task<(string? Failure, KvkExtract? Extract)> ParseAsync(string extension, byte[] content, CancellationToken ct)
	{
		string text;
		try
		{
			text = await ReadTextAsync(extension, content, ct);
		}
		catch (OcrUnavailableException)
		{
			return (L["This file is a scan or a photo, and this server can't read text from pictures (OCR). Upload the PDF you received from KVK."], null);
		}
		catch (UnreadableFileException e)
		{
			return (e.ReasonCode == "protected" ? L["The PDF is protected with a password."] : L["The file could not be read."], null);
		}

		// Where the layout is taught, its blocks are used in place of the reading order.
		var extract = await WithTaughtBlocksAsync(KvkExtractParser.Parse(text), text, extension, content, ct);
		// A read is accepted when it either looks like an extract or names at least one person.
		// Only when both fail is the file refused.
		return !extract.LooksLikeExtract && extract.Entries.Count == 0
			? (L["This doesn't look like a KVK extract: no company or people were found in it."], null)
			: (null, extract);
	}

	/// <summary>Replaces the reading of an extract with its taught blocks, where the layout is taught.</summary>
	private async Task<KvkExtract> WithTaughtBlocksAsync(KvkExtract extract, string text, string extension, byte[] content, CancellationToken ct)
	{
		// Only a PDF's own text carries the word boxes a taught layout is matched against.
		var geometry = extension != ".pdf" ? null : WordBoxes.FromPdf(content);
		// A PDF with no word boxes, such as a scanned PDF, keeps the plain reading order.
		if (geometry is null || geometry.Count == 0 || geometry.All(p => p.Words.Count == 0))
			return extract;

		var extracted = new ExtractedText(text, "pdf-text", geometry.Count, false, null, false, null, geometry);
		var learned = await layouts.MatchAsync(extracted, DocumentContext.None, ct);

		// Taught blocks replace the reading only when the match returned at least one block. The
		// flag passes on whether the matched template is a variant.
		return learned?.Read?.Blocks is { Count: > 0 } blocks
			? extract.WithBlocks(blocks, learned.Template.Variant is not null)
			: extract;
	}

	/// <summary>Seals a read for the company it belongs to, for four hours.</summary>
	private string Seal(Guid customerId, KvkExtract extract) =>
		Protector.Protect(JsonSerializer.Serialize(new Payload(customerId, extract)), TimeSpan.FromHours(4));

	/// <summary>The preview of a sealed read, or nothing where the seal is not the company's or has expired.</summary>
	public async Task<ExtractPreview?> PreviewAsync(Guid customerId, string payload, CancellationToken ct = default)
	{
		var extract = Unprotect(customerId, payload);
		return extract is null ? null : await PreviewAsync(customerId, extract, payload, ct);
	}

	/// <summary>Opens a sealed read, as long as it was sealed for the given company.</summary>
	private KvkExtract? Unprotect(Guid customerId, string? payload)
	{
		if (string.IsNullOrEmpty(payload)) return null;

		try
		{
			var unsealed = JsonSerializer.Deserialize<Payload>(Protector.Unprotect(payload));
			// A read opens only for the company it was sealed for. Reads for a company not yet
			// created are sealed with Guid.Empty and must be opened with it, so a sealed read
			// cannot be moved to another company.
			return unsealed is not null && unsealed.CustomerId == customerId ? unsealed.Extract : null;
		}
		catch (Exception e) when (e is System.Security.Cryptography.CryptographicException or System.Text.Json.JsonException or FormatException)
		{
			return null;
		}
	}

	/// <summary>The text of a PDF page, its words gathered into lines from top to bottom, each line
	/// read from left to right.</summary>
	private static string PageLines(Page page)
	{
		var lines = new List<(double Bottom, double Height, List<Word> Words)>();
		// PDF coordinates grow upwards, so sorting by descending bottom reads the page from top to
		// bottom. Lines are kept in the order they are first met.
		foreach (var word in page.GetWords().OrderByDescending(w => w.BoundingBox.Bottom).ThenBy(w => w.BoundingBox.Left))
		{
			// A floor of 1 keeps zero-height words from getting a zero tolerance, which would
			// leave each of them on a line of its own.
			var height = Math.Max(word.BoundingBox.Height, 1d);
			// A word joins the first line whose bottom lies within half the taller of the two
			// heights. With heights 10 and 8, bottoms 700 and 696 differ by 4, under 5, so they
			// share a line. Bottoms 700 and 694 differ by 6, so the second word starts a new line.
			var index = lines.FindIndex(l => Math.Abs(l.Bottom - word.BoundingBox.Bottom) < Math.Max(l.Height, height) * 0.5);
			if (index < 0)
				lines.Add((word.BoundingBox.Bottom, height, new List<Word> { word }));
			else
				lines[index].Words.Add(word);
		}

		// Words are sorted by left edge again, because a word that joins an earlier line can sit
		// to the left of words already on it.
		return string.Join("\n", lines.Select(l => string.Join(" ", l.Words.OrderBy(w => w.BoundingBox.Left).Select(w => w.Text))));
	}

	/// <summary>Saves an extract in the company's SharePoint folder, so that it need not be fetched
	/// from KVK again.</summary>
	private async Task<string?> SaveToSharePointAsync(Guid customerId, KvkExtract extract, string extension, byte[] content, CancellationToken ct)
	{
		// An empty KVK number would leave two spaces in the name, and this pass collapses them
		// into one.
		var name = $"KVK-uittreksel {extract.KvkNumber} {DateOnly.FromDateTime(clock.GetUtcNow().UtcDateTime):yyyy-MM-dd}{extension}".Replace("  ", " ");
		try
		{
			var connection = await connector.ConnectAsync(ct);
			var folder = await files.SubfolderAsync(connection, customerId, SharePointFolderName, ct);
			var saved = await files.UploadAsync(connection, folder, name, content, ct);

			// The audit entry is added only after the upload succeeded, and it is persisted by the
			// SaveChanges that follows.
			audit.Add("persons.kvk_extract_saved", customerId, nameof(Customer), customerId.ToString(),
				new { Folder = SharePointFolderName, saved.Name, extract.KvkNumber });
			await db.SaveChangesAsync(ct);

			return L["The extract was saved in the company's SharePoint folder as {0}/{1}.", SharePointFolderName, saved.Name];
		}
		catch (Exception e) when (e is GraphNotReadyException or GraphException or HttpRequestException or System.Text.Json.JsonException
			or InvalidOperationException || e is OperationCanceledException && !ct.IsCancellationRequested)
		{
			logger.LogWarning(e, "KVK extract for {CustomerId} not saved in SharePoint: {Message}", customerId, e.Message);
			return L["The extract could not be saved in SharePoint; it was read anyway. Save it yourself if you need it."];
		}
	}

	/// <summary>
	/// How a person in the extract is stored: the role, and the share of the capital where the
	/// extract settles it; @see KvkExtractParser.
	/// </summary>
	public static (CompanyRole Role, decimal? CapitalOwnership) RoleFor(ExtractRole role) => role switch
	{
		ExtractRole.Owner => (CompanyRole.Owner, 100m),
		ExtractRole.Director => (CompanyRole.Director, null),
		ExtractRole.SoleShareholder => (CompanyRole.Shareholder, 100m),
		ExtractRole.Shareholder => (CompanyRole.Shareholder, null),
		ExtractRole.AuthorisedSignatory => (CompanyRole.AuthorisedSignatory, null),
		ExtractRole.SupervisoryDirector => (CompanyRole.SupervisoryDirector, null),
		ExtractRole.Partner => (CompanyRole.Partner, null),
		ExtractRole.LimitedPartner => (CompanyRole.LimitedPartner, null),
		_ => (CompanyRole.Contact, null)
	};

	private static bool IsShareholder(ExtractRole role) => role is ExtractRole.SoleShareholder or ExtractRole.Shareholder;

	/// <summary>The legal form a name shows: a B.V., N.V., SE or STAK; unknown where the name
	/// shows none.</summary>
	public static LegalForm FormOfName(string name) =>
		Regex.IsMatch(name, @"(?i)\bB\.?\s?V\.?(?=$|[\s,)])") ? LegalForm.PrivateLimitedCompany
		: Regex.IsMatch(name, @"(?i)\bN\.?\s?V\.?(?=$|[\s,)])") ? LegalForm.PublicLimitedCompany
		: Regex.IsMatch(name, @"\bS\.?E\.?$") ? LegalForm.EuropeanCompany
		: CompanyStructure.IsStakName(name) ? LegalForm.StichtingAdministratiekantoor
		: LegalForm.Unknown;
}
