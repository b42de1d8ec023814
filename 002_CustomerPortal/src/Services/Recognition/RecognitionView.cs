using System.Globalization;
using System.Text.Json;
using CustomerPortal.Data;
using CustomerPortal.Services.Localization;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;

namespace CustomerPortal.Services.Recognition;

/// What the pages show about an upload's reading: the projection they load, and the words for its
/// status, its reasons and the facts read from it, in the language of the page.
public static class RecognitionView
{
    /// <summary>
    /// The fields of a reading that the pages use, as one expression. EF Core can then turn it into
    /// SQL, and LoadAsync and FindAsync select the same columns.
    /// </summary>
    public static readonly System.Linq.Expressions.Expression<Func<DocumentRecognition, RecognitionInfo>> Projection =
        r => new RecognitionInfo(
            r.Id, r.UploadId, r.CustomerId, r.Status, r.ReasonCode, r.Attempts, r.NextAttemptAt,
            r.SuggestedRequestId,
            r.SuggestedTitle,
            r.Confidence, r.DetectedYear, r.DetectedPeriod,
            r.ConfirmedRequestId, r.ConfirmedAt, r.ConfirmedByName,
            r.DocumentType, r.TypeConfidence, r.TypeReasonsJson, r.FactsJson,
            r.Method, r.Pages, r.TextLength, r.Sensitive,
            r.PagesJson, r.TextRemovedAt,
            r.FileName, r.RereadChangedAt);

    /// <summary>
    /// Waiting and Reading are the only statuses still in progress. Every other status is final
    /// until someone tries again.
    /// </summary>
    public static bool IsActive(RecognitionStatus status) => status is RecognitionStatus.Waiting or RecognitionStatus.Reading;

    /// <summary>
    /// Any status not named here, including one added later, reads as "Failed".
    /// </summary>
    public static string Label(RecognitionStatus status, IStringLocalizer L) => status switch
    {
        RecognitionStatus.Waiting => L["Waiting to be read"],
        RecognitionStatus.Reading => L["Reading"],
        RecognitionStatus.Done => L["Recognised"],
        RecognitionStatus.NotRecognised => L["Not recognised"],
        _ => L["Failed"]
    };

    /// <summary>
    /// The badge colour follows the same cases as Label, so an unknown status shows as danger, the
    /// same as "Failed".
    /// </summary>
    public static string Badge(RecognitionStatus status) => status switch
    {
        RecognitionStatus.Waiting => "text-bg-secondary",
        RecognitionStatus.Reading => "text-bg-info",
        RecognitionStatus.Done => "text-bg-success",
        RecognitionStatus.NotRecognised => "text-bg-light border",
        _ => "text-bg-danger",
    };

    /// Why reading failed, or why a file was not read at all, in words a person can act on.
    /// The reason is short and fixed; this turns it into what to do about it.
    public static string? Reason(string? code, DateTimeOffset nextAttempt, IStringLocalizer L, string? fileName = null) => code switch
    {
        "too_large" => L["Larger than {0} MB, so it is not read automatically.", 30L],
        "unsupported" when OfficeReading.IsOldFormat(fileName) => L["Old Word/Excel format (.doc/.xls): open it in Word or Excel and save it as .docx/.xlsx"],
        "unsupported" => L["This file type is not read automatically."],
        "no_text" => L["No text was found in the file, not even with text recognition (OCR). Check that the scan is sharp and the right way up, or ask for the original PDF."],
        "no_match" => L["The text was read, but it does not clearly match one of the requested documents."],
        "no_requests" => L["This company has no open document requests, so there is no request to link it to. The file is fine as it is."],
        "no_request_match" => L["None of the company's open document requests is this kind of document. Link it to one yourself if it belongs there."],
        "unknown_type" => L["The text was read, but it is not one of the kinds of document the portal knows (such as a jaaropgaaf, invoice or bank statement). Open the file to see what it is; nothing is wrong with it."],
        "garbled" => L["The PDF contains text, but it is unreadable (its fonts hide the real letters), and text recognition (OCR) is not available on this server to read the pages as pictures. Set up OCR, or ask for another PDF."],
        "partly_read_unknown" => L["Only the pages with text were read (text recognition (OCR) is not set up on the server), and that text is not a kind of document the portal knows."],
        "ocr_unavailable" => L["This is a scan or photo, and text recognition (OCR) is not set up on the server. See Document recognition."],
        "partly_read" => L["Only the pages with text were read: text recognition (OCR) is not set up on the server."],
        "protected" => L["The PDF is protected with a password."],
        "unreadable" => L["The file could not be opened."],
        "reader_stopped" => L["The file could not be read: it stopped the separate reader (it crashed, took too long or used too much memory). The portal itself carried on. Open the file with care; Try again reads it once more."],
        "missing" => L["The file is no longer in SharePoint."],
        "sharepoint" => L["The file could not be fetched from SharePoint after {0} attempts. Check the Microsoft 365 connection, then try again.", 4],
        "retry_sharepoint" => L["The file could not be fetched from SharePoint; it tries again at {0} UTC.", nextAttempt.UtcDateTime.ToString("HH:mm")],
        "error" => L["Reading failed {0} times. An administrator can try again on the Document recognition page.", 4],
        "retry" => L["Reading failed; it tries again at {0} UTC.", nextAttempt.UtcDateTime.ToString("HH:mm")],
        "interrupted" => L["The portal restarted while reading; it reads the file again."],
        _ => null,
    };

