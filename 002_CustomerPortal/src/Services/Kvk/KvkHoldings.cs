using System.Globalization;
using System.Text.RegularExpressions;
using CustomerPortal.Data;
using CustomerPortal.Services.Companies;
using CustomerPortal.Services.Localization;
using CustomerPortal.Services.Persons;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;

namespace CustomerPortal.Services.Kvk;

/// <summary>
/// Structure suggestions: who stands above a company in the KvK register, so that the chain
/// of companies can grow upwards.
///
/// <b>Holdings is extract-first.</b> The owners named in a read extract of the company are
/// proposed first. Only where no extract suggestion is open, and only for a company without a
/// parent, is the register searched at the company's own address for a holding.
///
/// <b>One holding per company:</b> accepting places the holding above the company as
/// shareholder with what is still open of its 100 %, and as director too when the extract said
/// so. Declining keeps the same KvK number from being proposed again. A proposal never names
/// a loop.
/// </summary>
public partial class KvkHoldings
{
    private readonly AppDbContext _db;
    private readonly KvkApi _kvk;
    private readonly StructureEditor _editor;
    private readonly CompanyDataService _companyData;
    private readonly KvkExtractImport _extracts;
    private readonly AuditLog _audit;
    private readonly TimeProvider _clock;
    private readonly IStringLocalizer<SharedResource> L;

    public KvkHoldings(AppDbContext db, KvkApi kvk, StructureEditor editor, CompanyDataService companyData,
        KvkExtractImport extracts, AuditLog audit, TimeProvider clock, IStringLocalizer<SharedResource> L)
    { _db = db; _kvk = kvk; _editor = editor; _companyData = companyData; _extracts = extracts; _audit = audit; _clock = clock; this.L = L; }

    /// <summary>The audit events of the holdings, both recorded: a decline is a decision too.</summary>
    public const string AcceptedEvent = "kvk.holding_accepted";
    public const string DeclinedEvent = "kvk.holding_declined";

    /// <summary>
    /// More than this many companies behind one address is a provider or a holding-group
    /// desk: there only names with a holding word are kept.
    /// </summary>
    public const int BusyAddress = 10;

    /// <summary>Mirror of the upper limit of the structure editor's chain view.</summary>
    private const int MaxLevels = 10;

    /// <summary>
    /// Words of a <b>holding company</b>, not of a holding group. They only order and trim the
    /// hits at an address; this list never reaches the web.
    /// </summary>
    private static readonly string[] HoldingWords =
        ["holding", "holdings", "beheer", "management", "participaties", "participatie", "investments", "invest", "beleggingen", "houdstermaatschappij", "administratiekantoor", "stak", "capital", "ventures", "group", "groep"];

    /// <summary>A house number with an optional letter after it (<c>29a</c>, <c>10-B</c>).</summary>
    [GeneratedRegex(@"^\s*(\d{1,5})\s*-?\s*([A-Za-z])?(?![A-Za-z])")]
    private static partial Regex HouseNumberPattern();

    /// <summary><c>stichting</c> as a word; <c>stichtingenwijk</c> is not an institute.</summary>
    [GeneratedRegex(@"\bstichting\b", RegexOptions.IgnoreCase)]
    private static partial Regex FoundationPattern();

    /// <summary>Exactly two periods in a row; an ellipsis stays.</summary>
    [GeneratedRegex(@"(?<!\.)\.\.(?!\.)")]
    private static partial Regex DoublePeriod();

    /// <summary>Sentences shown to a user never end with two periods.</summary>
    public static string Tidy(string text) => DoublePeriod().Replace(text, ".");

    /// <summary>
    /// A Dutch house number is not always a number: 10-B, 29a. Split within the KvK rule
    /// (up to five digits) and accept a null or an unknown value as not answerable.
    /// </summary>
    public static (int number, string? extension)? SplitHouseNumber(string? text)
    {
        var match = HouseNumberPattern().Match(text ?? "");
        // NumberStyles.None accepts bare digits only. A zero or negative number is treated as
        // unknown; a leading zero such as 007 still parses as 7.
        if (!match.Success || !int.TryParse(match.Groups[1].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var number) || number <= 0)
        {
            return null;
        }
        return (number, match.Groups[2].Success ? match.Groups[2].Value : null);
    }

