using CustomerPortal.Services.BulkIntake;
using CustomerPortal.Services.Persons;

namespace CustomerPortal.Services.Recognition;

/// <summary>
/// Persons and locations found in a document, by the rules or by what was taught,
/// and how two such sets differ.
/// </summary>
public static class FoundEntities
{
    /// <summary>
    /// These three values go into Source; a rules reading that takes a taught field is marked
    /// Learned, while any other mark is kept.
    /// </summary>
    public const string Rules = "rules";
    public const string Learned = "learned";
    public const string Staff = "staff";

    /// <summary>
    /// Reads one document with whatever was taught — the learned template, or nothing.
    /// <para>
    /// With nothing taught, the kvk-extract reads with the rules. The other kinds
    /// have no rules reader: they read only because something was taught.
    /// </para>
    /// </summary>
    public static FoundSet Read(string kind, string text, LearnedMatch learned) =>
        Read(kind, text, learned?.Read.Blocks ?? [], learned?.Template.Variant is not null);

    /// <summary>
    /// Reads one document with the taught blocks on top of the rules.
    /// <para>
    /// With no blocks taught this is the rules and nothing else. With one, the
    /// taught read is laid over the rules set, matching by name and by branch
    /// number: when taught wins, a field taught replaces the rule's guess;
    /// otherwise it only fills what the rules left blank. What matches nothing
    /// is added.
    /// </para>
    /// </summary>
    public static FoundSet Read(string kind, string text, IReadOnlyList<BlockRead> blocks, bool taughtWins)
    {
        var persons = new List<FoundPerson>();
        var locations = new List<FoundLocation>();

        if (kind == "kvk-extract" && !string.IsNullOrWhiteSpace(text))
        {
            var extract = KvkExtractParser.Parse(text);
            persons.AddRange(extract.Entries.Where(e => e.Name.Length > 0).Select(e => new FoundPerson(e.Name, Date(e.DateOfBirth), e.Heading, e.AuthorityText, Rules) { Entry = e }));
            locations.AddRange(extract.Branches.Select(b => new FoundLocation(b.Vestigingsnummer, b.TradeNames.FirstOrDefault(), (b.VisitingAddress ?? b.PostalAddress)?.Text, Rules)));
        }

        foreach (var block in blocks)
        {
            if (block.Kind == "persons")
            {
                var name = Crop(block, "person-name");
                if (name is not null)
                {
                    // A birth date that does not normalise is kept as the raw crop, so a taught
                    // date is never lost; SamePerson then compares it through NormalDate, and an
                    // unreadable date on both sides normalises to null on both and counts as
                    // equal.
                    var taught = new FoundPerson(name, NormalDate(Crop(block, "birth-date")) ?? Crop(block, "birth-date"), Crop(block, "function") ?? FunctionOf(block.Anchor), Crop(block, "authority"), Learned);
                    // Every rules person matching the taught one is updated, not just the first;
                    // the same name twice without birth dates on the rules side takes the taught
                    // fields on both.
                    var matched = Enumerable.Range(0, persons.Count).Where(i => SamePerson(persons[i], taught)).ToList();
                    if (matched.Count == 0)
                    {
                        persons.Add(taught);
                        continue;
                    }
                    foreach (var index in matched)
                    {
                        var current = persons[index];
                        // Only the winning side's Name is taken; otherwise the rules name is kept
                        // and taught fields just fill blanks. Source turns to Learned only from
                        // Rules and keeps any other mark.
                        persons[index] = taughtWins
                            ? current with
                            {
                                Name = taught.Name,
                                BirthDate = taught.BirthDate ?? current.BirthDate,
                                Function = taught.Function ?? current.Function,
                                Authority = taught.Authority ?? current.Authority,
                                Source = current.Source == Rules ? Learned : current.Source,
                            }
                            : current with
                            {
                                BirthDate = current.BirthDate ?? taught.BirthDate,
                                Function = current.Function ?? taught.Function,
                                Authority = current.Authority ?? taught.Authority,
                            };
                    }
                    // A persons block without a person name skips this and falls through to the
                    // locations check, which does nothing for a persons kind.
                    continue;
                }
            }

            if (block.Kind == "locations")
            {
                var address = Crop(block, "address");
                // Postcode and city are joined with a space, e.g. "1234 AB" and "Utrecht" give
                // "1234 AB Utrecht"; with neither, place stays null rather than an empty string.
                var place = Crop(block, "postcode") is null && Crop(block, "city") is null
                    ? null
                    : string.Join(" ", new[] { Crop(block, "postcode"), Crop(block, "city") }.Where(s => s is not null));
                // The street comes before the place, e.g. "Main 1, 1234 AB Utrecht"; an empty
                // place is dropped so no trailing comma is left.
                var fullAddress = address is null ? place : string.Join(", ", new[] { address, place }.Where(s => !string.IsNullOrEmpty(s)));
                var taught = new FoundLocation(Crop(block, "branch-number"), Crop(block, "trade-name"), fullAddress, Learned);
                // A locations block with no number, trade name or address adds nothing, so a blank
                // template cannot add an empty branch.
                if (taught.Number is not null || taught.TradeName is not null || taught.Address is not null)
                {
                    var index = locations.FindIndex(l => SameLocation(l, taught));
                    if (index < 0)
                    {
                        locations.Add(taught);
                    }
                    else
                    {
                        var current = locations[index];
                        locations[index] = taughtWins
                            ? new FoundLocation(taught.Number ?? current.Number, taught.TradeName ?? current.TradeName, taught.Address ?? current.Address, current.Source == Rules ? Learned : current.Source)
                            : current with { Number = current.Number ?? taught.Number, TradeName = current.TradeName ?? taught.TradeName, Address = current.Address ?? taught.Address };
                    }
                }
            }
        }

        return new FoundSet(persons, locations);
    }