    /// The tooltip of a badge. Staff get why the file was recognised and why reading failed;
    /// a customer gets what happens with the file.
    public static string? BadgeTitle(RecognitionInfo info, bool forCustomer, IStringLocalizer L)
    {
        // A customer never sees reason codes or the why of the reading, only what happens next
        // with their file.
        if (forCustomer)
        {
            return CustomerHint(info.Status, L);
        }

        // Because-reasons go in the tooltip only when reading is done and the kind is known. For
        // any other status, or an unknown kind, only the failure reason shows, so staff are not
        // told why a file was "recognised" when it was not.
        string uncertain = info.Status == RecognitionStatus.Done && info.TypeKnown ? Because(info.Reasons, L) : "";
        // No file name is passed here, so an "unsupported" code always gets the general words in
        // the tooltip, never the hint about old Word or Excel formats.
        string? failure = Reason(info.ReasonCode, info.NextAttemptAt, L);
        // Joins the reasons and the failure with a space. The reasons get a closing full stop only
        // when they are not empty, and empty parts are dropped. With no reasons and no failure
        // code, the result is an empty string, which becomes null below so the badge gets no
        // tooltip at all.
        string tooltip = string.Join(" ", new[] { uncertain.Length > 0 ? uncertain + "." : null, failure }.Where(t => !string.IsNullOrEmpty(t)));
        return tooltip.Length == 0 ? null : tooltip;
    }

    /// What a customer is told while their file is being sorted out, and when reading gave up.
    public static string CustomerHint(RecognitionStatus status, IStringLocalizer L) => status switch
    {
        RecognitionStatus.Waiting => L["Your file has arrived. The portal reads it shortly to see which document it is."],
        RecognitionStatus.Reading => L["Your file has arrived. The portal is reading it now."],
        RecognitionStatus.Done => L["Read. Your advisor checks it."],
        _ => L["Your file has arrived. It could not be read automatically; your advisor looks at it."],
    };