    /// <summary>Whether a name holds one of the words of a holding company.</summary>
    public static bool HasHoldingWord(string name) => Regex.Split(name.ToLowerInvariant(), @"[^\p{L}\p{N}]+").Any(w => HoldingWords.Contains(w));

    /// <summary>
    /// How strongly a hit points at a holding: holding words, legal form and a registration
    /// as legal person. Used only to <b>order and to trim</b> the hits at one address; outside
    /// a busy address a hit needs at least 2.
    /// </summary>
    public static int Likelihood(KvkSearchResult hit)
    {
        var strong = HasHoldingWord(hit.Name) ? 4 : 0;
        var form = KvkExtractImport.FormOfName(hit.Name);
        // A capital company, a foundation for administration, a European company or a name with
        // "stichting" as a word adds 2. Together with a holding word that gives 6, and 7 when the
        // hit is also a legal person.
        if (LegalStructureRules.IsCapitalCompany(form) || form is LegalForm.StichtingAdministratiekantoor or LegalForm.EuropeanCompany || FoundationPattern().IsMatch(hit.Name))
        {
            strong += 2;
        }
        if (hit.Type == "rechtspersoon")
        {
            strong++;
        }
        return strong;
    }

    /// <summary>The company itself plus every parent above it, bottom-up, at most <see cref="MaxLevels"/> and never round a loop.</summary>
    private async Task<List<Link>> ChainAsync(Guid anchorId, CancellationToken ct)
    {
        var chain = new List<Link>();
        Guid? id = anchorId;
        // The loop stops at a missing row, at MaxLevels companies, or when an id comes round
        // again. A corrupt parent cycle yields the cycle once, and never loops forever.
        while (id is { } current && chain.Count < MaxLevels && chain.All(c => c.Id != current))
        {
            var link = await _db.Customers.AsNoTracking().Where(c => c.Id == current)
                .Select(company => new Link(
                    company.Id,
                    company.DisplayName,
                    company.ParentCustomerId,
                    company.Profile == null ? LegalForm.Unknown : company.Profile.LegalForm,
                    company.Profile == null ? null : company.Profile.KvkNumber,
                    company.StructureKind))
                .SingleOrDefaultAsync(ct);
            if (link is null)
            {
                break;
            }
            chain.Add(link);
            id = link.ParentId;
        }
        return chain;
    }

    /// <summary>
    /// The part of the holdings card that needs no PDF: what the KvK register suggests
    /// above the topmost company of the chain of <paramref name="anchorId"/>.
    /// </summary>
    public async Task<HoldingView?> ViewAsync(Guid anchorId, CancellationToken ct = default)
    {
        var chain = await ChainAsync(anchorId, ct);
        if (chain.Count == 0)
        {
            return null;
        }
        var anchor = chain[0];
        var top = chain[^1];

        // The extract first, then the address. The address is only asked for a company
        // that has no parent yet.
        var proposal = await FromExtractAsync(top, chain, ct) ?? (top == anchor ? await SameAddressAsync(anchor, ct) : null);
        return new HoldingView(anchor.Id, anchor.Name, proposal, top == anchor ? null : top.Id, top == anchor ? null : top.Name);
    }