    /// <summary>
    /// What was taught, laid over a KvK extract that gave its own reading.
    /// <para>
    /// When taught wins, a field taught for a person or branch the extract also
    /// found replaces the extract's reading; otherwise it only fills what the
    /// extract left blank. A person or branch taught that the extract did not
    /// find is added.
    /// </para>
    /// </summary>
    public static KvkExtract WithBlocks(this KvkExtract extract, IReadOnlyList<BlockRead> blocks, bool taughtWins)
    {
        if (blocks.Count == 0)
        {
            return extract;
        }

        var entries = extract.Entries.ToList();
        var branches = extract.Branches.ToList();

        // Read is called with no kind and no text, so the rules branch is skipped and only the
        // taught blocks come back, already merged among themselves; a taught person who matched
        // nobody there is passed on as one entry.
        foreach (var person in Read(null!, null!, blocks, taughtWins).Persons)
        {
            var birthDate = BulkClassifier.TaughtDate(person.BirthDate);
            var matched = Enumerable.Range(0, entries.Count)
                .Where(i => SamePerson(new FoundPerson(entries[i].Name, Date(entries[i].DateOfBirth), null, null, Rules), person))
                .ToList();

            if (matched.Count == 0)
            {
                // A name only counts as an organisation when no birth date was taught; an
                // organisation gets no split name parts and no last name.
                var organisation = birthDate is null && KvkExtractParser.LooksLikeOrganisation(person.Name);
                var (firstName, initials, prefix, lastName) = organisation ? (null, null, null, null) : KvkExtractParser.SplitName(person.Name);
                entries.Add(new KvkExtractEntry(RoleOf(person.Function), person.Function ?? "KvK", person.Name, organisation, firstName, initials, prefix, organisation ? null : lastName, birthDate, null, null, null, person.Authority, KvkExtractParser.AuthorityOf(person.Authority), null));
                continue;
            }

            foreach (var index in matched)
            {
                var current = entries[index];
                if (taughtWins)
                {
                    // An organisation keeps its stored name parts even when taught wins; only a
                    // natural person's name is split again from the taught name.
                    var (firstName, initials, prefix, lastName) = current.IsOrganisation ? (current.FirstName, current.Initials, current.NamePrefix, current.LastName) : KvkExtractParser.SplitName(person.Name);
                    var authority = person.Authority ?? current.AuthorityText;
                    entries[index] = current with { Name = person.Name, FirstName = firstName, Initials = initials, NamePrefix = prefix, LastName = lastName, DateOfBirth = birthDate ?? current.DateOfBirth, AuthorityText = authority, Authority = KvkExtractParser.AuthorityOf(authority) };
                }
                else if ((current.DateOfBirth is null && birthDate is not null) || (current.AuthorityText is null && person.Authority is not null))
                {
                    var authority = current.AuthorityText ?? person.Authority;
                    entries[index] = current with { DateOfBirth = current.DateOfBirth ?? birthDate, AuthorityText = authority, Authority = KvkExtractParser.AuthorityOf(authority) };
                }
            }
        }

        // The blocks are read a second time here for their locations; each pass gives its own set,
        // and nothing carries over from the persons pass.
        foreach (var location in Read(null!, null!, blocks, taughtWins).Locations)
        {
            var index = branches.FindIndex(b => SameLocation(new FoundLocation(b.Vestigingsnummer, b.TradeNames.FirstOrDefault(), KvkExtractParser.VisitingAddress(b)?.Text, Rules), location));
            var address = location.Address is null ? null : KvkExtractParser.ParseAddress(location.Address);

            if (index < 0)
            {
                // A taught branch becomes the main branch only when the extract listed no branches
                // before it.
                branches.Add(new KvkExtractBranch { Heading = "Vestiging", Vestigingsnummer = location.Number, VisitingAddress = address, TradeNames = location.TradeName is null ? [] : [location.TradeName], IsMain = branches.Count == 0 });
                continue;
            }

            var branch = branches[index];
            branches[index] = taughtWins
                ? branch with
                {
                    Vestigingsnummer = location.Number ?? branch.Vestigingsnummer,
                    VisitingAddress = address ?? branch.VisitingAddress,
                    TradeNames = location.TradeName is not null && !branch.TradeNames.Contains(location.TradeName)
                        ? [location.TradeName, .. branch.TradeNames.Where(t => t != location.TradeName)]
                        : branch.TradeNames,
                }
                : branch with
                {
                    Vestigingsnummer = branch.Vestigingsnummer ?? location.Number,
                    VisitingAddress = branch.VisitingAddress ?? address,
                    TradeNames = branch.TradeNames.Count == 0 && location.TradeName is not null ? [location.TradeName] : branch.TradeNames,
                };
        }

        // Taught persons can turn text that did not look like an extract into one, as soon as
        // there is any entry.
        return extract with { Entries = entries, Branches = branches, LooksLikeExtract = extract.LooksLikeExtract || entries.Count > 0 };
    }