    /// Words for a kind of document the reader knows, in the language of the page.
    public static string TypeName(string? type, IStringLocalizer L) => type switch
    {
        "annual-statement" => L["Annual income statement (jaaropgaaf)"],
        "payslip" => L["Payslip (loonstrook)"],
        "bank-statement" => L["Bank statement or annual bank overview"],
        "purchase-invoice" => L["Purchase invoice"],
        "sales-invoice" => L["Sales invoice"],
        "invoice" => L["Invoice"],
        "kvk-extract" => L["KvK extract (uittreksel Handelsregister)"],
        "shareholder-register" => L["Register of shareholders (aandeelhoudersregister)"],
        "ubo-extract" => L["UBO register extract"],
        "articles" => L["Deed of incorporation or articles of association (statuten)"],
        "income-tax-return" => L["Income tax return (aangifte inkomstenbelasting)"],
        "income-tax-assessment" => L["Income tax assessment (aanslag)"],
        "provisional-assessment" => L["Provisional assessment (voorlopige aanslag)"],
        "corporate-tax" => L["Corporate income tax return or assessment (Vpb)"],
        "woz" => L["WOZ decision (WOZ-beschikking)"],
        "mortgage-statement" => L["Mortgage annual statement"],
        "healthcare" => L["Healthcare costs"],
        "pension-overview" => L["Pension overview (UPO)"],
        "vat-return" => L["VAT return (btw-aangifte)"],
        "annual-accounts" => L["Annual accounts (jaarrekening)"],
        "rental-contract" => L["Rental agreement"],
        "insurance-policy" => L["Insurance policy"],
        "investment-statement" => L["Investment overview"],
        "loan-statement" => L["Loan or student debt overview"],
        "annuity-statement" => L["Annuity (lijfrente) overview"],
        "gift" => L["Gift to a charity (ANBI)"],
        "notary-settlement" => L["Notary's settlement (nota van afrekening)"],
        "allowance" => L["Allowance or benefit (toeslag, kinderbijslag)"],
        "allowance-decision" => L["Allowance decision on the advance (toeslagbeschikking)"],
        "allowance-final" => L["Final calculation of an allowance (definitieve berekening toeslag)"],
        "allowance-recovery" => L["Recovery of an allowance (terugvordering toeslag)"],
        "employment-contract" => L["Employment contract"],
        "id-document" => L["Identity document"],
        "financial-annual-overview" => L["Financial annual overview"],
        _ => L["Unknown kind of document"],
    };

    /// The words for what kind of document this is. An unknown kind and "other", which is also
    /// not any kind the reader knows, need the same words ("Other document"); every other kind's
    /// words already say what kind it is.
    public static string KindName(string? type, IStringLocalizer L) => type is null or "other"
        ? L["Other document"]
        : TypeName(type, L);

    /// The words for the kind of block a learned rule repeats.
    public static string BlockKindName(string kind, IStringLocalizer L) => kind switch
    {
        "persons" => L["Persons"],
        "accounts" => L["Accounts"],
        _ => L["Locations"],
    };

    /// What the repeated table is called, for the learned-rule page.
    public static string RepeatLabel(string kind, IStringLocalizer L) => kind switch
    {
        "persons" => L["There are more persons here"],
        "accounts" => L["There are more accounts here"],
        _ => L["There are more locations here"],
    };

    /// One block of a learned rule, in words a person can read back.
    public static string BlockText(TemplateBlock block, IStringLocalizer L)
    {
        // The field labels are listed in the block's own order, each in the page's language.
        string fields = string.Join(", ", block.Fields.Select(f => FactLabel(f.Key, L)));
        // "@iban" is a marker rather than text on the page: such a block starts at each account's
        // IBAN, not at a literal anchor word.
        return block.Anchor == "@iban"
            ? L["Each account starts at its IBAN and has: {0}.", fields]
            : L["Each block starts at \"{0}\" and has: {1}.", block.Anchor, fields];
    }

    /// What one fact's value is shown as; the kind of an account is shown in words.
    public static string FactValue(DocumentFact fact, IStringLocalizer L)
    {
        // Only a key that parses as an account fact with the field "kind" gets its value put into
        // words. Every other value is shown exactly as stored.
        var account = AccountFacts.Parse(fact.Key);
        // A kind the switch does not know is shown as its stored text, and a null kind as an empty
        // string.
        return account is { Item2: "kind" } ? AccountKindName(fact.Value, L) : fact.Value;
    }

    /// The words for a kind of account a bank's overview table lists.
    public static string AccountKindName(string? kind, IStringLocalizer L) => kind switch
    {
        "payment" => L["Payment account"],
        "savings" => L["Savings account"],
        "investment" => L["Investment account"],
        _ => kind ?? "",
    };

    /// What kind of text reading the file used, for staff.
    public static string MethodName(string? method, IStringLocalizer L) => method switch
    {
        "pdf-text" => L["Text in the PDF"],
        "ocr" => L["Text recognition (OCR)"],
        "pdf-text+ocr" => L["Text in the PDF and text recognition (OCR)"],
        "text" => L["The file's own text"],
        _ => "-",
    };