    /// <summary>
    /// The open extract suggestions of a company that still has no parent and may have
    /// shareholders. Companies already in the chain are skipped, and the first suggestion
    /// that names no loop is proposed.
    /// </summary>
    private async Task<HoldingProposal?> FromExtractAsync(Link company, List<Link> chain, CancellationToken ct)
    {
        if (company.ParentId is not null || !LegalStructureRules.MayHaveShareholders(company.Form))
        {
            return null;
        }
        // KvK numbers of the whole chain, not only the top. An owner that already stands in the
        // chain would be proposed above its own subsidiary.
        var inChain = chain.Select(c => c.Kvk).OfType<string>().ToHashSet();

        var rows = await _db.KvkHoldingSuggestions
            .Where(s => s.CustomerId == company.Id && s.Status == KvkHoldingStatus.Open && s.Source == KvkHoldingSource.Extract)
            .OrderByDescending(s => s.SoleShareholder)      // a sole shareholder first
            .ThenBy(s => s.CreatedAt)
            .ToListAsync(ct);

        foreach (var row in rows.Where(r => !inChain.Contains(r.KvkNumber)))
        {
            var existing = await ExistingAsync(row.KvkNumber, ct);
            // An existing company that is the company itself, or that sits anywhere below it,
            // would close a loop when placed above. Such a row is passed over and stays open, and
            // the next row is tried.
            if (existing is not null && (existing.Id == company.Id || await StructureEditor.WouldLoopAsync(_db, existing.Id, company.Id, ct)))
            {
                continue;                       // a proposal never names a loop
            }
            // Only a candidate not yet in this program is fetched, and only while the row has no
            // FetchedAt. Once a fetch succeeds, the stamp keeps later views from asking the
            // register again; a failed fetch leaves the row unstamped, so the next view tries
            // again.
            if (existing is null && row.FetchedAt is null && (await _kvk.SettingsAsync(ct)).IsConfigured)
            {
                // One basisprofiel per candidate, once.
                var fetched = await _kvk.GetBasisprofielAsync(row.KvkNumber, ct);
                if (fetched.Ok)
                {
                    var company_ = fetched.Value;
                    row.Name = Clip(company_.StatutoryName ?? company_.Name ?? row.Name, 200);
                    row.LegalForm = company_.LegalForm ?? row.LegalForm;
                    var addressText = company_.Address is { } address
                        ? CompanyLocations.AddressText(address.Street, address.HouseNumber, address.Postcode, address.City, address.Country) ?? address.FullText
                        : null;
                    row.AddressText = addressText is null ? null : Clip(addressText, 300);
                    row.FetchedAt = _clock.GetUtcNow();
                    // Saved here because the rows were loaded tracked; the fetched name, form and
                    // address then stay with the suggestion even when it is never accepted.
                    await _db.SaveChangesAsync(ct);
                }
            }
            return new HoldingProposal(company.Id, company.Name, row.KvkNumber, row.Name, row.LegalForm, KvkHoldingSource.Extract, row.SoleShareholder, row.AlsoDirector, row.AddressText, existing?.Id, existing?.Name, await ShareLeftAsync(company.Id, ct));
        }

        return null;
    }

    /// <summary>
    /// What is still open of this company's 100 %, or null when a share is not known or
    /// nothing is left. <see cref="AcceptAsync"/> books the new shareholder with this much.
    /// </summary>
    public async Task<decimal?> ShareLeftAsync(Guid companyId, CancellationToken ct = default)
    {
        var today = DateOnly.FromDateTime(_clock.GetUtcNow().UtcDateTime);
        var shares = (await _db.PersonCompanyRoles.AsNoTracking()
            .Where(r => r.CustomerId == companyId && r.Role == CompanyRole.Shareholder && (r.EndDate == null || r.EndDate >= today))
            .Select(r => r.SharePercent).ToListAsync(ct))
            .Concat(await _db.CompanyRelations.AsNoTracking()
            .Where(r => r.CustomerId == companyId && r.Role == CompanyRole.Shareholder)
            .Select(r => r.SharePercent).ToListAsync(ct)).ToList();

        // No shareholder at all leaves the whole 100 open. One shareholder without a percentage
        // makes the rest unknown, so null is returned rather than a guess.
        if (shares.Count == 0)
        {
            return 100;
        }
        if (shares.Any(s => s is null))
        {
            return null;                                // a shareholder without a share
        }
        // Person and company shares are summed together. For example 60 and 25 leave 15; 60 and 40
        // leave 0 and give null, as does an overbooked 110.
        var left = 100 - shares.Sum(s => s!.Value);
        return left > 0 ? left : null;                  // fully booked or over
    }

