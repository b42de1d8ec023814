/*
 * Builds a one-page test PDF in memory and returns its bytes. The Dutch and English text is laid
 * out through a PdfTextWriter wrapped around a fresh PdfDocument, with a title, the issuer, a
 * rule, an explanation, the creation time and checking steps. The writer is finished before the
 * document is saved.
 */
using System.Globalization;
using CustomerPortal.Services.Pdf;
using PdfSharp.Pdf;

namespace CustomerPortal.Services.Signing;

/// <summary>
/// A one-page PDF for testing the seal: it needs no request, and no customer data. It tells the reader how to
/// check the seal in Adobe Acrobat Reader.
/// </summary>
public static class SampleSealDocument
{
	public const string FileName = "proef-ondertekening.pdf";

	public static byte[] Create(string issuedBy, DateTimeOffset at)
	{
		using var document = new PdfDocument();
		document.Info.Title = "Proef-ondertekening / Test signature";
		var pdf = new PdfTextWriter(document);

		pdf.Line("Proef-ondertekening / Test signature", PdfFont.Bold, 16, gapAfter: 6);
		pdf.Line(issuedBy, PdfFont.Regular, 10, gapAfter: 4);
		pdf.Rule();

		pdf.Value("Dit document is alleen gemaakt om de verzegeling van het portaal te controleren. Het bevat geen klantgegevens.");
		pdf.Value("This document was made only to check the portal's seal. It contains no customer data.");
		pdf.Gap(6);

		pdf.Label("Gemaakt / Made");
		// Uses the UTC instant and the invariant culture, so the server's offset and culture don't
		// change the text. For example, 14:00 at +02:00 prints as 12:00:00 UTC.
		pdf.Value(at.UtcDateTime.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + " UTC");
		pdf.Gap(6);

		pdf.Line("Zo controleert u het / How to check", PdfFont.Bold, 12, gapAfter: 4);
		pdf.Value("1. Open dit bestand in Adobe Acrobat Reader (niet in de browser).");
		pdf.Value("2. Bovenaan staat een balk. Groen met \"Ondertekend en alle handtekeningen zijn geldig\": het certificaat wordt vertrouwd.");
		pdf.Value("3. Klik op Handtekeningvenster voor de details: wie heeft verzegeld, of er een tijdstempel is, en of het een gekwalificeerd zegel is.");
		pdf.Value("Geel of rood? Lees de uitleg bij Instellingen > Ondertekenen in het portaal.");
		pdf.Gap(4);
		pdf.Value("Open this file in Adobe Acrobat Reader. A green bar means the certificate is trusted; the Signature panel shows the details.", size: 9);
		pdf.Finish();

		using var stream = new MemoryStream();
		// closeStream: false leaves the stream to its own using. ToArray then copies the whole
		// saved file.
		document.Save(stream, closeStream: false);
		return stream.ToArray();
	}
}