    /// An OCR engine's description, with its English words in the page's language.
    public static string EngineText(string engine, IStringLocalizer L) => engine
        .Replace("(text)", "(" + L["text"].Value + ")", StringComparison.Ordinal)
        .Replace("(places)", "(" + L["places of the words"].Value + ")", StringComparison.Ordinal)
        .Replace("°", "° " + L["turned"].Value, StringComparison.Ordinal);

    /// One part of "Recognised because of: ...", in words a person can verify against the file.
    /// A reason without words of its own is shown as it is, in quotes.
    public static string ReasonText(string reason, IStringLocalizer L)
    {
        // A file-name reason carries the matched name after the prefix. For example,
        // "@file:jaaropgaaf.pdf" shows as the file name ("jaaropgaaf.pdf").
        if (reason.StartsWith("@file:", StringComparison.Ordinal))
        {
            return L["the file name (\"{0}\")", reason["@file:".Length..]];
        }

        // Any reason without its own words is shown as it is, in quotes, so a new code still
        // appears rather than being lost.
        return reason switch
        {
            "@file-name-only" => L["based on the file name"],
            "@mrz" => L["the machine-readable lines of a passport or identity card"],
            "@learned" => L["a layout staff taught for this sender"],
            "@own-kvk" => L["the company's own KvK number is on it, so the company sent it"],
            "@own-vat" => L["the company's own VAT number is on it, so the company sent it"],
            "@own-name-top" => L["the company's name is at the top, so the company sent it"],
            "@addressee" => L["the company's name is in the address, so the company received it"],
            "@payslip-period" => L["a payslip: it is about one pay period (a month or period number)"],
            "@annual-whole-year" => L["an annual statement: it is about the whole year"],
            "@bank-annual-overview" => L["a bank's annual overview of its accounts (a loan or mortgage in it does not change that)"],
            "@financial-annual-overview" => L["a financial annual overview: several accounts with their balances"],
            "@allowance-letter" => L["a letter about a toeslag that says what it is: an advance, the final calculation or a recovery"],
            "@other-confirmed" => L["staff chose \"Other document\""],
            _ => "‘" + reason + "’",
        };
    }

    /// "Recognised because of: ...": the why of the reading, in words a person can verify against
    /// the file. Empty when there are no reasons.
    public static string Because(IEnumerable<string> reasons, IStringLocalizer L)
    {
        // Reasons are turned into words in their stored order. No reasons gives an empty string
        // rather than a bare heading.
        var parts = reasons.Select(r => ReasonText(r, L)).ToList();
        return parts.Count == 0 ? "" : L["Recognised because of: {0}", string.Join(", ", parts)];
    }

    /// What a field is called on the teach pages. Most labels are the same whatever the kind of
    /// document; a few fields say whose date of birth or name it is in that kind of document, or
    /// that they belong to the first account.
    public static string TeachLabel(string key, string type, IStringLocalizer L) => (key, type) switch
    {
        ("birth-date", "annual-statement" or "payslip" or "employment-contract") => L["Date of birth of the employee"],
        ("birth-date", "income-tax-return" or "income-tax-assessment" or "provisional-assessment") => L["Date of birth of the taxpayer"],
        ("birth-date", "pension-overview" or "insurance-policy" or "annuity-statement" or "healthcare") => L["Date of birth of the participant or insured"],
        ("birth-date", "kvk-extract") => L["Date of birth of partner or director"],
        ("birth-date", "shareholder-register") => L["Date of birth of a shareholder"],
        ("birth-date", "ubo-extract") => L["Date of birth of a UBO"],
        ("person-name", "shareholder-register") => L["Name of a shareholder"],
        ("person-name", "ubo-extract") => L["Name of a UBO"],
        ("iban" or "account-kind" or "balance-jan1" or "dividend-tax" or "balance-dec31" or "interest" or "dividend",
            "financial-annual-overview") => L["{0} (first account)", FactLabel(key, L)],
        _ => FactLabel(key, L)
    };