    /// <summary>One company of a chain, bottom-up.</summary>
    private sealed record Link(Guid Id, string Name, Guid? ParentId, LegalForm Form, string? Kvk, StructureKind Kind);

    /// <summary>A company that already carries a KvK number in this program.</summary>
    private sealed record Existing(Guid Id, string Name, LegalForm Form);

    /// <summary>The outcome of reading one extract PDF for a company of this structure.</summary>
    /// <param name="Error">The user's words why the extract could not be read, or null.</param>
    /// <param name="Message">One sentence that confirms the read.</param>
    /// <param name="CompanyId">The company the extract is about, when it is one of this structure.</param>
    /// <param name="CompanyName">Its own name, for the messages.</param>
    /// <param name="Payload">The extract sealed again for this company, or null when it names no persons.</param>
    /// <param name="Persons">How many persons the extract names.</param>
    public sealed record ExtractRead(string? Error, string Message = "", Guid? CompanyId = null, string? CompanyName = null, string? Payload = null, int Persons = 0);

    /// <summary>
    /// Searches the KvK register at the company's own address for a holding above it. Only a
    /// capital company with a Dutch address is asked about, and neither the company itself,
    /// a branch, an inactive entry nor an entity that was already answered is proposed.
    /// </summary>
    private async Task<HoldingProposal?> SameAddressAsync(Link company, CancellationToken ct)
    {
        if (!LegalStructureRules.IsCapitalCompany(company.Form))
        {
            return null;
        }
        var settings = await _kvk.SettingsAsync(ct);
        if (!settings.IsConfigured)
        {
            return null;
        }
        var customerAddress = await _db.CompanyProfiles.AsNoTracking().Where(p => p.CustomerId == company.Id)
            .Select(p => new { p.Country, p.Postcode, p.HouseNumber }).SingleOrDefaultAsync(ct);
        // A missing country is taken as the Netherlands; any other country ends the search,
        // because the register search is by Dutch postcode.
        if (customerAddress is null || (customerAddress.Country is not null and not "NL"))
        {
            return null;    // no clean address, nothing the register can be asked with
        }
        var postcode = DutchNumbers.NormalizePostcode(customerAddress.Postcode, "NL");
        if (postcode is null || SplitHouseNumber(customerAddress.HouseNumber) is not { } number)
        {
            return null;
        }

        var search = await _kvk.SearchAddressAsync(postcode, number.number, number.extension, ct);
        if (!search.Ok)
        {
            return null;
        }
        // The search result carries postcodes without a space, for example 1234AB, so the
        // normalised postcode is compacted before it is compared.
        var compactPostcode = postcode.Replace(" ", "", StringComparison.Ordinal);
        bool SameHouse(KvkSearchResult h)
            => h.Postcode is not null
               ? h.Postcode == compactPostcode && SplitHouseNumber(h.HouseNumber) is { } found && found.number == number.number
               : true;      // a hit without an address of its own is kept

        // Not the company itself, active only, no branches and no entity already answered.
        var answered = await _db.KvkHoldingSuggestions.AsNoTracking()
            .Where(s => s.CustomerId == company.Id && s.Status != KvkHoldingStatus.Open)
            .Select(s => s.KvkNumber).ToListAsync(ct);
        var hits = search.Value!
            .Where(h => h.KvkNumber != company.Kvk && h.Active && h.Type != "nevenvestiging" && !answered.Contains(h.KvkNumber))
            .Where(SameHouse)
            .ToList();
        // Busy counts distinct KvK numbers among all hits of the address, before the filters.
        // Eleven different numbers make the address busy, even when only two of them are active
        // holdings.
        var busy = search.Value!.Select(h => h.KvkNumber).Distinct().Count() > BusyAddress;

        // A busy address keeps only names with a holding word; elsewhere a hit must look like a holding.
        var candidates = hits.Where(h => !busy || HasHoldingWord(h.Name)).Where(h => busy || Likelihood(h) >= 2)
            .OrderByDescending(Likelihood).ThenBy(h => h.Name, StringComparer.CurrentCultureIgnoreCase);
        foreach (var hit in candidates)
        {
            var existing = await ExistingAsync(hit.KvkNumber, ct);
            if (existing is not null && (existing.Id == company.Id || await StructureEditor.WouldLoopAsync(_db, existing.Id, company.Id, ct)))
            {
                continue;            // a proposal never names a loop
            }
            return new HoldingProposal(company.Id, company.Name, hit.KvkNumber, hit.Name, KvkExtractImport.FormOfName(hit.Name), KvkHoldingSource.SameAddress, false, false, string.Join(", ", new[] { hit.Street, hit.City }.Where(x => x is not null)), existing?.Id, existing?.Name, await ShareLeftAsync(company.Id, ct));
        }
        return null;
    }

