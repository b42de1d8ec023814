using System.IO.Compression;
using System.Security.Cryptography.X509Certificates;
using CustomerPortal.Data;
using Microsoft.EntityFrameworkCore;

namespace CustomerPortal.Services.Kvk.Dataservice;

/// Everything the portal does with KVK's Dataservice: fetching an inschrijving, recording
/// every fetch with its price, linking a fetch to a customer, comparing two readings and
/// totalling what was paid.
public class KvkDataservice(
    AppDbContext db,
    KvkDataserviceSettingsStore settingsStore,
    KvkDataserviceClient client,
    AuditLog audit,
    TimeProvider clock)
{
    /// One audit entry for a successful fetch.
    public const string FetchedEvent = "kvk_dataservice.fetched";
    public const string FailedEvent = "kvk_dataservice.failed";
    public const string LinkedEvent = "kvk_dataservice.linked";

    // Who asked, and why — on the audit entry.
    public const string PurposeCompany = "company";
    public const string PurposeTest = "connection-test";

    public const string TestKvkNumber = "90004604";

    /// Bodies above this are gzipped before they are stored.
    public const int CompressAbove = 64 * 1024;

    /// The stored answer, unzipped when it was stored compressed; `null` when nothing was stored.
    public static string? ResponseXml(KvkDataserviceFetch fetch)
    {
        // A row holds its body in one column or the other, never both, because Store writes only
        // one. The plain column is checked first.
        if (fetch.ResponseXml is not null)
        {
            return fetch.ResponseXml;
        }

        var compressed = fetch.ResponseCompressed;
        // Null or zero-length bytes mean no body was kept, for example after a transport error.
        if (compressed is not { Length: > 0 })
        {
            return null;
        }

        // Disposing the GZipStream also disposes the MemoryStream it wraps, since leaveOpen is not
        // set.
        using var gzip = new GZipStream(new MemoryStream(compressed), CompressionMode.Decompress);
        using var reader = new StreamReader(gzip, System.Text.Encoding.UTF8);
        return reader.ReadToEnd();
    }

    public Task<KvkDataserviceSettings> SettingsAsync(CancellationToken ct = default) =>
        settingsStore.GetAsync(ct);

    /// One GetInschrijving call: validation, the request, and the row it writes. 8 digits is a
    /// KvK number; 9 is an RSIN and is sent as such.
    ///
    /// <paramref name="customerId"/> is a customer's, or `null` when there is none.
    /// <paramref name="purpose"/> is recorded on the row and the audit entry.
    public async Task<KvkFetchResult> FetchInschrijvingAsync(
        string? number,
        Guid? customerId,
        string purpose,
        Guid? userId,
        string? userName,
        CancellationToken ct = default)
    {
        // Only the digits of what was typed count.
        var kvk = new string((number ?? "").Where(char.IsAsciiDigit).ToArray());

        // Spaces, dots and other non-digits were already dropped, so "12.345.678" passes as 8
        // digits. Empty or null input ends up here as length 0.
        if (kvk.Length is not (8 or 9))
        {
            return new KvkFetchResult(null, null,
                new KvkDataserviceError(KvkDataserviceProblem.Refused, "number", NumberInvalid));
        }

        var settings = await settingsStore.GetAsync(ct);

        if (!settings.IsConfigured)
        {
            return new KvkFetchResult(null, null,
                new KvkDataserviceError(KvkDataserviceProblem.NotConfigured, "not-configured",
                    "No certificate is set for this environment. An owner chooses one under "
                    + "Integrations > KVK Dataservice."));
        }

        var certificate = await settingsStore.LoadAsync(settings.Environment, ct);

        if (certificate is null)
        {
            return new KvkFetchResult(null, null,
                new KvkDataserviceError(KvkDataserviceProblem.NotConfigured, "certificate",
                    "The certificate for this environment could not be read (removed from the "
                    + "Windows certificate store, or the portal's keys were restored without it). "
                    + "An owner chooses it again under Integrations > KVK Dataservice."));
        }

        // The certificate is disposed when this block ends, on every return path, so it must not
        // be kept in anything that outlives the call.
        using (certificate)
        {
            // Who for: the key of the customer the fetch is made for, if any.
            string? who = null;

            if (customerId is { } cid)
            {
                // An unknown customer id gives null here, and so does one whose key is empty.
                // Either way the reference falls back to the purpose-based text.
                who = await db.Customers.AsNoTracking()
                    .Where(c => c.Id == cid)
                    .Select(c => c.CustomerKey)
                    .SingleOrDefaultAsync(ct);
            }

            // The klantreferentie KVK gets: the customer's key, or what the fetch is for when
            // there is no customer.
            var reference = Clip(!string.IsNullOrEmpty(who) ? "portal-" + who : purpose == PurposeTest ? "portal-verbindingstest" : "portal-nieuw-bedrijf", 50);

            var byRsin = kvk.Length == 9;
            var certificates = await settingsStore.KvkCertificatesAsync(settings.Environment, ct);

            var response = await client.SendAsync(
                KvkDataserviceProduct.Inschrijving,
                settings.Environment,
                new[]
                {
                    ("klantreferentie", reference!),
                    (byRsin ? "rsin" : "kvkNummer", kvk),
                },
                certificate,
                ct,
                certificates);

            KvkInschrijving? inschrijving = null;

            // The body is parsed only when the transport reported no error. A malformed body still
            // produces a row, with inschrijving left null.
            if (response.Error is null && response.BodyXml is not null)
            {
                try
                {
                    inschrijving = KvkInschrijvingParser.Parse(response.BodyXml);
                }
                catch (System.Xml.XmlException)
                {
                    // A 200 whose body this build cannot read: the request is recorded either way.
                    inschrijving = null;
                }
            }

            // A readable answer without a product, such as one carrying only meldingen, counts as
            // a failure. It gets the Unreadable error, and that error's code then wins over the
            // first melding's code on the row.
            var success = response.Error is null && inschrijving is { HasProduct: true };

            var error = response.Error
                ?? (success ? null
                    : new KvkDataserviceError(KvkDataserviceProblem.Unreadable, "unreadable", "KVK's answer could not be read."));

            // For an RSIN lookup, KvkNumber is the 8-digit number from the answer. When the answer
            // has none, it holds the 9-digit RSIN instead. LinkAsync and PreviousAsync match on
            // this column.
            var fetch = new KvkDataserviceFetch
            {
                Id = Guid.NewGuid(),
                CustomerId = customerId,
                KvkNumber = byRsin ? inschrijving?.KvkNumber is { Length: 8 } found ? found : kvk : kvk,
                Rsin = byRsin ? kvk : inschrijving?.Rsin,
                Environment = settings.EnvironmentKey,
                Product = KvkDataserviceProduct.Inschrijving.Key,
                Purpose = purpose,
                FetchedAt = clock.GetUtcNow(),

                ByUserId = userId,
                ByName = Clip(userName, 200),

                // What was paid: what KVK charges for this product in production, and nothing in
                // acceptance.
                Price = settings.Environment == KvkDataserviceEnvironment.Production
                    ? settings.PricePerRequest
                    : 0m,

                Success = success,
                ReachedKvk = response.ReachedKvk,
                Code = Clip(error?.Code ?? inschrijving?.Meldingen.FirstOrDefault()?.Code, 40),
                Message = Clip(error?.KvkText ?? inschrijving?.Meldingen.FirstOrDefault()?.Text, 1000),
                Peilmoment = Clip(inschrijving?.Peilmoment, 20),
                SignatureCheck = response.SignatureCheck,
            };

            // Bodies of more than 64 KiB characters go into ResponseCompressed. Shorter ones go
            // into ResponseXml.
            Store(fetch, response.BodyXml);

            db.KvkDataserviceFetches.Add(fetch);

            audit.Add(success ? FetchedEvent : FailedEvent, customerId,
                nameof(KvkDataserviceFetch), fetch.Id.ToString(),
                new
                {
                    number = fetch.KvkNumber,
                    rsin = fetch.Rsin,
                    environment = fetch.Environment,
                    product = fetch.Product,
                    purpose = fetch.Purpose,
                    price = fetch.Price,
                    code = fetch.Code,
                    reachedKvk = fetch.ReachedKvk,
                    messageId = response.MessageId,
                    attempts = response.Attempts,
                    signature = response.SignatureCheck,
                    detail = error?.Detail,
                },
                userId, userName);

            // Only a successful connection test marks the environment as checked. A failed test
            // changes nothing there.
            if (purpose == PurposeTest && success)
            {
                await settingsStore.MarkCheckedAsync(settings.Environment, userId, ct);
            }

            // Failed attempts are saved too, so every request is on record with its environment
            // and price.
            await db.SaveChangesAsync(ct);

            return new KvkFetchResult(fetch, inschrijving, error);
        }
    }

    /// Attaches a successful fetch that belongs to no customer yet, made by the same user for
    /// the same number, to a customer. `null` when the fetch does not qualify.
    public async Task<KvkDataserviceFetch?> LinkAsync(
        Guid fetchId,
        Guid customerId,
        Guid userId,
        string kvkNumber,
        CancellationToken ct = default)
    {
        // The row is tracked, and nothing is saved here. The caller's SaveChanges persists the new
        // CustomerId.
        var fetch = await db.KvkDataserviceFetches.SingleOrDefaultAsync(f => f.Id == fetchId, ct);

        // A fetch that already belongs to a customer is never moved. A failed fetch, or one made
        // by another user or for another number, is never attached either.
        if (fetch is null || fetch.CustomerId is not null || fetch.ByUserId != userId
            || !fetch.Success || fetch.KvkNumber != kvkNumber)
        {
            return null;
        }

        fetch.CustomerId = customerId;

        audit.Add(LinkedEvent, customerId, nameof(KvkDataserviceFetch), fetch.Id.ToString(),
            new { fetch.KvkNumber, fetch.FetchedAt });

        return fetch;
    }

    /// The latest successful fetch of a company.
    public Task<KvkDataserviceFetch?> LatestAsync(Guid customerId, CancellationToken ct = default) =>
        db.KvkDataserviceFetches
            .AsNoTracking()
            .Where(f => f.CustomerId == customerId && f.Success)
            .OrderByDescending(f => f.FetchedAt)
            .FirstOrDefaultAsync(ct);

    /// <summary>
    /// The projection also leaves out Rsin and ByUserId. Read returns null for these rows because
    /// they carry no body.
    /// </summary>
    public Task<List<KvkDataserviceFetch>> HistoryAsync(Guid customerId, CancellationToken ct = default) =>
        db.KvkDataserviceFetches
            .AsNoTracking()
            .Where(f => f.CustomerId == customerId)
            .OrderByDescending(f => f.FetchedAt)
            // Projected to the scalars, so the stored bodies never leave the database for a
            // list of attempts.
            .Select(f => new KvkDataserviceFetch
            {
                Id = f.Id,
                CustomerId = f.CustomerId,
                KvkNumber = f.KvkNumber,
                Environment = f.Environment,
                Product = f.Product,
                Purpose = f.Purpose,
                FetchedAt = f.FetchedAt,
                ByName = f.ByName,
                Price = f.Price,
                Success = f.Success,
                ReachedKvk = f.ReachedKvk,
                Code = f.Code,
                Message = f.Message,
                Peilmoment = f.Peilmoment,
                SignatureCheck = f.SignatureCheck,
            })
            .ToListAsync(ct);

    /// The successful fetch of the same number before this one, for the changes view. `null`
    /// when there is nothing older to compare with.
    public Task<KvkDataserviceFetch?> PreviousAsync(KvkDataserviceFetch fetch, CancellationToken ct = default) =>
        fetch.CustomerId is { } customerId
            ? db.KvkDataserviceFetches.AsNoTracking()
                .Where(f => f.CustomerId == customerId && f.Success && f.KvkNumber == fetch.KvkNumber
                    && f.FetchedAt < fetch.FetchedAt)
                .OrderByDescending(f => f.FetchedAt)
                .FirstOrDefaultAsync(ct)
            : Task.FromResult<KvkDataserviceFetch?>(null);

    /// Re-reads a stored answer. Rows without a stored body say so with `null`.
    public static KvkInschrijving? Read(KvkDataserviceFetch fetch)
    {
        var xml = ResponseXml(fetch);

        if (xml is null)
        {
            return null;
        }

        try
        {
            return KvkInschrijvingParser.Parse(xml);
        }
        catch (System.Xml.XmlException)
        {
            // An unparseable body is reported the same way as a missing one.
            return null;
        }
    }

    private static void Store(KvkDataserviceFetch fetch, string? xml)
    {
        if (xml is null)
        {
            return;
        }

        // The limit is counted in UTF-16 characters, not UTF-8 bytes. A body of exactly 65,536
        // characters stays uncompressed.
        if (xml.Length <= CompressAbove)
        {
            fetch.ResponseXml = xml;
            return;
        }

        using var buffer = new MemoryStream();
        // The GZipStream must be disposed before ToArray so its last block is flushed. leaveOpen
        // keeps the buffer readable afterwards.
        using (var gzip = new GZipStream(buffer, CompressionLevel.Optimal, leaveOpen: true))
        {
            var bytes = System.Text.Encoding.UTF8.GetBytes(xml);
            gzip.Write(bytes, 0, bytes.Length);
        }

        fetch.ResponseCompressed = buffer.ToArray();
    }

    /// What a fetch says that the previous one did not — compared on the things the register
    /// writes. The KVK number is left out: it is the company, not a change in it.
    public static List<KvkChange> Changes(KvkInschrijving before, KvkInschrijving after, DateOnly today)
    {
        // Both sides are judged against the same date, so a function counts as ended on both sides
        // or on neither.
        var a = Facts(before, today);
        var b = Facts(after, today);

        var changes = new List<KvkChange>();

        foreach (var key in a.Keys.Union(b.Keys))
        {
            // When a key is missing on one side, the default tuple has a null label and null
            // value. That is why the label falls back to the other side.
            var (label, subject, prior) = a.GetValueOrDefault(key);
            var (laterLabel, laterSubject, later) = b.GetValueOrDefault(key);

            // Comparison is ordinal on trimmed text, so a change in case alone counts as a change.
            if (prior != later)
            {
                // A line that exists on one side only takes its label and subject from that side.
                changes.Add(new KvkChange(label ?? laterLabel, subject ?? laterSubject,
                    prior, later));
            }
        }

        return changes;
    }

    // Keyed, so a field appearing or disappearing shows as a change rather than as a
    // difference in layout.
    private static Dictionary<string, (string Label, string? Subject, string? Value)> Facts(
        KvkInschrijving x, DateOnly today)
    {
        var facts = new Dictionary<string, (string, string?, string?)>();

        void Add(string key, string label, string? subject, string? value)
        {
            // Blank values are not stored. An empty trade-name list therefore equals an absent
            // one, because string.Join returns "" for it.
            if (!string.IsNullOrWhiteSpace(value))
            {
                facts[key] = (label, subject, value.Trim());
            }
        }

        Add("name", "Name", null, x.Name);
        Add("legalName", "Registered name", null, x.StatutoryName);
        Add("tradeNames", "Trade names", null, string.Join(" · ", x.TradeNames));
        Add("legalForm", "Legal form", null, KvkInschrijvingExtract.LegalFormText(x));
        Add("rsin", "RSIN", null, x.Rsin);
        Add("seat", "Registered office", null, x.StatutorySeat);
        Add("address", "Visiting address", null, x.VisitingAddress?.Text);
        Add("postal", "Postal address", null, x.PostalAddress?.Text);
        // The main activity carries a "*". Moving the main marker, or a change in the order of the
        // codes, shows up as a change.
        Add("sbi", "SBI activities", null, string.Join(" · ", x.Activities.Select(s => s.Code + (s.IsMain ? "*" : ""))));
        Add("employees", "Employees", null, x.Employees?.ToString(System.Globalization.CultureInfo.InvariantCulture));
        Add("issued", "Issued capital", null, x.IssuedCapital?.Text);

        // Branches without a vestigingsnummer have no stable key and are left out.
        foreach (var vestiging in x.Branches.Where(v => v.Vestigingsnummer is not null))
        {
            Add($"branch:{vestiging.Vestigingsnummer}", "Location", vestiging.Vestigingsnummer,
                string.Join(" · ", new[] { vestiging.FirstTradeName, vestiging.VisitingAddress?.Text,
                    vestiging.Until?.Display is { } u ? "einde " + u : null }.Where(s => s is not null)));
        }

        foreach (var function in x.Functions
                     .Where(f => f.Person is not null && !f.Ended(today)))
        {
            var person = function.Person!;
            var subject = person.DisplayName + (person.BirthDate?.Display is { } b ? " (" + b + ")" : "");

            // The name is lowercased and the raw birth date is added to the key, so a change only
            // in the name's case is not a change. Two functions that give the same key keep only
            // the last one.
            Add($"function:{function.Kind}:{function.Function?.Code}:{person.DisplayName.ToLowerInvariant()}:{person.BirthDate?.Raw}",
                "Person and function", subject,
                string.Join("; ", new[] { function.Function?.Text, function.Title, function.AuthorityText }
                    .Where(s => !string.IsNullOrWhiteSpace(s))));
        }

        return facts;
    }

    /// What the portal has paid for, month by month, the current calendar month first.
    ///
    /// Only fetches that reached KVK count. Per month: the production fetches, the price of the
    /// successful ones, and the number of fetches in other environments.
    public async Task<List<KvkUsageMonth>> UsageAsync(int months, CancellationToken ct = default)
    {
        var now = clock.GetUtcNow();
        // This is the first day of the current month in UTC. For example, with months = 3, start
        // is the first day of the month two months back. With months ≤ 0 the loop never runs and
        // the list is empty.
        var first = new DateTimeOffset(now.Year, now.Month, 1, 0, 0, 0, TimeSpan.Zero);
        var start = first.AddMonths(-(months - 1));

        var rows = await db.KvkDataserviceFetches.AsNoTracking()
            .Where(f => f.FetchedAt >= start && f.ReachedKvk)
            .Select(f => new { f.FetchedAt, f.Environment, f.Price, f.Success })
            .ToListAsync(ct);

        var series = new List<KvkUsageMonth>();

        for (var i = 0; i < months; i++)
        {
            var month = first.AddMonths(-i);
            // Year and Month are taken from FetchedAt's own offset, and rows are written with UTC
            // times.
            var inMonth = rows.Where(r => r.FetchedAt.Year == month.Year && r.FetchedAt.Month == month.Month).ToList();
            // This compares literally to the environment key stored on the row.
            var production = inMonth.Where(r => r.Environment == "production").ToList();

            // Every production row carries a price, but only the successful ones are summed here.
            // Failed production fetches are counted, not charged.
            series.Add(new KvkUsageMonth(
                month.ToString("yyyy-MM", System.Globalization.CultureInfo.InvariantCulture),
                production.Count,
                production.Where(r => r.Success).Sum(r => r.Price),
                inMonth.Count(r => r.Environment != "production")));
        }

        return series;
    }

    /// <summary>
    /// Null passes through. Longer text is cut to its first max characters.
    /// </summary>
    private static string? Clip(string? text, int max) =>
        text is null ? null : text.Length <= max ? text : text[..max];

    public const string NumberInvalid = "A KvK number has 8 digits (an RSIN 9), like 12345678.";
}