    /// <summary>
    /// The fixed keys are checked first. The patterned keys below are tried in order, and the first
    /// that matches wins, so a box3 label key must be caught before the general balance parse. Any
    /// key that matches nothing is shown as the raw key.
    /// </summary>
    public static string FactLabel(string key, IStringLocalizer L) => key switch
    {
        "issuer" => L["Sender (who drew up the document)"],
        "id-surname" => L["Surname"],
        "id-given-names" => L["Given names"],
        "id-birth-date" => L["Date of birth"],
        "id-birth-place" => L["Place of birth"],
        "id-sex" => L["Sex"],
        "id-nationality" => L["Nationality"],
        "id-height" => L["Height"],
        "id-number" => L["Document number"],
        "id-expiry-date" => L["Expiry date"],
        "kvk" => L["KvK number"],
        "iban" => L["IBAN"],
        "vat" => L["VAT number"],
        "wage-tax-number" => L["Payroll tax number"],
        "fiscal-wage" => L["Taxable wage"],
        "wage-tax" => L["Payroll tax withheld"],
        "net-pay" => L["Net pay"],
        "gross-pay" => L["Gross pay"],
        "balance-start" => L["Opening balance"],
        "balance-end" => L["Closing balance"],
        "invoice-number" => L["Invoice number"],
        "invoice-date" => L["Invoice date"],
        "total" => L["Total"],
        "vat-amount" => L["VAT"],
        "company-name" => L["Company name"],
        "legal-form" => L["Legal form"],
        "extract-date" => L["Extract date"],
        "shareholder" => L["Shareholder"],
        "ubo" => L["UBO"],
        "statutory-seat" => L["Statutory seat"],
        "deed-date" => L["Date of the deed"],
        "notary" => L["Notary"],
        "taxable-income" => L["Taxable income (verzamelinkomen)"],
        "taxable-amount" => L["Taxable amount (belastbaar bedrag)"],
        "date" => L["Date"],
        "amount-due" => L["To pay"],
        "amount-refund" => L["To receive"],
        "woz-value" => L["WOZ value"],
        "valuation-date" => L["Valuation date"],
        "interest-paid" => L["Interest paid"],
        "debt" => L["Outstanding debt"],
        "rent" => L["Rent"],
        "policy-number" => L["Policy number"],
        "labour-credit" => L["Labour tax credit"],
        "zvw-wage" => L["Wage for Zvw"],
        "zvw-contribution" => L["Zvw contribution withheld"],
        "zvw-employer" => L["Employer's Zvw levy"],
        "employee-insurance" => L["Employee insurance premiums"],
        "tax-credit" => L["Loonheffingskorting applied"],
        "allowance-code" => L["Untaxed allowance code"],
        "allowance" => L["Untaxed allowance"],
        "allowance-kind" => L["Which allowance"],
        "amount-month" => L["Amount per month"],
        "amount-year" => L["Amount for the year"],
        "amount-repay" => L["To pay back"],
        "tijdvak" => L["Payroll period"],
        "benefit" => L["Benefit"],
        "year" => L["Year"],
        "balance-jan1" => L["Balance on 1 January"],
        "balance-dec31" => L["Balance on 31 December"],
        "value-jan1" => L["Value on 1 January"],
        "debt-jan1" => L["Debt on 1 January"],
        "premium-paid" => L["Premium paid"],
        "not-reimbursed" => L["Not reimbursed"],
        "address" => L["Address"],
        "statutory-name" => L["Statutory name"],
        "trade-name" => L["Trade name"],
        "postcode" => L["Postcode"],
        "city" => L["City"],
        "founded" => L["Founding date"],
        "branch-number" => L["Vestigingsnummer"],
        "person-name" => L["Name of partner or director"],
        "birth-date" => L["Date of birth"],
        "function" => L["Function"],
        "authority" => L["Authority (bevoegdheid)"],
        "taxpayer-name" => L["Taxpayer's name"],
        "partner-name" => L["Fiscal partner"],
        "profit" => L["Profit from a business"],
        "employee-name" => L["Name of the employee"],
        "insured-name" => L["Name of the participant or insured"],
        "value-dec31" => L["Value on 31 December"],
        "debt-dec31" => L["Debt on 31 December"],
        "dividend-tax" => L["Dividend tax withheld"],
        "account-kind" => L["Kind of account"],
        "interest" => L["Interest received"],
        "dividend" => L["Dividend received"],
        "account-holder" => L["Account holder"],
        "owner-name" => L["Owner (belanghebbende)"],
        "woz-year" => L["Tax year"],
        "return-number" => L["Return number (aangiftenummer)"],
        "return-period" => L["Return period (aangiftetijdvak)"],
        "sent-date" => L["Return sent on"],
        _ when key.StartsWith("box3:", StringComparison.Ordinal) && key.EndsWith("-label", StringComparison.Ordinal)
            => L["Balance {0}: read from", BoxKeyText(key[..^"-label".Length], L)],
        _ when BankBalanceFacts.Parse(key) is not null
            => L["Balance {0}", BoxKeyText(key, L)],
        _ when AccountFacts.Parse(key) is { } account
            => L["{0}, {1}", FactLabel(account.Field == "kind" ? "account-kind" : account.Field, L),
                BankBalanceFacts.Mask(account.Iban)],
        _ when key.StartsWith("woz-value-", StringComparison.Ordinal) && key.Length == 14
            => L["WOZ value for tax year {0}", key[10..]],
        _ when key.EndsWith("-not-found", StringComparison.Ordinal)
            => L["{0}: amount not found — text read around the label", FactLabel(key[..^"-not-found".Length], L)],
        _ => key,
    };