    private async Task<Existing?> ExistingAsync(string kvkNumber, CancellationToken ct)
        => await _db.Customers.AsNoTracking().Where(c => c.Profile != null && c.Profile.KvkNumber == kvkNumber)
            .OrderBy(c => c.Status == CustomerStatus.StructureOnly ? 1 : 0).ThenBy(c => c.CreatedAt)
            .Select(c => new Existing(c.Id, c.DisplayName, c.Profile!.LegalForm))
            .FirstOrDefaultAsync(ct);

    /// <summary>
    /// Accepts a holding proposal: places the company above as shareholder with what is left
    /// of the 100 %. A registration that ended is refused with the register's date, and a
    /// proposal whose link failed stays open until the same action is repeated and completes.
    /// </summary>
    public async Task<StructureEditor.Outcome> AcceptAsync(Guid belowId, string kvkNumber, bool? asClient, ProfileActor actor, CancellationToken ct = default)
    {
        var number = DutchNumbers.NormalizeKvk(kvkNumber);
        if (number is null)
        {
            return StructureEditor.Outcome.Error(L["A KvK number has 8 digits."]);
        }
        var chain = await ChainAsync(belowId, ct);
        if (chain.FirstOrDefault() is not { } anchor)
        {
            return StructureEditor.Outcome.Error(L["This company no longer exists."]);
        }
        if (anchor.ParentId is not null)
        {
            return StructureEditor.Outcome.Error(Tidy(L["{0} already has a parent company.", anchor.Name]));
        }

        var suggestion = await _db.KvkHoldingSuggestions.SingleOrDefaultAsync(s => s.CustomerId == belowId && s.KvkNumber == number, ct);
        var existing = await ExistingAsync(number, ct);
        // This reads as (existing is the company itself) or (the anchor carries this number
        // itself). Either one would make the company its own holding.
        if (existing is not null && existing.Id == belowId || anchor.Kvk == number)
        {
            return StructureEditor.Outcome.Error(L["A company cannot be its own holding."]);
        }
        // A holding that is new to this program needs the yes-or-no answer on becoming a client
        // before anything is fetched or written.
        if (existing is null && asClient is null)
        {
            return StructureEditor.Outcome.Error(L["Add this company as a client too? Choose Yes or No."]);
        }

        KvkCompany? basisprofiel = null;
        string name;
        LegalForm form;
        if (existing is not null)
        {
            name = existing.Name;
            form = existing.Form;
        }
        else
        {
            var fetched = await _kvk.GetBasisprofielAsync(number, ct);
            if (fetched.Ok)
            {
                var company = fetched.Value!;
                basisprofiel = company;
                name = Clip(company.StatutoryName ?? company.Name ?? suggestion?.Name ?? number, 200);
                form = company.LegalForm ?? KvkExtractImport.FormOfName(name);
                if (company.EndDate is { } ended)
                {
                    return StructureEditor.Outcome.Error(L["KVK says the registration of {0} ended on {1}. It is not placed above {2}.", name, ended.ToString("d MMMM yyyy", LocalizerCulture.FormatCulture(L)), anchor.Name]);
                }
            }
            else if (fetched.Problem == KvkProblem.NotConfigured && suggestion is not null)
            {
                name = suggestion.Name;     // the name came with the suggestion
                form = suggestion.LegalForm;
            }
            else
            {
                return StructureEditor.Outcome.Error(L["The holding was not added: {0}", L[KvkApi.Message(fetched.Problem)]]);
            }
        }

        // The form decides before anything is written.
        var verdict = LegalStructureRules.Check(new RuleHolder(false, form, name), new RuleTarget(anchor.Form, anchor.Name, anchor.Kind), CompanyRole.Shareholder);
        if (!verdict.Allowed)
        {
            return StructureEditor.Outcome.Error(Tidy($"{L["{0} is not placed above {1}.", name, anchor.Name]} {LegalStructureRules.Say(L, verdict)}"));
        }

        var placed = await _editor.NewCompanyAsync(belowId, name, number, form, null, asClient, ct);
        // The placed key must parse as a company key; any other key has no holding id to link,
        // fill or audit.
        if (!placed.Ok || StructureKeys.Parse(placed.Key) is not ('c', var holdingId, _))
        {
            return placed.Ok ? StructureEditor.Outcome.Error(L["The holding could not be made."]) : placed;
        }

        // A new holding gets the register's data.
        if (existing is null && basisprofiel is not null)
        {
            await FillAsync(holdingId, basisprofiel, actor, ct);
        }
        // The share is worked out after the holding is placed, just before the link, so it
        // reflects what is booked at that moment.
        var share = await ShareLeftAsync(belowId, ct);
        var link = await _editor.LinkAsync(belowId, placed.Key!, StructureKeys.Company(belowId), CompanyRole.Shareholder, share, ct);
        if (!link.Ok)
        {
            // The suggestion is neither marked nor saved on this path, so it stays open. Repeating
            // the accept then finds the holding by its number and only links it again.
            return StructureEditor.Outcome.Error(placed.Message + " " + link.Message);   // the follow-up states what remains
        }

        var remaining = new List<string>();
        // The director link runs only when the extract named the organisation as a director too.
        // Its failure does not undo the share; it is only reported.
        if (suggestion?.AlsoDirector == true && await _editor.LinkAsync(belowId, placed.Key!, StructureKeys.Company(belowId), CompanyRole.Director, null, ct) is { Ok: false } director)
        {
            remaining.Add(director.Message);    // the share is booked, the rest states what remains
        }
        var now = _clock.GetUtcNow();
        // An accept without a stored row still leaves a decided row, so the same number is counted
        // as answered later. Such a row is recorded with the SameAddress source.
        suggestion ??= _db.KvkHoldingSuggestions.Add(new KvkHoldingSuggestion
        {
            Id = Guid.NewGuid(), CustomerId = belowId, KvkNumber = number, Name = name, LegalForm = form,
            Source = KvkHoldingSource.SameAddress, CreatedAt = now,
        }).Entity;
        suggestion.Status = KvkHoldingStatus.Accepted;
        suggestion.DecidedAt = now;
        suggestion.DecidedByName = Clip(actor.Name, 200);
        // A share of 15 is recorded as "15 %", and an unknown share as "-". Client is filled only
        // for a holding new to this program.
        _audit.Add(AcceptedEvent, belowId, "Customer", belowId.ToString(), new { Parent = anchor.Name, Name = name, HoldingId = holdingId, Kvk = number, Source = suggestion.Source.ToString(), Percent = share is { } p ? p.ToString("0.##", CultureInfo.InvariantCulture) + " %" : "-", suggestion.AlsoDirector, AlreadyClient = existing is not null, Client = existing is null ? asClient.GetValueOrDefault() ? "Yes" : "No (structure only)" : null });
        await _db.SaveChangesAsync(ct);

        var done = share is null
            ? L["{0} is now above {1} as shareholder. Fill in its percentage in the structure.", name, anchor.Name]
            : L["{0} is now above {1} as shareholder ({2}). Change the percentage in the structure if it is not right.", name, anchor.Name, CompanyGroups.FormatShare(share.Value)];
        return new StructureEditor.Outcome(true, Tidy(string.Join(" ", new[] { placed.Message, done }.Concat(remaining))), placed.Key);
    }

