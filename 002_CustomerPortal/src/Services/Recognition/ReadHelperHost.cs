using System.Text.Json;

namespace CustomerPortal.Services.Recognition;

/// <summary>The separate reader's own side (<c>read-helper</c>): it reads request frames from
/// stdin, does the file step in this process and writes one reply frame per request to stdout,
/// until stdin ends. <see cref="ReadHelperPool"/> starts it and talks to it.</summary>
public static class ReadHelperHost
{
    public const string Verb = "read-helper";

    public static bool IsCommand(string[] args) => args.Length > 0 && args[0] == Verb;

    /// <summary>The number of pages of a PDF; throws <see cref="UnreadableFileException"/> when it
    /// does not open.</summary>
    public static int? PdfPageCount(byte[] content)
    {
        try
        {
            using var document = UglyToad.PdfPig.PdfDocument.Open(content);
            return document.NumberOfPages;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            throw new UnreadableFileException(ex is UglyToad.PdfPig.Exceptions.PdfDocumentEncryptedException ? "protected" : "unreadable",
                "The PDF could not be opened.");
        }
    }

    /// <summary>Runs the reader loop; the exit code is 0 when stdin ended.</summary>
    public static async Task<int> RunAsync(string[] args)
    {
        IOcrEngine ocr = OperatingSystem.IsWindowsVersionAtLeast(10, 0, 19041)
            ? new WindowsOcrEngine([])
            : new UnavailableOcrEngine();
        var extractor = new TextExtractor(ocr);
        using var input = Console.OpenStandardInput();
        using var output = Console.OpenStandardOutput();
        while (await ReadFrames.ReadAsync<ReadRequest>(input, CancellationToken.None) is { } frame)
        {
            var (request, payload) = frame;
            ReadReply reply;
            byte[] document = [];
            try
            {
                object? result = request.Op switch
                {
                    "ping" => true,
                    "extract" => await extractor.ExtractAsync(request.FileName ?? "", payload, CancellationToken.None),
                    "pdf-page-count" => PdfPageCount(payload),
                    "office-pages" => (document = OfficeReading.ForPages(request.FileName ?? "", payload)) is not null,
                    _ => throw new InvalidOperationException("Unknown request " + request.Op),
                };
                reply = new ReadReply(Result: JsonSerializer.SerializeToElement(result, ReadFrames.Json));
            }
            catch (UnreadableFileException ex) { reply = new ReadReply("unreadable", ex.ReasonCode, ex.Message); }
            catch (OcrUnavailableException ex) { reply = new ReadReply("ocr-unavailable", null, ex.Message); }
            catch (OutOfMemoryException) { reply = new ReadReply("out-of-memory"); document = []; }
            catch (Exception ex) { reply = new ReadReply("failed", null, ex.GetType().Name + ": " + ex.Message); }
            await ReadFrames.WriteAsync(output, reply, document, CancellationToken.None);
        }
        return 0;
    }
}
