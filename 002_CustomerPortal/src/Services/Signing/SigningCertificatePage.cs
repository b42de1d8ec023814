/*
 * Appends the bilingual signing statement to an existing PDF and returns the result as new bytes.
 * The input bytes are opened with PdfSharp in modify mode, and a PdfTextWriter writes onto that
 * document in a fixed order: the heading, the document details, one numbered block per signer, the
 * seal text and the legal note. The modified document is then saved to a fresh array. Every
 * timestamp goes through Time, so all times print in UTC in one format.
 */
using System.Globalization;
using CustomerPortal.Services.Pdf;
using PdfSharp.Pdf.IO;

namespace CustomerPortal.Services.Signing;

/// <summary>Builds the bilingual Dutch/English signing certificate page of a signed PDF.</summary>
public static class SigningCertificatePage
{
    public const string Heading = "Ondertekeningsverklaring / Signing certificate";

    /// <summary>Appends the signing statement to the end of the PDF.</summary>
    public static byte[] Append(byte[] pdf, SigningStatement statement)
    {
        // The source stream is read-only, so the caller's array is never changed; the sealed
        // output is always a separate array.
        using var source = new MemoryStream(pdf, writable: false);
        using var document = PdfReader.Open(source, PdfDocumentOpenMode.Modify);
        var writer = new PdfTextWriter(document);

        writer.Line(Heading, PdfFont.Bold, 16, 6);
        writer.Line(statement.IssuedBy, PdfFont.Regular, 10, 4);
        writer.Rule();

        writer.Label("Document");
        writer.Value(statement.Title, false, 10);
        writer.Label("Bestand / File");
        writer.Value(statement.FileName + " (" + statement.PageCount.ToString(CultureInfo.InvariantCulture)
            + " pagina's / pages, zonder deze verklaring / not counting this certificate)", false, 10);
        writer.Label("SHA-256 van het origineel / SHA-256 of the original");
        writer.Value(statement.OriginalSha256, true, 10);
        writer.Label("Verzoek / Request");
        writer.Value($"{statement.RequestId}, verstuurd door / sent by {statement.SentBy}, {Time(statement.SentAt)}", false, 10);
        writer.Gap(6);

        writer.Line("Ondertekenaars / Signers", PdfFont.Bold, 12, 4);
        writer.Rule();
        // Numbering starts at 1 and uses post-increment, so the first signer prints as "1. Name"
        // and the second as "2. Name".
        var signerNumber = 1;
        foreach (var s in statement.Signers)
        {
            // Five matches the lines that follow for each signer: the bold name line plus four
            // Value lines.
            writer.KeepTogether(5); // keep a signer's lines on one page
            writer.Line($"{signerNumber++}. {s.TypedName}", PdfFont.Bold, 10, 2);
            writer.Value($"Account: {s.AccountName} <{s.Email}>", false, 10);
            // A signer with a null Ip shows "-" rather than an empty field.
            writer.Value("Ondertekend / Signed: " + Time(s.SignedAt) + "; IP-adres / IP address: " + (s.Ip ?? "-"), false, 10);
            writer.Value("Methode / Method: wachtwoord + code uit authenticator-app / password + authenticator app code", false, 10);
            writer.Value(s.HashMatched
                ? "Ondertekend document gelijk aan het origineel (SHA-256) / Signed document identical to the original (SHA-256)"
                : "Let op: SHA-256 bij ondertekening wijkt af / Note: SHA-256 at signing differs", false, 10);
            writer.Gap(6);
        }

        writer.KeepTogether(14);
        writer.Line("Verzegeling / Seal", PdfFont.Bold, 12, 4);
        writer.Rule();
        writer.Value(statement.Seal, false, 10);
        writer.Value("Na ondertekening is dit bestand digitaal verzegeld. Elke latere wijziging maakt de verzegeling ongeldig; uw PDF-lezer toont dat bij de handtekening.", false, 10);
        writer.Value("After signing, this file was sealed with a digital signature. Any later change invalidates the seal; your PDF reader shows this with the signature.", false, 10);

        writer.Gap(6);
        writer.Value("Juridisch kader / Legal framework: eIDAS-verordening (EU) nr. 910/2014, art. 25 en 26; Burgerlijk Wetboek art. 3:15a. Elektronische handtekening; geen gekwalificeerde elektronische handtekening. / Electronic signature under eIDAS Regulation (EU) No 910/2014, art. 25 and 26; Dutch Civil Code art. 3:15a. Not a qualified electronic signature.", false, 8);
        writer.Finish();

        using var output = new MemoryStream();
        document.Save(output, closeStream: false);
        return output.ToArray();
    }

    /// <summary>
    /// Converts to UTC before formatting. For example, 14:30:05 at +02:00 prints as 12:30:05 UTC.
    /// The invariant culture keeps the 24-hour layout the same on any server locale.
    /// </summary>
    private static string Time(DateTimeOffset at) => at.UtcDateTime.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + " UTC";
}