    /// <summary>
    /// Turns a declined answer into an exclusion, so the same hit is not asked again.
    /// Recorded, never hidden.
    /// </summary>
    public async Task<StructureEditor.Outcome> DeclineAsync(Guid belowId, string kvkNumber, string name, ProfileActor actor, CancellationToken ct = default)
    {
        var company = await _db.Customers.AsNoTracking().Where(c => c.Id == belowId).Select(c => c.DisplayName).SingleOrDefaultAsync(ct);
        // The KvK number is normalised only when the company exists, so the error names the first
        // problem found.
        var number = company is null ? null : DutchNumbers.NormalizeKvk(kvkNumber);
        if (company is null || number is null)
        {
            return StructureEditor.Outcome.Error(company is null ? L["This company no longer exists."] : L["A KvK number has 8 digits."]);
        }

        var now = _clock.GetUtcNow();
        // A decline of a number that has no row yet creates one and marks it declined at once. A
        // blank name falls back to the number itself.
        var suggestion = await _db.KvkHoldingSuggestions.SingleOrDefaultAsync(s => s.CustomerId == belowId && s.KvkNumber == number, ct)
            ?? _db.KvkHoldingSuggestions.Add(new KvkHoldingSuggestion
            {
                Id = Guid.NewGuid(), CustomerId = belowId, KvkNumber = number,
                Name = Clip(string.IsNullOrWhiteSpace(name) ? number : name.Trim(), 200),
                LegalForm = KvkExtractImport.FormOfName(name ?? ""), Source = KvkHoldingSource.SameAddress, CreatedAt = now,
            }).Entity;
        suggestion.Status = KvkHoldingStatus.Declined;
        suggestion.DecidedAt = now;
        suggestion.DecidedByName = Clip(actor.Name, 200);
        _audit.Add(DeclinedEvent, belowId, "Customer", belowId.ToString(), new { Company = company, suggestion.Name, Kvk = number, Source = suggestion.Source.ToString() });
        await _db.SaveChangesAsync(ct);
        return new StructureEditor.Outcome(true, Tidy(L["Noted: {0} is not proposed again for {1}.", suggestion.Name, company]));
    }