    /// <summary>
    /// What a function means as a role, for the extract entry a taught person needs.
    /// </summary>
    public static ExtractRole RoleOf(string? function)
    {
        var text = (function ?? "").ToLowerInvariant();
        // The order matters: "enig aandeelhouder" must be tested before "aandeelhouder", and
        // "commanditair vennoot" hits LimitedPartner before the plain "vennoot" check. Tests are
        // substring tests, so a word holding "maat" also reads as Partner.
        return
            text.Contains("commanditair") ? ExtractRole.LimitedPartner :
            text.Contains("vennoot") || text.Contains("maat") ? ExtractRole.Partner :
            text.Contains("enig aandeelhouder") ? ExtractRole.SoleShareholder :
            text.Contains("aandeelhouder") ? ExtractRole.Shareholder :
            text.Contains("commissaris") ? ExtractRole.SupervisoryDirector :
            text.Contains("bestuurder") || text.Contains("directeur") ? ExtractRole.Director :
            text.Contains("gevolmachtigde") || text.Contains("procuratiehouder") ? ExtractRole.AuthorisedSignatory :
            text.Contains("eigenaar") ? ExtractRole.Owner :
            ExtractRole.Other;
    }

    /// <summary>
    /// The anchor as a function, when it names a role.
    /// </summary>
    private static string? FunctionOf(string? anchor) =>
        anchor is { Length: > 0 } value && RoleOf(value) != ExtractRole.Other
            ? char.ToUpperInvariant(value[0]) + value[1..]
            : null;

    /// <summary>
    /// The same reading twice drops the second and fills the first's blank
    /// fields — reading one document two ways cannot double anyone.
    /// <para>
    /// Differing functions are joined, each named once.
    /// </para>
    /// </summary>
    public static List<FoundPerson> Distinct(IEnumerable<FoundPerson> persons)
    {
        var result = new List<FoundPerson>();
        foreach (var person in persons)
        {
            var index = result.FindIndex(p => SamePerson(p, person));
            if (index < 0)
            {
                result.Add(person);
                continue;
            }

            var kept = result[index];
            // Functions already joined earlier are split again on ", " so that no role is named
            // twice, whatever its case; the first spelling seen is the one kept.
            var roles = new[] { kept.Function, person.Function }
                .Where(f => !string.IsNullOrWhiteSpace(f))
                .SelectMany(f => f!.Split(", "))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            result[index] = kept with
            {
                BirthDate = kept.BirthDate ?? person.BirthDate,
                Function = roles.Count == 0 ? null : string.Join(", ", roles),
                Authority = kept.Authority ?? person.Authority,
            };
        }

        return result;
    }