    /// What a balance key says: its date and, when it has one, the masked account.
    private static string BoxKeyText(string key, IStringLocalizer L)
    {
        // A key that does not parse as a balance is shown as it is.
        var balance = BankBalanceFacts.Parse(key);
        if (balance is not { } parsed)
        {
            return key;
        }

        var (masked, year) = parsed;
        // A balance without an account is a total for 1 January of the year. One with an account
        // shows the account masked, never in full.
        return masked is null
            ? L["on 1 January {0}", year]
            : L["on 1 January {0}, {1}", year, BankBalanceFacts.Mask(masked)];
    }

    /// "2026-05" reads as "May 2026"; a quarter and a year read as their own words.
    public static string? PeriodText(int? year, string? period, IStringLocalizer L)
    {
        // A quarter is stored as "2026-Q2", seven characters with 'Q' at index 5. That gives "Q2
        // 2026", with the digit at index 6 and the year from the first four characters. This check
        // must come before the month check, because "Q2" would fail to parse as a month anyway and
        // fall through to the year.
        if (period is { Length: 7 } && period[4] == '-' && period[5] == 'Q')
        {
            return L["Q{0} {1}", period[6], period[..4]];
        }

        // A month is stored as "2026-05". The part after the dash must parse to 1..12, so
        // "2026-13" or "2026-00" falls back to the bare year. The month name comes from the page's
        // culture, so "2026-05" reads as "May 2026" in English.
        if (period is { Length: 7 } && period[4] == '-' && int.TryParse(period[5..], out int month) && month is >= 1 and <= 12)
        {
            return LocalizerCulture.FormatCulture(L).DateTimeFormat.GetMonthName(month) + " " + period[..4];
        }

        // When no period can be read, the year is shown alone, in invariant digits. With neither a
        // period nor a year, there is nothing to show.
        return year is null ? null : year.Value.ToString(CultureInfo.InvariantCulture);
    }

    /// What was recognised, for the label in a table; nothing when the kind is unknown or
    /// reading is not done.
    public static string? Summary(RecognitionInfo info, IStringLocalizer L, bool forCustomer, string? typeName = null)
    {
        // The summary needs both conditions. A known kind on a reading that is not done, or a done
        // reading of an unknown kind, gives no label, and the table shows nothing.
        if (!info.TypeKnown || info.Status != RecognitionStatus.Done)
        {
            return null;
        }

        // A caller can pass the kind's words when it already has them. Otherwise they come from
        // the stored type.
        var parts = new List<string> { typeName ?? TypeName(info.DocumentType, L) };
        if (PeriodText(info.DetectedYear, info.DetectedPeriod, L) is { } period)
        {
            parts.Add(period);
        }

        // The type confidence is for staff only. A customer never sees how sure the reader was.
        if (!forCustomer && info.TypeConfidence is { } confidence)
        {
            parts.Add(L["{0}% sure", confidence]);
        }

        // For example: "Payslip (loonstrook) · May 2026 · 87% sure".
        return string.Join(" · ", parts);
    }