    /// <summary>
    /// Records the organisations an extract names as owners of this company, one open
    /// suggestion per KvK number. The company's own number and numbers already suggested
    /// for it are skipped.
    /// </summary>
    public async Task<int> AddFromExtractAsync(Guid companyId, KvkExtract extract, CancellationToken ct = default)
    {
        var own = await _db.CompanyProfiles.AsNoTracking().Where(p => p.CustomerId == companyId).Select(p => p.KvkNumber).SingleOrDefaultAsync(ct);
        var known = await _db.KvkHoldingSuggestions.AsNoTracking().Where(s => s.CustomerId == companyId).Select(s => s.KvkNumber).ToListAsync(ct);
        // Only organisations in an owning role count. Known numbers include decided rows too, so a
        // declined owner is not reopened by reading the extract again.
        var groups = extract.Entries
            .Where(e => e.IsOrganisation && e.Role is ExtractRole.SoleShareholder or ExtractRole.Owner or ExtractRole.Shareholder)
            .Select(e => (Entry: e, Number: DutchNumbers.NormalizeKvk(e.KvkNumber)))
            .Where(x => x.Number is not null && x.Number != own && !known.Contains(x.Number))
            .GroupBy(x => x.Number!, StringComparer.Ordinal)
            .ToList();
        var now = _clock.GetUtcNow();
        foreach (var group in groups)
        {
            // The name of the first entry of the group is used.
            var name = Clip(group.First().Entry.Name, 200);
            _db.KvkHoldingSuggestions.Add(new KvkHoldingSuggestion
            {
                Id = Guid.NewGuid(), CustomerId = companyId, KvkNumber = group.Key, Name = name, LegalForm = KvkExtractImport.FormOfName(name),
                Source = KvkHoldingSource.Extract, Status = KvkHoldingStatus.Open, CreatedAt = now,
                SoleShareholder = group.Any(x => x.Entry.Role == ExtractRole.SoleShareholder),
                AlsoDirector = extract.Entries.Any(e => e.IsOrganisation && e.Role == ExtractRole.Director && DutchNumbers.NormalizeKvk(e.KvkNumber) == group.Key),
            });
        }
        if (groups.Count > 0)
        {
            await _db.SaveChangesAsync(ct);
        }
        return groups.Count;
    }

