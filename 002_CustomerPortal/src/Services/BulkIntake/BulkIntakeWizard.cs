using CustomerPortal.Data;
using CustomerPortal.Services.Companies;
using CustomerPortal.Services.DocumentRequests;
using CustomerPortal.Services.Persons;
using CustomerPortal.Services.Recognition;
using CustomerPortal.Services.Woz;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;

namespace CustomerPortal.Services.BulkIntake;

/// <summary>
/// The bulk intake role wizard (7.5) — the branching assistant that carries a document from "what is this?"
/// to "this person works for that company, in that role". The wizard is the interface; the business logic is
/// <see cref="BulkIntakeService" /> and <see cref="BulkIntakeRuleService" />.
/// </summary>
public partial class BulkIntakeWizard(
    AppDbContext db, BulkIntakeService bulk, BulkIntakeRuleService rules, BulkIntakeStorage storage,
    BulkIntakeSignal signal, PersonService persons, FamilyService families, CompanyCreation creation,
    CompanyLocations locations, DocumentRequestService requests, AuditLog audit, TimeProvider clock,
    CustomerPortal.Services.Recognition.TextExtractor extractor, BulkIntakeQuestions questions,
    IStringLocalizer<SharedResource> L, CustomerPortal.Services.Recognition.LearnedLayoutService layouts)
{
    /// <summary>What a company card answers with when the real details were withheld (7.5.3).</summary>
    public const string NotChosenReason = "person_not_chosen";

    /// <summary>The most persons a name search offers.</summary>
    public const int MaxSearchResults = 50;

    /// <summary>How much of the doubt sum the review step can show without swamping the browser.</summary>
    public const int MaxDoubtShown = 50;

    /// <summary>The event name the self-learning loop reads back (7.5.14).</summary>
    public const string AddressChosenEvent = "bulk_intake.address_chosen";

    /// <summary>The company roles a role code of the wizard stands for; an unknown code means director.</summary>
    public static IReadOnlyList<CompanyRole> RolesOf(string code) => code switch
    {
        "partner" => [CompanyRole.Partner],
        "dga" => [CompanyRole.Director, CompanyRole.Shareholder],
        "owner" => [CompanyRole.Owner],
        "shareholder" => [CompanyRole.Shareholder],
        _ => [CompanyRole.Director],
    };

    /// <summary>
    /// The role code the wizard starts with: the role the document named, read against the legal form, or
    /// else the usual role for the legal form.
    /// </summary>
    public static string DefaultRole(CompanyRole? found, LegalForm form) => found switch
    {
        CompanyRole.Partner or CompanyRole.LimitedPartner => "partner",
        CompanyRole.Owner => LegalFormRoles.IsPartnership(form) ? "partner" : "owner",
        CompanyRole.Shareholder => form == LegalForm.PrivateLimitedCompany ? "dga" : "shareholder",
        CompanyRole.Director => form == LegalForm.PrivateLimitedCompany ? "dga" : "director",
        _ => LegalForms.RuleForm(form) switch
        {
            LegalForm.GeneralPartnership or LegalForm.LimitedPartnership or LegalForm.ProfessionalPartnership => "partner",
            LegalForm.PrivateLimitedCompany => "dga",
            LegalForm.SoleProprietorship => "owner",
            _ => "director",
        },
    };

    /// <summary>
    /// Who the document names: the persons in a KvK extract (7.5.3), each with the certain match among the
    /// existing persons with the same surname, if there is one.
    /// </summary>
    public async Task<List<(string, string, DateOnly?, BulkPersonMatch?)>> ExtractPersonsAsync(DocumentRequestViewer viewer, Guid userId, Guid intakeId,
        Guid itemId, CancellationToken ct = default)
    {
        var people = new List<(string, string, DateOnly?, BulkPersonMatch?)>();
        var read = await bulk.ReadItemAsync(viewer, userId, itemId, ct);
        // The item must belong to this intake; a missing item or one from another batch yields an
        // empty list rather than an error.
        if (read is not ({ BulkIntakeId: var id } item, _) || id != intakeId)
            return people;                              // not this batch (or not there): nobody

        var extracted = await extractor.ExtractAsync(item.FileName, read.Value.Item2, ct);
        var match = await layouts.MatchAsync(extracted, DocumentContext.None, ct);

        // A learned document hands over the very printed labels the code scanner below reads.
        var found = FoundEntities.Read("kvk-extract", extracted.Text, match).Persons
            .Where(e => !e.IsOrganisation && e.Name.Length > 0);
        foreach (var e in found)
        {
            // The taught birth date first, the entry's own as the fallback.
            var born = BulkClassifier.TaughtDate(e.BirthDate) ?? e.Entry?.DateOfBirth;
            var person = new BulkIntakePerson
            {
                Key = BulkIntakeRules.NameKey(e.Name),
                Name = e.Name,
                DateOfBirth = born,
            };
            // The surname is taken as the last word of the name key, so "jan de vries" searches on
            // "vries"; the search is a lowercase substring match capped at MaxSearchResults.
            string[] parts = person.Key.Split(' ');
            var surname = parts[^1];
            var people_ = await db.Persons.AsNoTracking()
                .Where(p => p.LastName.ToLower().Contains(surname))
                .Take(MaxSearchResults).ToListAsync(ct);
            var name = e.Name;
            // Only a certain match is attached; an uncertain candidate leaves the match null. The
            // role label falls back from the entry heading to the function, then to "KvK".
            people.Add(new(name, e.Entry?.Heading ?? e.Function ?? "KvK",
                born, Matches(person, people_, []).FirstOrDefault(m => m.Certain)));
        }
        return people;
    }

    /// <summary>
    /// Creates the company from the step's input (7.5.3), with up to three extra locations. A KvK number
    /// another company already has is refused with that company's name.
    /// </summary>
    public async Task<Guid> CreateCompanyAsync(DocumentRequestViewer viewer, Guid userId, string actor, Guid intakeId,
        BulkCompanyInput input, Guid accountManagerId, CancellationToken ct = default)
    {
        // A company can only be created while the intake has no customer yet; once one is set, the
        // step is closed.
        if ((await ReviewableAsync(viewer, userId, intakeId, ct)).CustomerId is not null)
            throw new BulkIntakeException(L["This intake can't be changed now."]);
        var name = input.Name?.Trim();
        if (string.IsNullOrEmpty(name))
            throw new BulkIntakeException(L["Fill in the company's name."]);
        string? kvk = null;
        if (!string.IsNullOrWhiteSpace(input.KvkNumber))
        {
            if ((kvk = DutchNumbers.ParseTypedKvk(input.KvkNumber)) is null)
                throw new BulkIntakeException(L["A KvK number has 8 digits, like 12345678."]);
            // A KvK number is refused when any existing profile holds it, naming that company so
            // the advisor can pick it instead of creating a duplicate.
            if (await db.CompanyProfiles.AsNoTracking().Where(p => p.KvkNumber == kvk)
                .Join(db.Customers, p => p.CustomerId, c => c.Id, (p, c) => c.DisplayName).FirstOrDefaultAsync(ct) is { } existing)
                throw new BulkIntakeException(L["{0} has this KvK number already: choose it with \"Choose another company\".", existing]);
        }
        // The license check runs after input validation, so typing errors are reported before a
        // license refusal.
        if (await creation.CheckLicenseAsync(ct) is { } message)
            throw new BulkIntakeException(message);

        // The advisor must be active and one this viewer may manage; otherwise the same "Choose an
        // advisor" error is given.
        var manager = await db.AccountManagers.AsNoTracking()
            .SingleOrDefaultAsync(m => m.Id == accountManagerId && m.IsActive, ct) is { } found && viewer.MayManage(found.Id)
            ? found : throw new BulkIntakeException(L["Choose an advisor."]);
        var now = clock.GetUtcNow();
        var address = BulkEvidence.FromParts(string.Join(" ", new[] { input.Street, input.HouseNumber }.Where(s => !string.IsNullOrWhiteSpace(s))),
            input.Postcode, input.City);
        // Split exactly like a documented location.
        var (number, addition) = WozAddresses.ParseHouseNumber(input.HouseNumber, null);
        var customer = new Customer
        {
            Id = Guid.NewGuid(),
            CustomerKey = await creation.NewCustomerKeyAsync(ct),
            DisplayName = name.Length <= 200 ? name : name[..200],
            AccountManagerId = manager.Id,
            PreferredLanguage = "nl",
            CreatedAt = now,
            UpdatedAt = now,
        };
        db.Customers.Add(customer);
        db.CompanyProfiles.Add(new CompanyProfile
        {
            CustomerId = customer.Id,
            LegalForm = Enum.IsDefined(input.LegalForm) ? input.LegalForm : LegalForm.Unknown,
            KvkNumber = kvk,
            Street = Blank(input.Street), HouseNumber = Blank(input.HouseNumber),
            Postcode = WozAddresses.NormalizePostcode(input.Postcode) ?? Blank(input.Postcode), City = Blank(input.City),
            UpdatedAt = now,
        });
        await creation.CreateAsync(customer, new Dictionary<string, string?> { ["Name"] = customer.DisplayName, ["KvK number"] = kvk,
            ["Legal form"] = input.LegalForm.ToString(), ["Advisor"] = manager.DisplayName, ["Source"] = "ZIP intake wizard",
        }, ct);
        // CreateAsync may already have made a main location; if so it is updated in place,
        // otherwise mainId is null and a new one is saved.
        var mainId = await db.CompanyLocations.Where(l => l.CustomerId == customer.Id && l.IsMain).Select(l => (Guid?)l.Id).FirstOrDefaultAsync(ct);
        // A main location is only written when a house number was parsed and there is a street or
        // a usable address.
        if (number is not null && (address is not null || !string.IsNullOrWhiteSpace(input.Street)))
            await locations.SaveAsync(customer.Id, mainId, new LocationInput
            {
                Street = Blank(input.Street), HouseNumber = number, HouseNumberAddition = addition,
                Postcode = WozAddresses.NormalizePostcode(input.Postcode) ?? Blank(input.Postcode), City = Blank(input.City),
                IsMain = true,
            }, actor ?? "", ct);

        // Up to three extra locations, each once; the main one and postal addresses are left out.
        var mainKey = LocationAddress.Key(WozAddresses.NormalizePostcode(input.Postcode), number, addition, "NL");
        // Extras without a location key, with the main's key, or at a postal street are skipped;
        // duplicates by key are dropped before the cap of three.
        foreach (var extra in input.ExtraLocations
                .Where(a => (a.LocationKey is { } k && k != mainKey) && !LocationAddress.IsPostal(a.Street)).DistinctBy(a => a.LocationKey).Take(3))
        {
            // A dash in the house number is read as a separator, so "12-A" parses like "12 A";
            // when no number is parsed, the raw text is kept.
            var (extraNumber, extraAddition) = WozAddresses.ParseHouseNumber(extra.HouseNumber.Replace('-', ' '), null);
            await locations.SaveAsync(customer.Id, null, new LocationInput { Street = extra.Street, HouseNumber = extraNumber ?? extra.HouseNumber,
                HouseNumberAddition = extraAddition, Postcode = extra.Postcode, City = extra.City }, actor ?? "", ct);
        }
        await BulkIntakeChanges.RecordAsync(db, intakeId, "company", customer.Id, customer.DisplayName,
            clock, "own", ct: ct);
        // Everything added above is saved in one call, and only then is the company attached to
        // the intake, so the intake never points at an unsaved customer.
        await db.SaveChangesAsync(ct);
        await bulk.SetCompanyAsync(viewer, userId, intakeId, customer.Id, ct);
        return customer.Id;
    }

    /// <summary>
    /// Which steps are done: the company chosen, nobody left undecided, every chosen owner linked,
    /// no file in doubt or waiting for approval, and the questions answered.
    /// </summary>
    public async Task<BulkWizardProgress> ProgressAsync(CustomerPortal.Data.BulkIntake intake, CancellationToken ct = default)
    {
        var decisions = await db.BulkIntakePersons.AsNoTracking().Where(p => p.BulkIntakeId == intake.Id)
            .Select(p => p.Decision).ToListAsync(ct);
        var items = await db.BulkIntakeItems.AsNoTracking()
            .Where(i => i.BulkIntakeId == intake.Id && !i.BucketByStaff
                && (i.Status == BulkItemStatus.Read || i.Status == BulkItemStatus.Failed))
            .Select(i => i.Bucket).ToListAsync(ct);
        var finished = intake.Status is BulkIntakeStatus.Approving or BulkIntakeStatus.Done;
        var open = intake.CustomerId is null ? 0 : (await questions.LoadAsync(intake, ct)).Open;
        return new BulkWizardProgress(intake.CustomerId is not null,
            decisions.Count(d => d == BulkPersonDecision.Open), decisions.Count(d => d == BulkPersonDecision.Chosen),
            items.Count(b => b == BulkBucket.Doubt), items.Count(b => b == BulkBucket.Important), finished, open);
    }

    /// <summary>
    /// The address staff chose for the company (7.5.14): kept on the intake for the proposal, and
    /// with a company linked made its main location.
    /// </summary>
    public async Task<string> ChooseAddressAsync(DocumentRequestViewer viewer, Guid userId, string? actor, Guid intakeId,
        BulkAddress chosen, CancellationToken ct = default)
    {
        var intake = await ReviewableAsync(viewer, userId, intakeId, ct);
        var proposal = await ProposalAsync(intakeId, ct);
        var row = await db.BulkIntakes.SingleAsync(b => b.Id == intakeId, ct);
        row.ChosenAddress = chosen.Packed;
        row.ChosenAddressBy = actor;
        row.UpdatedAt = clock.GetUtcNow();
        audit.Add(AddressChosenEvent, intake.CustomerId, "BulkIntake", intakeId.ToString(),
            new { chosen.Postcode, chosen.HouseNumber, Proposed = proposal.Address?.Key }, actorName: actor);
        await db.SaveChangesAsync(ct);
        if (intake.CustomerId is { } customerId)
            await ApplyAddressAsync(customerId, chosen,
                proposal.Locations.Where(l => l.FromExtract).Select(l => l.Address.LocationKey).ToHashSet(), actor ?? "", ct);
        return L["The address is now {0}.", string.Join(" ", new[] { chosen.Street, chosen.HouseNumber, chosen.Postcode, chosen.City }
            .Where(s => !string.IsNullOrWhiteSpace(s)))];
    }

    private async Task ApplyAddressAsync(Guid customerId, BulkAddress chosen, IReadOnlySet<string> kvkPlaces,
        string actor, CancellationToken ct)
    {
        // The chosen address is keyed the same way as stored locations so an existing place at
        // that address can be recognised.
        var (number, addition) = WozAddresses.ParseHouseNumber(chosen.HouseNumber.Replace('-', ' '), null);
        var key = LocationAddress.Key(chosen.Postcode, number, addition, "NL");
        var places = await db.CompanyLocations.AsNoTracking().Where(l => l.CustomerId == customerId).ToListAsync(ct);
        // When several locations share the key, the current main is preferred; making it main
        // again ends the step without writing a new location.
        if (places.Where(l => LocationAddress.Key(l) == key).OrderByDescending(l => l.IsMain).FirstOrDefault() is { } existing)
        {
            await locations.MakeMainAsync(customerId, existing.Id, actor, ct);
            return;
        }
        // A main from the KvK (or at a KvK place) stays as it is and the chosen address becomes a new main;
        // a hand-made main is moved to the chosen address (4.16.9).
        var main = places.FirstOrDefault(l => l.IsMain);
        // A main counts as from the KvK when it has a vestigingsnummer, has KvK as source, or sits
        // at one of the KvK places.
        var overriding = main is not null && (main.Vestigingsnummer is not null || main.Source == LocationSource.Kvk
            || LocationAddress.Key(main) is { } mainKey && kvkPlaces.Contains(mainKey));
        // Overriding starts from an empty input, so nothing of the KvK main is copied and it
        // remains; a hand-made main is copied and then moved.
        var input = main is null || overriding ? new LocationInput() : LocationInput.From(main);
        input.Street = chosen.Street;
        input.HouseNumber = number;
        input.HouseNumberAddition = addition;
        input.Postcode = chosen.Postcode;
        input.City = chosen.City;
        input.Country = "NL";
        input.IsMain = true;
        input.IsActive = true;
        var error = await locations.SaveAsync(customerId,
            main is null || overriding ? null : main.Id, input, actor, ct);
        // SaveAsync reports failure as a message string, which is raised so the wizard shows it.
        if (!string.IsNullOrEmpty(error))
            throw new BulkIntakeException(error);
    }

    private static string? Clip(string? value, int max) => value is not null && value.Length > max ? value[..max] : value;
}