    /// A list stored as JSON; empty when there is none or it cannot be read.
    public static IReadOnlyList<T> ParseList<T>(string? json)
    {
        // Both null and empty text mean "no list".
        if (string.IsNullOrEmpty(json))
        {
            return [];
        }

        // A stored list that is not valid JSON, or is JSON null, gives an empty list instead of an
        // exception, so one bad row cannot break a page.
        try { return JsonSerializer.Deserialize<List<T>>(json) ?? []; }
        catch (JsonException) { return []; }
    }

    /// <summary>The text of each recognition that has one and is not sensitive, by recognition id,
    /// cut to <paramref name="maxChars"/> characters.</summary>
    public static async Task<Dictionary<Guid, string>> TextsAsync(
        AppDbContext db, IEnumerable<Guid> recognitionIds, int maxChars, CancellationToken ct = default)
    {
        // Duplicate ids are dropped before the query. An empty input returns at once, with no
        // database round trip.
        var ids = recognitionIds.Distinct().ToList();
        if (ids.Count == 0)
        {
            return new Dictionary<Guid, string>();
        }

        // Recognitions marked sensitive, and those without text, are left out of the result, so
        // their ids are simply missing from the dictionary.
        return await db.DocumentRecognitions.AsNoTracking()
            .Where(r => ids.Contains(r.Id) && r.Text != null && !r.Sensitive)
            .Select(r => new { r.Id, Text = r.Text!.Substring(0, maxChars) })
            .ToDictionaryAsync(r => r.Id, r => r.Text, ct);
    }

    /// The reading of each upload that has one, by upload id.
    public static async Task<Dictionary<Guid, RecognitionInfo>> LoadAsync(
        AppDbContext db, IEnumerable<Guid> uploadIds, CancellationToken ct = default)
    {
        // Duplicates are dropped and an empty input skips the query, as in the other loaders.
        var ids = uploadIds.Distinct().ToList();
        if (ids.Count == 0)
        {
            return new();
        }

        // The dictionary is keyed by upload id, so each upload is expected to have at most one
        // recognition. If one upload had two, ToDictionaryAsync would throw.
        return await db.DocumentRecognitions.AsNoTracking().Where(r => ids.Contains(r.UploadId))
            .Select(Projection).ToDictionaryAsync(r => r.UploadId, ct);
    }

    /// One recognition by its id, or null when there is none.
    public static Task<RecognitionInfo?> FindAsync(AppDbContext db, Guid id, CancellationToken ct = default) =>
        db.DocumentRecognitions.AsNoTracking().Where(r => r.Id == id).Select(Projection).SingleOrDefaultAsync(ct);

    /// <summary>
    /// The open document requests of each company, oldest first in each list: the options the
    /// staff offers when matching an upload.
    /// </summary>
    public static async Task<Dictionary<Guid, List<RecognitionOption>>> OptionsAsync(
        AppDbContext db, IEnumerable<Guid> customerIds, CancellationToken ct = default)
    {
        var ids = customerIds.Distinct().ToList();
        if (ids.Count == 0)
        {
            return new();
        }

        // Only pending and filed requests are offered, oldest first and then by their sort order
        // within a batch, up to 1000 across all the given companies together.
        var raw = await db.DocumentRequests.AsNoTracking()
            .Where(r => ids.Contains(r.CustomerId) && (r.Status == DocumentRequestStatus.Open || r.Status == DocumentRequestStatus.Received))
            .OrderBy(r => r.CreatedAt).ThenBy(r => r.SortOrder)
            .Select(r => new { r.CustomerId, r.Id, r.Title, r.BatchId, r.Status })
            .Take(1000)
            .ToListAsync(ct);

        // Batch titles are fetched in a second query for just the batches the requests use. This
        // avoids a join per request.
        var batchIds = raw.Select(i => i.BatchId).Distinct().ToList();
        var titles = await db.DocumentRequestBatches.AsNoTracking()
            .Where(b => batchIds.Contains(b.Id))
            .ToDictionaryAsync(b => b.Id, b => b.Title, ct);

        // Grouping keeps the query's order, so each company's list stays oldest first. A batch
        // with no title found gives a null batch title.
        return raw.GroupBy(i => i.CustomerId).ToDictionary(
            g => g.Key,
            g => g.Select(i => new RecognitionOption(i.Id, i.Title, titles.GetValueOrDefault(i.BatchId), i.Status)).ToList());
    }
}