    /// <summary>
    /// Reads one extract PDF and records the owners it names. The company the extract is
    /// about must already be in the chain of <paramref name="anchorId"/>.
    /// </summary>
    public async Task<ExtractRead> ReadExtractAsync(Guid anchorId, IFormFile file, CancellationToken ct = default)
    {
        var (error, extract, payload) = await _extracts.ReadNewAsync(file, ct);
        if (error is not null || extract is null)
        {
            return new ExtractRead(error ?? L["The file could not be read."]);
        }

        var number = DutchNumbers.NormalizeKvk(extract.KvkNumber);
        var chain = await ChainAsync(anchorId, ct);
        // The extract must be about a company already in the chain, matched by KvK number. An
        // extract of a company outside the chain records nothing.
        var company = number is null ? null : chain.FirstOrDefault(c => c.Kvk == number);
        if (company is null)
        {
            var about = extract.Company.TradeNames.FirstOrDefault() ?? extract.CompanyName ?? "?";
            return new ExtractRead(number is null
                ? L["No KvK number was found in this extract."]
                : L["This extract is about {0} (KvK {1}), which is not in this structure yet. Place the holding above first, then read its extract here.", about, number]);
        }

        var added = await AddFromExtractAsync(company.Id, extract, ct);
        var persons = extract.Entries.Count(e => !e.IsOrganisation);
        var message = added > 0
            ? L["The extract of {0} was read: it names a company above it. See the suggestion.", company.Name]
            : L["The extract of {0} was read. It names no new company as its shareholder.", company.Name];
        // The extract is resealed only when it names persons. An extract that names organisations
        // alone returns no payload.
        return new ExtractRead(null, Tidy(message), company.Id, company.Name, persons > 0 ? _extracts.ResealForNew(payload, company.Id) : null, persons);
    }

    /// <summary>
    /// Writes the register's data into a new holding through the same edit as the customer
    /// form: name, seat address, founding date, website and activities, with one audit entry.
    /// </summary>
    private async Task FillAsync(Guid holdingId, KvkCompany company, ProfileActor actor, CancellationToken ct)
    {
        var edit = await _companyData.BeginAsync(holdingId, actor, "kvk", ct);
        // When no edit can be started, nothing is written and the accept goes on without the
        // register's data.
        if (edit is null)
        {
            return;
        }
        var values = new Dictionary<string, string?> { ["LegalName"] = company.StatutoryName ?? company.Name };
        // A postal address is not a seat and is not booked. A country this program does not know
        // is left out, while the street and city are still written.
        if (company.Address is { IsPostal: false } seat)
        {
            // Only a country this program knows is booked.
            if (Countries.IsKnown(seat.Country))
            {
                values["Country"] = seat.Country;
            }
            values["Street"] = seat.Street; values["HouseNumber"] = seat.HouseNumber; values["Postcode"] = seat.Postcode; values["City"] = seat.City;
        }
        if (company.FoundedOn is { } founded)
        {
            values["FoundedOn"] = CompanyFields.Date(founded);
        }
        if (company.Websites.FirstOrDefault() is { } website)
        {
            values["Website"] = website;
        }
        _companyData.SetAll(edit, values, false);
        if (company.Activities.Count > 0)
        {
            SbiActivities.Sync(_db, holdingId, [], company.Activities);
        }
        await _companyData.CommitAsync(edit, new CompanyCommit { AuditEvent = "customer.kvk_applied", AuditDetails = new { company.KvkNumber, Source = "holding suggestion" }, Notify = false }, ct);
    }

    /// <summary>Cuts text to its length in the database.</summary>
    private static string Clip(string text, int max)
        => text.Length <= max ? text : text[..max];
}