    public static List<FoundLocation> Distinct(IEnumerable<FoundLocation> locations)
    {
        var result = new List<FoundLocation>();
        // The filter is checked lazily against result as it grows, so each location is compared
        // with those already kept and later duplicates are dropped without any field being merged.
        foreach (var location in locations.Where(l => result.All(r => !SameLocation(r, l))))
        {
            result.Add(location);
        }
        return result;
    }

    public static bool SamePerson(FoundPerson a, FoundPerson b)
    {
        var keyA = BulkIntakeRules.NameKey(a.Name);
        // An empty name key never matches, not even itself, so nameless readings are never merged.
        // A birth date missing on either side does not block a match; two present dates must agree
        // once normalised.
        return keyA.Length > 0
            && keyA == BulkIntakeRules.NameKey(b.Name)
            && (a.BirthDate is null || b.BirthDate is null || NormalDate(a.BirthDate) == NormalDate(b.BirthDate));
    }

    public static bool SameLocation(FoundLocation a, FoundLocation b)
    {
        var digitsA = Digits(a.Number);
        if (digitsA is { Length: > 0 })
        {
            var digitsB = Digits(b.Number);
            if (digitsB is { Length: > 0 })
            {
                // When both sides carry digits, the branch number alone decides, even if trade
                // name and address differ; "0000-1234" and "00001234" match.
                return digitsA == digitsB;
            }
        }

        // Without a branch number on both sides, trade names must agree exactly by key; addresses
        // only have to agree when both sides have one. A pair with blank trade names and no
        // address on either side never matches, so empty readings are not merged.
        return Key(a.TradeName) == Key(b.TradeName)
            && (Key(a.Address) == Key(b.Address) || a.Address is null || b.Address is null)
            && (Key(a.TradeName).Length > 0 || Key(a.Address).Length > 0);
    }

    /// <summary>
    /// What the given lists and the set found now hold differently.
    /// <para>Each difference is marked as a person or a location.</para>
    /// </summary>
    public static List<EntityDifference> Compare(IReadOnlyList<FoundPerson>? persons, IReadOnlyList<FoundLocation>? locations, FoundSet now)
    {
        var result = new List<EntityDifference>();
        // A null list means that side was not recorded and is left out of the comparison; an empty
        // list instead marks everything found now.
        if (persons is not null)
        {
            var found = Distinct(now.Persons);
            // Entries on the given list that nothing found now matches are marked true; those
            // found now but missing from the list are marked false.
            result.AddRange(persons.Where(p => found.All(f => !SamePerson(f, p))).Select(p => new EntityDifference("person", true, Text(p))));
            result.AddRange(found.Where(f => persons.All(p => !SamePerson(f, p))).Select(f => new EntityDifference("person", false, Text(f))));
        }

        if (locations is not null)
        {
            var found = Distinct(now.Locations);
            result.AddRange(locations.Where(l => found.All(f => !SameLocation(f, l))).Select(l => new EntityDifference("location", true, Text(l))));
            result.AddRange(found.Where(f => locations.All(l => !SameLocation(f, l))).Select(f => new EntityDifference("location", false, Text(f))));
        }

        return result;
    }

    public static string Text(FoundPerson p) => p.BirthDate is null ? p.Name : $"{p.Name} ({p.BirthDate})";

    public static string Text(FoundLocation l) => string.Join(" · ", new[] { l.Number, l.TradeName, l.Address }.Where(s => !string.IsNullOrWhiteSpace(s)));

    /// <summary>
    /// One reading of a birth date, whatever comes out of a crop: a calendar form —
    /// European, ISO, Dutch-written — a serial, or the two digits of a year.
    /// </summary>
    public static string? NormalDate(string? text) =>
        BulkClassifier.TaughtDate(text) is { } date ? Date(date) : null;

    private static string? Date(DateOnly? date) => date?.ToString("dd-MM-yyyy", System.Globalization.CultureInfo.InvariantCulture);

    private static string? Digits(string? value) => new string((value ?? "").Where(char.IsAsciiDigit).ToArray());

    private static string? Key(string? value) => BulkIntakeRules.Key(value);

    private static string? Crop(BlockRead block, string key) =>
        block.Values.GetValueOrDefault(key) is { Length: > 0 } value ? value : null;
}
