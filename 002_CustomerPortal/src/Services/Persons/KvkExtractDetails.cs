/*
 * Turns a parsed trade-register extract into grouped proposals for a customer and applies the ones
 * a user ticks. PreviewAsync and ApplyAsync both go through PlansAsync, which builds a company, an
 * SBI and a locations plan, and a WWFT plan unless the legal form is a private individual. Each
 * plan pairs display fields with Apply delegates that close over the data loaded for that call. A
 * preview returns only the display fields. Applying runs the delegates of the ticked fields and
 * records each changed group. ApplyAsync is called twice, first for every group but the WWFT file
 * and then for the WWFT file; the first call stores the company edit in the `editing` field, where
 * the company delegates and the company commit find it.
 */
using System.Globalization;
using CustomerPortal.Data;
using CustomerPortal.Services.Companies;
using CustomerPortal.Services.Kvk;
using CustomerPortal.Services.Localization;
using CustomerPortal.Services.Wwft;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;

namespace CustomerPortal.Services.Persons;

/// <summary>
/// What a KVK extract adds to a company beyond the people and their roles: the registered name,
/// trade names, numbers, legal form, founding date, addresses and contacts; the SBI activities; the
/// locations; and the WWFT file — client verification through the trade register, the representative
/// and the UBO candidates.
/// <para>
/// People and roles are <see cref="KvkExtractImport"/>'s. Each part of the extract is offered on its
/// own and is always compared with what the portal has; an extract of another company is shown but
/// nothing of it is ticked, and the UBOs are never marked as confirmed.
/// </para>
/// </summary>
public class KvkExtractDetails(
    AppDbContext db,
    SbiActivities sbi,
    CompanyLocations locations,
    WwftService wwft,
    AuditLog audit,
    TimeProvider clock,
    IStringLocalizer<SharedResource> L,
    CompanyDataService companyData)
{
    /// <summary>
    /// The company edit begun by ApplyAsync's first call when the company group is chosen.
    /// Otherwise it stays as it was, and Set in CompanyPlan writes nothing while it is null. It is
    /// read when a delegate runs, not when the delegate is built.
    /// </summary>
    private CompanyEdit? editing;

    /// <summary>The company-details audit events, kept as they are for the history.</summary>
    public const string CompanyAppliedEvent = "customer.kvk_extract_company_applied";
    public const string LocationsAppliedEvent = "customer.kvk_extract_locations_applied";
    /// <summary>
    /// Tags the SBI replacement and the company edit begun in ApplyAsync as coming from an extract.
    /// </summary>
    public const string SbiSource = "kvk-extract";

    /// <summary>The portal's legal form for the one on the extract, or null when it has none.</summary>
    public static LegalForm? FormOf(KvkExtract x) => KvkLegalForms.Map(x.LegalForm, x.LegalForm);

    /// <summary>
    /// What an extract gives, for the preview: every part it states, with the portal's current value
    /// beside it. Nothing changes.
    /// </summary>
    public async Task<List<ExtractGroup>> PreviewAsync(Guid customerId, KvkExtract x, IReadOnlyList<ExtractRow> people, bool otherCompany, CancellationToken ct = default)
    {
        // Read without tracking: a preview only compares and never runs the Apply delegates.
        // SingleAsync throws when the customer does not exist.
        var customer = await db.Customers.AsNoTracking().Include(c => c.Profile).SingleAsync(c => c.Id == customerId, ct);
        var all = await db.CompanyLocations.AsNoTracking().Where(l => l.CustomerId == customerId).ToListAsync(ct);
        var file = await db.WwftFiles.AsNoTracking().SingleOrDefaultAsync(f => f.CustomerId == customerId, ct);
        // A customer without a profile is compared against a new empty profile, so every company
        // field shows no current value; that profile is never added to the context.
        var plans = await PlansAsync(customer, customer.Profile ?? new CompanyProfile { CustomerId = customerId }, all, file, x, people, otherCompany, ct);
        // Only the display fields leave the method; the Apply delegates of the plans are dropped.
        return plans.Select(p => new ExtractGroup(p.Group, GroupTitle(p.Group), [.. p.Items.Select(i => i.Field)], p.Notes)).ToList();
    }

    /// <summary>The heading a part's changes are filed under.</summary>
    public static string GroupTitle(string group) => group switch
    {
        "company" => "Company details",
        "sbi" => "SBI activities",
        "locations" => "Locations",
        "wwft" => "WWFT file",
        _ => "People and roles",
    };

    /// <summary>
    /// Applies the chosen fields of the chosen parts of an already saved extract. It is called twice:
    /// before the people with <paramref name="groupsBeforePeople"/> set, for every part but the WWFT
    /// file, and after them for the WWFT file. A field that is already the same is skipped. The
    /// returned map says what each applied part changed, for the page's report.
    /// </summary>
    public async Task<Dictionary<string, List<string>>> ApplyAsync(
        Guid customerId, KvkExtract x, IReadOnlyList<ExtractRow> people, bool otherCompany, IReadOnlyCollection<string> groups, IReadOnlyCollection<string> fields, bool groupsBeforePeople, ExtractApplyContext context, CancellationToken ct = default)
    {
        // Tracked this time, so the edits the delegates make to the profile and the locations end
        // up as changes in the context.
        var customer = await db.Customers.Include(c => c.Profile).SingleAsync(c => c.Id == customerId, ct);
        var profile = customer.Profile;
        if (profile is null && groupsBeforePeople && groups.Contains("company"))
        {
            profile = new CompanyProfile { CustomerId = customerId, UpdatedAt = clock.GetUtcNow() };
            db.CompanyProfiles.Add(profile);
            customer.Profile = profile;
        }

        if (groupsBeforePeople && groups.Contains("company"))
        {
            // Begun before the plans are built so that Set inside the company delegates finds it.
            // It is also stored on the context, so the caller can reach it after this call.
            editing = context.CompanyEdit = companyData.Begin(customer, context.Actor, SbiSource);
        }

        // The tracked list is handed to the location delegates. A new location is added to this
        // same list, so later rows and SetMain see it.
        var all = await db.CompanyLocations.Where(l => l.CustomerId == customerId).ToListAsync(ct);
        var file = await db.WwftFiles.SingleOrDefaultAsync(f => f.CustomerId == customerId, ct);
        var plans = await PlansAsync(customer, profile ?? new CompanyProfile { CustomerId = customerId }, all, file, x, people, otherCompany, ct);

        var result = new Dictionary<string, List<string>>();
        // `!=` and `==` have equal precedence and group left to right, so this reads `(Group !=
        // "wwft") == groupsBeforePeople`. With true it keeps company, sbi and locations; with
        // false it keeps only wwft. In both cases the group must also be chosen.
        foreach (var plan in plans.Where(p => groups.Contains(p.Group) && p.Group != "wwft" == groupsBeforePeople))
        {
            var changes = new List<string>();
            var applied = new List<string>();
            // A ticked field whose values are already the same is skipped, so repeating an apply
            // adds nothing.
            foreach (var item in plan.Items.Where(i => fields.Contains(i.Field.Key) && !i.Field.Same))
            {
                // Delegates run one at a time in plan order. A field counts as applied only when
                // its delegate returns at least one line.
                var appliedChanges = await item.Apply(context);
                if (appliedChanges.Count > 0)
                {
                    changes.AddRange(appliedChanges);
                    applied.Add(item.Field.Key);
                }
            }
            // A group whose delegates returned no lines gets no entry in the result and no audit.
            if (changes.Count == 0)
            {
                continue;
            }

            result[plan.Group] = changes;
            switch (plan.Group)
            {
                case "company":
                    // Stays with the company save, which is where its audit is written.
                    companyData.Record(editing!, new CompanyCommit
                    {
                        AuditEvent = CompanyAppliedEvent,
                        AuditDetails = new
                        {
                            kvkNumber = x.KvkNumber,
                            extractDate = x.ExtractDate,
                            fields = applied,
                        },
                    });
                    break;
                case "locations":
                    // The locations audit carries both the applied field keys and the report
                    // lines, and it names the actor.
                    audit.Add(LocationsAppliedEvent, customerId, "CompanyLocation", customerId.ToString(), new
                    {
                        kvkNumber = x.KvkNumber,
                        extractDate = x.ExtractDate,
                        fields = applied,
                        changes,
                        customer = context.Actor.Name,
                    });
                    break;
                case "wwft":
                    // When no source name was read, a fixed label is recorded; the extract date is
                    // written in the yyyy-MM-dd invariant form.
                    var f = await wwft.FileAsync(customerId, context.Actor.Name, ct);
                    wwft.Touch(f, context.Actor.Name, new
                    {
                        source = x.SourceName ?? "KVK uittreksel",
                        kvkNumber = x.KvkNumber,
                        extractDate = x.ExtractDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                        fields = applied,
                        changes,
                    });
                    break;
            }
        }

        return result;
    }

    /// <summary>
    /// Every part the extract gives, over the company as it is now; the WWFT part not for a private
    /// individual. Parts with nothing to show are left out.
    /// </summary>
    private async Task<List<Plan>> PlansAsync(
        Customer customer, CompanyProfile p, List<CompanyLocation> all, WwftFile? file, KvkExtract x, IReadOnlyList<ExtractRow> people, bool otherCompany, CancellationToken ct)
    {
        // The order of this list is the order of the groups in the preview and the order in which
        // ApplyAsync runs them.
        var plans = new List<Plan>
        {
            CompanyPlan(customer, p, x, otherCompany),
            await SbiPlanAsync(customer.Id, x, otherCompany, ct),
            LocationsPlan(customer, all, x, otherCompany),
        };
        // The extract's legal form wins over the profile's. The WWFT plan is left out only when
        // the resulting form is a private individual.
        var form = FormOf(x) ?? p.LegalForm;
        if (form is not LegalForm.PrivateIndividual)
        {
            plans.Add(await WwftPlanAsync(customer, form, file, x, people, otherCompany, ct));
        }

        // A group with neither fields nor notes is dropped, so the preview shows no empty
        // headings.
        return [.. plans.Where(p => p.Items.Count > 0 || p.Notes.Count > 0)];
    }

    /// <summary>The company's own tab: its name, registration numbers, form, addresses and contacts.</summary>
    private Plan CompanyPlan(Customer customer, CompanyProfile p, KvkExtract x, bool otherCompany)
    {
        var items = new List<Planned>();
        var notes = new List<string>();
        var c = x.Company;
        var main = x.MainBranch;

        // The statutory name is preferred; the plain name is used only when the extract has no
        // statutory name.
        var registered = c.StatutoryName ?? c.Name;
        // Adds one display field and its delegate. A blank proposal adds nothing, and a blank
        // current value becomes null so the preview shows it as absent. A field is ticked by
        // default only when it differs and the extract is of this company.
        void Field(string key, string label, string? current, string proposed, bool same, Func<List<string>> apply, string? note = null)
        {
            if (string.IsNullOrWhiteSpace(proposed))
            {
                return;
            }

            current = string.IsNullOrWhiteSpace(current) ? null : current;
            items.Add(new Planned(
                new ExtractField(key, label, current, proposed, same, !same && !otherCompany, note),
                _ => Task.FromResult(apply())));
        }

        // Writes through the company edit. The delegates read the after value back from the
        // profile, so the report line shows whatever Set left there.
        void Set(string key, string? value)
        {
            if (editing is not null)
            {
                companyData.Set(editing, key, value, false);
            }
        }

        if (registered is not null)
        {
            // Compared trimmed and without case, so "Foo B.V." and "foo b.v. " count as the same.
            Field("company.legalName", "Registered name", p.LegalName ?? "", registered,
                string.Equals((p.LegalName ?? "").Trim(), registered.Trim(), StringComparison.OrdinalIgnoreCase), () =>
                {
                    var before = p.LegalName;
                    Set("LegalName", registered);
                    return Change("Registered name", before, p.LegalName);
                });
        }

        // The company's own trade names are used; the main branch's only when the company lists
        // none.
        var tradeNames = c.TradeNames.Count > 0 ? c.TradeNames : main?.TradeNames ?? [];
        if (tradeNames.Count > 0)
        {
            var current = CompanyProfiles.TradeNameList(p.TradeNames);
            // Compared in order after lowercasing, so the same names in another order count as a
            // change. Stored one per line, shown joined by " · ".
            Field("company.tradeNames", "Trade names", string.Join(" · ", current), string.Join(" · ", tradeNames),
                current.Select(n => n.ToLowerInvariant()).SequenceEqual(tradeNames.Select(n => n.ToLowerInvariant())), () =>
                {
                    var before = p.TradeNames;
                    Set("TradeNames", string.Join("\n", tradeNames));
                    return Change("Trade names", before?.Replace("\n", "; ", StringComparison.Ordinal), p.TradeNames?.Replace("\n", "; ", StringComparison.Ordinal));
                });
        }

        // An extract number that does not normalise gives no row.
        var kvk = DutchNumbers.NormalizeKvk(x.KvkNumber);
        if (kvk is not null)
        {
            // An exact comparison against the stored number, which is set to the normalised form.
            Field("company.kvk", "KvK number", p.KvkNumber, kvk, p.KvkNumber == kvk, () =>
            {
                var before = p.KvkNumber;
                Set("KvkNumber", kvk);
                return Change("KvK number", before, kvk);
            });
        }

        var rsin = c.Rsin;
        if (rsin is not null)
        {
            Field("company.rsin", "RSIN", p.Rsin, rsin, p.Rsin == rsin, () =>
            {
                var before = p.Rsin;
                Set("Rsin", rsin);
                return Change("RSIN", before, rsin);
            });
        }

        if (FormOf(x) is { } form)
        {
            // A private individual shows as no current form. The proposal adds the extract's own
            // wording in brackets, and the enum name is what gets stored.
            Field("company.legalForm", "Legal form", p.LegalForm is LegalForm.PrivateIndividual ? null : L[LegalForms.Name(p.LegalForm)].Value, L[LegalForms.Name(form)].Value + " (" + x.LegalForm + ")", p.LegalForm == form, () =>
            {
                var before = p.LegalForm;
                Set("LegalForm", form.ToString());
                return Change("Legal form", before.ToString(), form.ToString());
            });
        }
        else if (x.LegalForm is not null)
        {
            // An unknown legal form gives a note rather than a field, so the profile's form is
            // left unchanged.
            notes.Add(L["The legal form on the extract ({0}) is not one the portal knows; choose it on the company details page.", x.LegalForm]);
        }

        if (c.FoundedOn is { } founded)
        {
            // Compared by date alone; the extract's label is only shown beside it.
            Field("company.foundedOn", "Founded on", p.FoundedOn?.ToString("d MMMM yyyy", L.FormatCulture()), founded.Date.ToString("d MMMM yyyy", L.FormatCulture()) + " (" + founded.Label + ")", p.FoundedOn == founded.Date, () =>
            {
                var before = p.FoundedOn;
                Set("FoundedOn", CompanyFields.Date(founded.Date));
                return Change("Founded on", before?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), founded.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            });
        }

        // The main branch's visiting address wins over the company's.
        var address = main?.VisitingAddress ?? c.VisitingAddress;
        if (address is not null && address.HasParts)
        {
            var current = CompanyLocations.AddressText(p.Street, p.HouseNumber, p.Postcode, p.City, p.Country);
            var proposed = CompanyLocations.AddressText(address.Street, address.HouseNumber, address.Postcode, address.City, address.Country);
            // Squash drops whitespace, hyphens and commas and lowercases, so "Street 1-A, 1234 AB"
            // and "street 1a 1234ab" match.
            Field("company.address", "Address", current, proposed, Squash(current) == Squash(proposed), () =>
            {
                var before = current;
                // Each of the five parts is set even when only one differs.
                Set("Country", address.Country); Set("Street", address.Street); Set("HouseNumber", address.HouseNumber); Set("Postcode", address.Postcode); Set("City", address.City);
                return Change("Address", before, CompanyLocations.AddressText(p.Street, p.HouseNumber, p.Postcode, p.City, p.Country));
            }, L["Also the address of the main location."]);
        }

        var postal = main?.PostalAddress ?? c.PostalAddress;
        if (postal is not null && postal.HasParts)
        {
            var current = CompanyLocations.AddressText(p.InvoiceStreet, p.InvoiceHouseNumber, p.InvoicePostcode, p.InvoiceCity, p.InvoiceCountry);
            var proposed = CompanyLocations.AddressText(postal.Street, postal.HouseNumber, postal.Postcode, postal.City, postal.Country);
            // The extract's postal address is compared with and saved to the invoice fields.
            Field("company.postalAddress", "Postal address", current, proposed, Squash(current) == Squash(proposed), () =>
            {
                var before = current;
                Set("InvoiceCountry", postal.Country); Set("InvoiceStreet", postal.Street); Set("InvoiceHouseNumber", postal.HouseNumber); Set("InvoicePostcode", postal.Postcode); Set("InvoiceCity", postal.City);
                return Change("Invoice address", before, CompanyLocations.AddressText(p.InvoiceStreet, p.InvoiceHouseNumber, p.InvoicePostcode, p.InvoiceCity, p.InvoiceCountry));
            }, L["Saved as the invoice address: invoices and letters go there."]);
        }

        var phone = main?.Phone ?? c.Phone;
        if (phone is not null)
        {
            // Only digits are compared, against either stored number. "020-123 4567" matches "020
            // 1234567", but "+31 20 1234567" has other digits and does not. Applying writes only
            // the first phone.
            var same = Digits(p.Phone) == Digits(phone) || Digits(p.Phone2) == Digits(phone);
            Field("company.phone", "Phone", string.Join(" / ", new[] { p.Phone, p.Phone2 }.Where(v => v is not null)), phone, same, () =>
            {
                var before = p.Phone;
                Set("Phone", phone);
                return Change("Phone", before, p.Phone);
            });
        }

        var email = main?.Email ?? c.Email;
        if (email is not null)
        {
            // Case is ignored; the stored value takes the extract's spelling.
            Field("company.email", "Email address", p.Email, email, string.Equals(p.Email, email, StringComparison.OrdinalIgnoreCase), () =>
            {
                var before = p.Email;
                Set("Email", email);
                return Change("Email", before, p.Email);
            });
        }

        var site = main?.Website ?? c.Website;
        if (site is not null)
        {
            Field("company.website", "Website", p.Website, site, string.Equals(Bare(p.Website), Bare(site), StringComparison.OrdinalIgnoreCase), () =>
            {
                var before = p.Website;
                Set("Website", site);
                return Change("Website", before, p.Website);
            });
        }

        // The statutory seat, capital, staff count and activity text only give notes: nothing of
        // them is applied.
        if (c.Seat is not null)
        {
            notes.Add(L["Statutory seat: {0}.", c.Seat]);
        }

        if (c.IssuedCapital is not null || c.PaidUpCapital is not null || c.AuthorisedCapital is not null)
        {
            // Only the amounts the extract gives are listed, always in the order authorised,
            // issued, paid up.
            notes.Add(L["Capital: {0}.", string.Join(", ", new[]
            {
                c.AuthorisedCapital is null ? null : L["authorised {0}", c.AuthorisedCapital].Value,
                c.IssuedCapital is null ? null : L["issued {0}", c.IssuedCapital].Value,
                c.PaidUpCapital is null ? null : L["paid up {0}", c.PaidUpCapital].Value,
            }.Where(v => v is not null))]);
        }

        // The company's count wins over the main branch's.
        if ((c.Employees ?? main?.Employees) is { } employees)
        {
            notes.Add(L["People working there (werkzame personen): {0}. The portal does not keep this number; tick \"Employer\" on the company if it has staff.", employees]);
        }

        if (c.ActivityText is not null)
        {
            notes.Add(L["Description of the activities: {0}", c.ActivityText]);
        }

        return new Plan("company", items, notes);
    }

    /// <summary>The SBI codes: the company's own activities when the extract has them, else the main branch's.</summary>
    private async Task<Plan> SbiPlanAsync(Guid customerId, KvkExtract x, bool otherCompany, CancellationToken ct)
    {
        var items = new List<Planned>();
        // The company's activities win; the main branch's are used when the company lists none.
        var proposed = x.Company.Activities.Count > 0 ? x.Company.Activities : x.MainBranch?.Activities ?? [];
        if (proposed.Count > 0)
        {
            // Both sides become described text, and the comparison is between those two strings.
            var current = SbiCodes.Describe((await sbi.GetAsync(customerId, ct)).Select(a => new SbiEntry(a.Code, a.Description, a.IsMain)));
            var after = SbiCodes.Describe(proposed);
            var same = current == after;
            items.Add(new Planned(
                new ExtractField("sbi.activities", "SBI activities", current.Length == 0 ? null : ShowSbi(current), ShowSbi(after), same, !same && !otherCompany, L["Replaces the company's SBI activities; ★ is the main activity."]),
                async _ =>
                {
                    // Replaces the whole list of activities. The only report line is the warning
                    // ReplaceAsync returns, so a replacement without a warning reports nothing.
                    var warning = await sbi.ReplaceAsync(customerId, proposed, SbiSource, ct);
                    return warning is null ? [] : [warning];
                }));
        }

        return new Plan("sbi", items, []);
    }

    /// <summary>
    /// One row per location on the extract, matched to the customer's own locations by their
    /// vestigingsnummer or their address. A location with a vestigingsnummer the extract no longer
    /// lists is left as it is and noted.
    /// </summary>
    private Plan LocationsPlan(Customer customer, List<CompanyLocation> all, KvkExtract x, bool otherCompany)
    {
        var items = new List<Planned>();
        var notes = new List<string>();
        // Portal locations already claimed by an earlier row, so that no two branches match the
        // same location.
        var taken = new HashSet<Guid>();

        // `index` is the branch's position in the extract, so a row's key stays the same between
        // preview and apply of the same extract.
        foreach (var (index, group) in OneLocationPerAddress(x.Branches, notes))
        {
            var place = PlaceOf(group);
            // A branch with neither a vestigingsnummer nor a usable address cannot be matched or
            // placed, so it gets no row.
            if (group.Vestigingsnummer is null && place is null)
            {
                continue;
            }

            var match = Match(all, group, place, taken);
            if (match is not null)
            {
                taken.Add(match.Id);
            }

            // A branch at the address of the portal's main location is that main location: the row
            // adds only what it lacks and never demotes it.
            var absorbsMain = match is { IsMain: true } && !group.IsMain
                && place is not null && LocationAddress.Key(match) is { } matchKey && matchKey == KeyOf(place);
            // When absorbing, the main location's own values are kept and only its empty name,
            // number, phone or email are filled from the branch. Otherwise the branch's values win
            // and the match only fills what the branch lacks. Text is cut to the column limits,
            // such as 200 for names and 40 for phones.
            var after = absorbsMain
                ? new CompanyLocation
                {
                    Name = match!.Name ?? (group.TradeNames.FirstOrDefault() is { } t ? Limit(t, 200) : null),
                    Vestigingsnummer = match.Vestigingsnummer ?? group.Vestigingsnummer,
                    Street = match.Street, HouseNumber = match.HouseNumber, HouseNumberAddition = match.HouseNumberAddition,
                    Postcode = match.Postcode, City = match.City, Country = match.Country,
                    Phone = match.Phone ?? (group.Phone is null ? null : Limit(group.Phone, 40)),
                    Email = match.Email ?? group.Email,
                    IsMain = true, IsActive = true,
                }
                : new CompanyLocation
                {
                    Name = group.TradeNames.FirstOrDefault() is { } n ? Limit(n, 200) : match?.Name,
                    Vestigingsnummer = group.Vestigingsnummer ?? match?.Vestigingsnummer,
                    Street = place is null ? match?.Street : Limit(place.Street, 200),
                    HouseNumber = place is null ? match?.HouseNumber : CompanyLocation.SplitNumber(place.HouseNumber).Item1,
                    HouseNumberAddition = place is null ? match?.HouseNumberAddition : CompanyLocation.SplitNumber(place.HouseNumber).Item2,
                    Postcode = place is null ? match?.Postcode : DutchNumbers.NormalizePostcode(place.Postcode, place.Country) ?? Limit(place.Postcode, 20),
                    City = place is null ? match?.City : Limit(place.City, 100),
                    Country = place?.Country ?? match?.Country ?? "NL",
                    Phone = group.Phone is null ? match?.Phone : Limit(group.Phone, 40),
                    Email = group.Email ?? match?.Email,
                    IsMain = group.IsMain || match is { IsMain: true },
                    IsActive = true,
                };

            // A vestigingsnummer another location already has is not taken over.
            if (after.Vestigingsnummer is { } number && all.Any(l => !ReferenceEquals(l, match) && l.Vestigingsnummer == number))
            {
                // A new location then gets no number; a matched one keeps its own.
                after.Vestigingsnummer = match?.Vestigingsnummer;
            }

            var describedAfter = CompanyLocations.Describe(after);
            var describedBefore = match is null ? null : CompanyLocations.Describe(match);
            // Main flag, phone and email are compared beside the described text; a new location is
            // never the same.
            var same = match is not null && describedBefore == describedAfter && match.IsMain == after.IsMain
                && match.Phone == after.Phone && match.Email == after.Email;
            var itemNotes = new List<string>();
            if (absorbsMain)
            {
                itemNotes.Add(L["At the address of the main location, so it is the main location: only what that one lacks is added."]);
            }
            else if (group.IsMain)
            {
                itemNotes.Add(L["Main location: its address becomes the company's address."]);
            }
            if (group.Activities.Count > 0)
            {
                itemNotes.Add(L["Activities here: {0}", ShowSbi(SbiCodes.Describe(group.Activities))]);
            }
            if (group.Employees is { } workers)
            {
                itemNotes.Add(L["People working here: {0}", workers]);
            }
            if (match is null)
            {
                itemNotes.Add(L["New location."]);
            }

            // The number is appended to the title when the branch has one.
            var title = (group.IsMain ? L["Main location"].Value : L["Location"].Value) + (group.Vestigingsnummer is null ? "" : " " + group.Vestigingsnummer);
            var key = "locations." + index.ToString(CultureInfo.InvariantCulture);
            // The match is copied to a local that the delegate captures.
            var matched = match;
            items.Add(new Planned(
                new ExtractField(key, title, describedBefore, describedAfter, same, !same && !otherCompany, string.Join(" ", itemNotes)),
                _ =>
                {
                    var now = clock.GetUtcNow();
                    var location = matched;
                    if (location is null)
                    {
                        // A new location is added both to the context and to the shared list, so
                        // later rows and SetMain see it.
                        location = new CompanyLocation { Id = Guid.NewGuid(), CustomerId = customer.Id, CreatedAt = now };
                        db.CompanyLocations.Add(location);
                        all.Add(location);
                    }

                    location.Name = after.Name;
                    location.Vestigingsnummer = after.Vestigingsnummer;
                    location.Street = after.Street;
                    location.HouseNumber = after.HouseNumber;
                    location.HouseNumberAddition = after.HouseNumberAddition;
                    location.Postcode = after.Postcode;
                    location.City = after.City;
                    location.Country = after.Country;
                    location.Phone = after.Phone;
                    location.Email = after.Email;
                    location.IsActive = true;
                    location.Source = LocationSource.Kvk;
                    location.KvkFetchedAt = now;
                    location.UpdatedAt = now;
                    var changes = new List<string> { describedBefore is null
                        ? $"Location added from KVK extract: '{describedAfter}'"
                        : $"Location from KVK extract: '{describedBefore}' -> '{describedAfter}'" };
                    // Made main when the proposal is main, or when no other location is main, so a
                    // customer's first location becomes the main one.
                    if (after.IsMain || !all.Any(l => l.IsMain && !ReferenceEquals(l, location)))
                    {
                        changes.AddRange(locations.SetMain(customer, all, location));
                    }

                    return Task.FromResult(changes);
                }));
        }

        // A portal location with a vestigingsnummer that no branch lists and no row claimed is
        // only noted; nothing is deleted or deactivated.
        foreach (var uitgeschreven in all.Where(l => l.Vestigingsnummer is not null && !taken.Contains(l.Id) && x.Branches.All(b => b.Vestigingsnummer != l.Vestigingsnummer)))
        {
            notes.Add(L["Not on the extract, so left as it is: {0}", CompanyLocations.Describe(uitgeschreven)]);
        }

        return new Plan("locations", items, notes);
    }

    /// <summary>
    /// One row per address, main branches first: a branch at the address of an earlier one, whose
    /// vestigingsnummer does not differ, is merged into it and noted. The merged row keeps what
    /// either part had.
    /// </summary>
    private List<(int Index, KvkExtractBranch Branch)> OneLocationPerAddress(IReadOnlyList<KvkExtractBranch> branches, List<string> notes)
    {
        var result = new List<(int Index, KvkExtractBranch Branch)>();
        var byAddress = new Dictionary<string, int>();
        // Main branches come first and the rest keep the extract's order, so a merge always keeps
        // the earlier row, and a main one before others.
        foreach (var (b, index) in branches.Select((b, i) => (b, i)).OrderByDescending(t => t.b.IsMain).ThenBy(t => t.i))
        {
            string? key = PlaceOf(b) is { } place ? KeyOf(place) : null;
            // Merged only when the numbers agree, as LocationAddress.NumbersAgree decides, so two
            // distinct branch numbers at one address stay two rows.
            if (key is not null && byAddress.TryGetValue(key, out var existing) && LocationAddress.NumbersAgree(result[existing].Branch.Vestigingsnummer, b.Vestigingsnummer))
            {
                var kept = result[existing].Branch;
                // The kept row's values win; the later branch fills only its empty number, trade
                // names, phone, email and website. The row keeps its original index.
                result[existing] = (result[existing].Index, kept with
                {
                    Vestigingsnummer = kept.Vestigingsnummer ?? b.Vestigingsnummer,
                    TradeNames = kept.TradeNames.Count > 0 ? kept.TradeNames : b.TradeNames,
                    Phone = kept.Phone ?? b.Phone,
                    Email = kept.Email ?? b.Email,
                    Website = kept.Website ?? b.Website,
                });
                notes.Add(L["{0} is at the same address as {1}: one location.",
                    string.Join(" ", new[] { b.Heading, b.Vestigingsnummer }.Where(v => !string.IsNullOrWhiteSpace(v))),
                    string.Join(" ", new[] { kept.Heading, kept.Vestigingsnummer, kept.VisitingAddress?.Text }.Where(v => !string.IsNullOrWhiteSpace(v)))]);
                continue;
            }

            if (key is not null)
            {
                // TryAdd keeps the first row at an address as the target of later merges.
                byAddress.TryAdd(key, result.Count);
            }

            result.Add((index, b));
        }

        return result;
    }

    /// <summary>
    /// The address a branch stands at: its visiting address when the extract printed one that is not
    /// a postal address. A branch without one is placed by its vestigingsnummer.
    /// </summary>
    private static KvkExtractAddress? PlaceOf(KvkExtractBranch b) =>
        b.VisitingAddress is { HasParts: true } address && !LocationAddress.IsPostal(address.Street) ? address : null;

    /// <summary>
    /// Built from the normalised postcode, else the printed one, plus the house number and country
    /// without an addition; it can be null, and Match then falls back to comparing text.
    /// </summary>
    private static string? KeyOf(KvkExtractAddress a) => LocationAddress.Key(DutchNumbers.NormalizePostcode(a.Postcode, a.Country) ?? a.Postcode, a.HouseNumber, null, a.Country);

    /// <summary>
    /// The portal's location a branch stands for: by vestigingsnummer, else by address. A main branch
    /// also claims a main location without a vestigingsnummer.
    /// </summary>
    private static CompanyLocation? Match(List<CompanyLocation> all, KvkExtractBranch b, KvkExtractAddress? address, HashSet<Guid> taken)
    {
        // Only locations not yet claimed by an earlier row can match.
        var free = all.Where(l => !taken.Contains(l.Id)).ToList();
        // A vestigingsnummer match wins over any address match.
        if (b.Vestigingsnummer is { } number && free.FirstOrDefault(l => l.Vestigingsnummer == number) is { } byNumber)
        {
            return byNumber;
        }

        // Same address key and agreeing numbers; a main location is preferred when several
        // qualify.
        if (address is not null && KeyOf(address) is { } key
            && free.Where(l => LocationAddress.Key(l) == key && LocationAddress.NumbersAgree(l.Vestigingsnummer, b.Vestigingsnummer))
                .OrderByDescending(l => l.IsMain).FirstOrDefault() is { } byAddress)
        {
            return byAddress;
        }

        // An address that gives no key is compared as written.
        if (address is not null && KeyOf(address) is null)
        {
            var text = Squash(CompanyLocations.AddressText(address.Street, address.HouseNumber, DutchNumbers.NormalizePostcode(address.Postcode, address.Country), address.City, address.Country));
            // Matched on squashed text only when at least one side has no number, so two numbered
            // locations never match on text alone.
            if (free.FirstOrDefault(l => (l.Vestigingsnummer is null || b.Vestigingsnummer is null) && Squash(CompanyLocations.AddressText(l.Street, CompanyLocation.JoinNumber(l.HouseNumber, l.HouseNumberAddition), l.Postcode, l.City, l.Country)) == text) is { } byText)
            {
                return byText;
            }
        }

        // A main branch with no other match claims the main location that has no number yet, if
        // one exists.
        return b.IsMain ? free.FirstOrDefault(l => l.IsMain && l.Vestigingsnummer is null) : null;
    }

    private async Task<Plan> WwftPlanAsync(Customer customer, LegalForm form, WwftFile? file, KvkExtract x, IReadOnlyList<ExtractRow> people, bool otherCompany, CancellationToken ct)
    {
        var items = new List<Planned>();
        var notes = new List<string>();
        var today = wwft.Today();
        // The extract's date is the verification date; today when it could not be read.
        var checkedOn = x.ExtractDate ?? today;
        // The source line names the dataservice when the extract has a source name and the
        // uittreksel otherwise.
        var source = (x.SourceName is null
            ? L["Source: KVK uittreksel of {0}, KvK number {1}.", checkedOn.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture), x.KvkNumber ?? "?"]
            : L["Source: KVK Dataservice of {0}, KvK number {1}.", checkedOn.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture), x.KvkNumber ?? "?"]).Value;

        // Shows the current method and date; null when the file is missing or its method is None.
        var currentClient = file is { ClientVerificationMethod: not WwftVerificationMethod.None }
            ? L[WwftText.Name(file.ClientVerificationMethod)].Value + (file.ClientVerifiedOn is { } d ? " " + d.ToString("d", L.FormatCulture()) : "")
            : null;

        // Already verified by an extract of this date or later; a later verification date is not
        // offered to be overwritten.
        var current = file is { ClientVerificationMethod: WwftVerificationMethod.TradeRegister } && file.ClientVerifiedOn >= checkedOn;
        // A file verified after the extract's date, by any method, gets no default tick. For
        // example, a file verified a month later is shown, but the row is not ticked.
        var stale = file is not null && file.ClientVerifiedOn > checkedOn;
        items.Add(new Planned(
            new ExtractField("wwft.client", "Client identified and verified", currentClient,
                L[WwftText.Name(WwftVerificationMethod.TradeRegister)].Value + " " + checkedOn.ToString("d", L.FormatCulture()),
                current, !current && !stale && !otherCompany,
                x.ExtractDate is null ? L["The extract's date could not be read: today's date is used. Check it."] : source),
            async _ =>
            {
                var f = await wwft.FileAsync(customer.Id, null, ct);
                f.ClientVerificationMethod = WwftVerificationMethod.TradeRegister;
                f.ClientVerifiedOn = checkedOn;
                // The source line is appended only when the note does not contain it yet, so
                // applying twice adds it once. The note is cut to 2000 characters.
                if (f.ClientVerificationNote?.Contains(source, StringComparison.Ordinal) != true)
                {
                    f.ClientVerificationNote = Limit(string.IsNullOrWhiteSpace(f.ClientVerificationNote) ? source : f.ClientVerificationNote.TrimEnd() + "\n" + source, 2000);
                }

                return [$"WWFT client verification: '{currentClient}' -> 'Trade register extract (KvK) {checkedOn:yyyy-MM-dd}'"];
            }));

        // The representative row is built only for legal forms where WwftAutoFill.ActsInPerson is
        // false.
        if (!WwftAutoFill.ActsInPerson(form))
        {
            var rep = Representative(people);
            if (rep is not null)
            {
                var name = RowName(rep);
                var authority = rep.Entry.AuthorityText;
                // Shows the name with the role's name for this legal form and, when the extract
                // gives it, the authority text.
                var proposed = $"{name} ({L[LegalFormRoles.Name(rep.Role, form)].Value}{(authority is null ? "" : "; " + authority)})";
                var currentName = file?.RepresentativeName;
                var currentRep = currentName is not null && !string.IsNullOrWhiteSpace(currentName) ? currentName + (file!.RepresentativeAuthorityChecked ? " (" + L["authority checked"].Value + ")" : "") : null;
                // Names are compared by KvkExtractImport.NameKey.
                var sameName = currentName is not null && KvkExtractImport.NameKey(currentName) == KvkExtractImport.NameKey(name);
                var authorityKnown = rep.Entry.Authority != ExtractAuthority.Unknown;
                // A row with the same name still counts as a change while the extract states an
                // authority that the file has not marked as checked.
                var same = sameName && (file!.RepresentativeAuthorityChecked || !authorityKnown);
                // Ticked by default only when the file has no representative,
                // WwftAutoFill.RepresentativeToCheck allows replacing it, or it names the same
                // person.
                var canFill = string.IsNullOrWhiteSpace(file?.RepresentativeName) || WwftAutoFill.RepresentativeToCheck(file) || sameName;
                items.Add(new Planned(
                    new ExtractField("wwft.representative", "Representative", currentRep, proposed, same, !same && canFill && !otherCompany, authorityKnown
                        ? L["The authority on the extract is recorded as checked; the identification of the person stays to do."]
                        : L["The extract prints no authority for this person: check it."]),
                    async ctx =>
                    {
                        var f = await wwft.FileAsync(customer.Id, null, ct);
                        var current = f.RepresentativeName;
                        // For the same person only the authority flag can change; a new person
                        // replaces the name and clears the confirmation.
                        if (!sameName)
                        {
                            f.RepresentativeName = Limit(name, 200);
                            f.RepresentativeAutoFilled = true;
                            // The person saved by the people import for this row wins; otherwise
                            // the person the row was matched to is used.
                            f.RepresentativePersonId = ctx.Persons.TryGetValue(rep.Index, out var pid) ? pid : rep.Match?.PersonId;
                            // Identifying the new person is still to do.
                            f.RepresentativeConfirmedAt = null;
                            f.RepresentativeConfirmedByName = null;
                        }
                        if (authorityKnown)
                        {
                            f.RepresentativeAuthorityChecked = true;
                        }

                        return [$"WWFT representative: '{current}' -> '{f.RepresentativeName}'{(authority is null ? "" : " (" + authority + ")")}"];
                    }));
            }
            else if (people.Any(r => r.Entry.IsOrganisation && r.Entry.Role == ExtractRole.Director))
            {
                // Noted when no natural person qualifies but an organisation is director.
                notes.Add(L["The director is a company: the people who act for it are on that company's own extract."]);
            }
        }

        // Candidates are derived over the company as if the ticked people were its extract.
        var candidates = await UboCandidatesAsync(customer, form, people, ct);
        if (!UboFinder.NotApplicable(form))
        {
            if (candidates.Count > 0)
            {
                notes.Add(L["UBO candidates after taking over the ticked people: {0}. Confirm them on the WWFT file.", string.Join(", ", candidates.Select(u => u.Name + (u.Percent is { } percent ? " (" + CompanyGroups.FormatShare(percent) + ")" : "") + (u.IsPseudo ? " (" + L["pseudo-UBO"].Value + ")" : "")))]);
            }
            else
            {
                notes.Add(L["The extract gives no UBO candidates: a BV's extract only names a sole shareholder. Find the UBOs in the UBO register."]);
            }
        }

        // Added for every non-private company, whatever the candidates are.
        notes.Add(L["Reading an extract never marks the UBOs as confirmed or the UBO register as checked."]);
        return new Plan("wwft", items, notes);
    }

    /// <summary>
    /// The UBO candidates the company would have with the ticked people added to its roles and the
    /// ticked parent company as its parent. Nothing is saved.
    /// </summary>
    private async Task<List<UboCandidate>> UboCandidatesAsync(Customer customer, LegalForm form, IReadOnlyList<ExtractRow> people, CancellationToken ct)
    {
        var companies = await wwft.UboCompaniesAsync(customer.Id, ct);
        // A customer the UBO data does not include gives no candidates.
        if (!companies.TryGetValue(customer.Id, out var company))
        {
            return [];
        }

        var roles = company.Roles.ToList();
        var byName = new Dictionary<string, Guid>();
        // Ticked natural persons are added as roles. A row without a matched person gets one new
        // id per name, so two rows for the same name count as one person.
        foreach (var row in people.Where(r => r.Ticked && !r.Entry.IsOrganisation))
        {
            roles.Add(new(
                row.Match?.PersonId ?? (byName.TryGetValue(RowName(row), out var id) ? id : byName[RowName(row)] = Guid.NewGuid()),
                RowName(row), row.Role, row.Share, false));
        }

        var parentId = company.ParentId;
        var parentShare = company.ParentSharePercent;
        var parent = people.FirstOrDefault(r => r.ParentTicked);
        if (parent?.CompanyId is { } parentCompanyId)
        {
            parentId = parentCompanyId;
            // A sole shareholder holds all the shares.
            parentShare = parent.Entry.Role == ExtractRole.SoleShareholder ? 100 : parentShare;
            // The parent's own company graph is merged in. TryAdd keeps the entries already loaded
            // for this customer.
            var parents = await wwft.UboCompaniesAsync(parentCompanyId, ct);
            foreach (var (id, parentCompany) in parents)
            {
                companies.TryAdd(id, parentCompany);
            }
        }

        // The customer's entry is replaced by a copy with the extract's form, the extended roles
        // and the chosen parent; the stored data is not changed.
        companies[customer.Id] = company with { LegalForm = form, Roles = roles, ParentId = parentId, ParentSharePercent = parentShare };
        var regime = await wwft.RegimeAsync(ct);
        return UboFinder.Find(customer.Id, companies, regime);
    }

    /// <summary>The report's line for a field that was applied.</summary>
    internal static List<string> Change(string label, string? before, string? after) => [$"{label}: '{before}' -> '{after}'"];

    /// <summary>Shows the main activity's marker as a star.</summary>
    private static string ShowSbi(string described) => described.Replace(" (*)", " ★", StringComparison.Ordinal);

    /// <summary>
    /// Cuts text to `max` characters and keeps null as null.
    /// </summary>
    private static string? Limit(string? text, int max) => text is null ? null : text.Length > max ? text[..max] : text;

    /// <summary>
    /// Null gives an empty string, so two missing phones compare equal.
    /// </summary>
    private static string Digits(string? text) => new(text?.Where(char.IsAsciiDigit).ToArray() ?? []);

    /// <summary>
    /// Null gives an empty string.
    /// </summary>
    private static string Squash(string? text) => new(text?.Where(c => !char.IsWhiteSpace(c) && c != '-' && c != ',').Select(char.ToLowerInvariant).ToArray() ?? []);

    private static string? Bare(string? site) => site?.Replace("https://", "", StringComparison.OrdinalIgnoreCase).Replace("http://", "", StringComparison.OrdinalIgnoreCase).TrimEnd('/');

    /// <summary>
    /// The person who acts for the company: a natural person who is owner, partner, director or
    /// authorised signatory; signatories last, then those with sole or full authority first,
    /// directors before others, and in the extract's order.
    /// </summary>
    private static ExtractRow? Representative(IReadOnlyList<ExtractRow> people) =>
        people
            .Where(r => !r.Entry.IsOrganisation && r.Role is CompanyRole.Owner or CompanyRole.Partner or CompanyRole.Director or CompanyRole.AuthorisedSignatory)
            .OrderBy(r => r.Role == CompanyRole.AuthorisedSignatory ? 1 : 0)
            .ThenBy(r => r.Entry.Authority is ExtractAuthority.Sole or ExtractAuthority.Full ? 0 : r.Entry.Authority is ExtractAuthority.Unknown ? 1 : r.Entry.Authority is ExtractAuthority.Joint ? 2 : 3)
            .ThenBy(r => r.Role == CompanyRole.Director ? 0 : 1)
            .ThenBy(r => r.Index)
            .FirstOrDefault();

    /// <summary>
    /// The matched person's name wins; otherwise the name is built from the extract's parts, with
    /// the full name when no last name was read.
    /// </summary>
    private static string RowName(ExtractRow row) => row.Match?.Name ?? PersonNames.Compose(row.Entry.FirstName, row.Entry.Initials, row.Entry.NamePrefix, row.Entry.LastName ?? row.Entry.Name);

    /// <summary>
    /// A display field together with the delegate that applies it and returns the report lines.
    /// </summary>
    private sealed record Planned(ExtractField Field, Func<ExtractApplyContext, Task<List<string>>> Apply);

    /// <summary>
    /// One group's fields and notes; the group's key selects its heading and its audit in
    /// ApplyAsync.
    /// </summary>
    private sealed record Plan(string Group, List<Planned> Items, List<string> Notes);
}
