using CustomerPortal.Data;
using CustomerPortal.Services.Recognition;

namespace CustomerPortal.Services.Tax;

/// <summary>One party a written account holding might name, ready to match.</summary>
/// <param name="Key"><c>client</c>, <c>partner</c>, or <c>child</c>.</param>
/// <param name="Parts">The parts of that person's recorded name.</param>
/// <param name="Name">The recorded full name, shown when the document names them.</param>
public sealed record HolderCandidate(string Key, string Name, ChildNames.Names Parts);

/// <summary>
/// What a written account holding resolved to. <c>Resolution</c> label /
/// <c>Holding</c> object, the same shape <c>PaperIdentityMatch.Resolution</c>
/// gives a document verdict.
/// </summary>
/// <param name="Holding">
/// The recorded holding, or <c>null</c> when the document's holders cannot be
/// placed on the register.
/// </param>
/// <param name="CoHolder">The co-holder's spoken name, for joint with someone else.</param>
/// <param name="Share">
/// The share of the account's income the client is entitled to.
/// </param>
/// <param name="Names">Every distinct name the account read carried, as written.</param>
/// <param name="Line">The raw "rekening op naam van" line.</param>
public sealed record HolderResolution(
    AccountHolding? Holding, string? CoHolder, decimal Share, string? Names, string? Line);

/// <summary>
/// Who a written "rekening op naam van" line names. The names the document
/// reads are fuzzy (Sonnet's strings, or old <c>Joint</c> wording), so a held
/// name is taken to be who it names when it carries the same two-token
/// overlap the holdings compare uses: the same first name and the same last
/// name. A matching fold of the whole written name counts too, so an exactly
/// written name matches on its own.
/// </summary>
public static class AccountHolderMatch
{
    /// <summary>
    /// One more than the whole-name score when the whole written name folds
    /// to the recorded name, <c>1</c> when two tokens overlap, otherwise <c>0</c>.
    /// </summary>
    public static int Score(string written, ChildNames.Names person)
    {
        if (string.IsNullOrWhiteSpace(written)) return 0;
        int whole = ChildNames.Score(written, person);
        // A whole-name score is raised by one so that it always outranks the two-token overlap
        // score of 1. For example, a whole score of 1 becomes 2.
        if (whole > 0) return whole + 1;

        // The document written with the surname first, "Smit, Mark", is
        // the most common bank form. Flip it to the usual order first;
        // otherwise the name would read as last-name-then-first-name and
        // never agree with the word order ChildNames assumes.
        string text = written.Trim();
        // Only the first comma splits the text, so "Smit, Mark, jr" flips to "Mark, jr Smit".
        var comma = text.Split(',', 2);
        if (comma.Length == 2)
        {
            var (last, first) = (comma[0], comma[1]);
            // A trailing comma with nothing after it leaves the text unflipped, so "Smit," is
            // never reduced to a lone surname.
            if (first.Trim().Length > 0)
                text = first.Trim() + " " + last.Trim();
        }

        var theirs = ChildNames.Normalise(text)
            .Split(' ', StringSplitOptions.RemoveEmptyEntries).ToList();
        string surname = ChildNames.Normalise(person.LastName);

        // The surname has to agree as a whole first. Without this, two
        // people who share only a first name would both match the one name.
        if (theirs.Count < 2 || surname.Length == 0) return 0;
        var named = surname.Split(' ');
        // A multi-word surname must match as the whole tail of the written name. For example, "de
        // vries" has to be the last two tokens, not just "vries".
        if (!theirs.TakeLast(named.Length).SequenceEqual(named)) return 0;

        // Their first token carries the forename, across "John Smith",
        // "John en Mary Smith", and "John – Smith". John and Johannes
        // share its first letter too.
        char initial = theirs[0][0];
        // Forename, call name and initials each count, and empty parts are dropped so that
        // indexing s[0] cannot fail.
        var forenames = new[] { person.FirstName, person.CallName, person.Initials }
            .Select(ChildNames.Normalise).Where(s => s.Length > 0);
        return forenames.Any(s => s[0] == initial) ? 1 : 0;
    }

    /// <summary>
    /// Which of the given people a written name names, or <c>null</c>.
    /// The best score wins; a tie goes to the candidate first given.
    /// </summary>
    public static HolderCandidate? Who(
        string written, IEnumerable<HolderCandidate> candidates)
        => ChildNames.Best(candidates.ToList(), c => Score(written, c.Parts));

    /// <summary>
    /// Resolve the account-holder read into the register's holding.
    /// <para>
    /// Business. Any company name is a <c>Business</c> holding, whoever else
    /// is named beside it. A family holding, or three or more named persons, is
    /// one address for several people, which the register cannot split, so it
    /// resolves to nothing and counts as a mismatch. So does a read without
    /// any person's name, and a lone name that matches none of the candidates,
    /// which is how a third party's account stops a grandparent's allowance
    /// being recorded as held by them. The caller narrows for a minor child by
    /// passing children among the candidates, and a name matching one is
    /// <c>MinorChild</c> with that child's name.
    /// </para>
    /// </summary>
    public static HolderResolution? Resolve(
        AccountHolderRead? read, HolderCandidate? client, HolderCandidate? partner,
        IReadOnlyList<HolderCandidate>? children = null)
    {
        if (read is null || read.Names.Count == 0) return null;
        var persons = read.Persons;

        HolderResolution Resolve(
            AccountHolding? holding, string? co = null, decimal share = 0)
            => new(holding, co, share, read.Display, read.Line);

        if (read.Names.Any(n => n.Kind == HolderKind.Company))
            return Resolve(AccountHolding.Business);

        // An empty person list here means every name was of some kind other than company, family
        // or person, and such a read is treated like a multi-party one.
        bool multi = read.Names.Any(n => n.Kind == HolderKind.Family)
            || persons.Count > 2 || persons.Count == 0;
        if (multi || client is null)
            return Resolve(null);

        var candidates = new List<HolderCandidate> { client };
        if (partner is not null) candidates.Add(partner);
        candidates.AddRange(children ?? []);
        var who = persons.Select(p => Who(p.Name, candidates)).ToList();

        // The wording the picker's other choices record: a sole name is OWN
        // for the client, partner for the partner, and a child wins the
        // minor child over the parent who would otherwise claim them first.
        if (persons.Count == 1)
            return who[0]?.Key switch
            {
                "client"  => Resolve(AccountHolding.Own, null, 1m),
                "partner" => Resolve(AccountHolding.Partner),
                "child"   => Resolve(AccountHolding.MinorChild, who[0]!.Name),
                _         => Resolve(null),
            };
        // Two names resolving to the same candidate, or both to no one, cannot be placed as a
        // joint holding. Without this check, two unmatched names would later look like one known
        // holder plus an unknown co-holder.
        if (who[0] == who[1]) return Resolve(null);

        var keys = who.Select(w => w?.Key).ToList();
        // When the client and partner are both named, the client's share is half.
        if (keys.Contains("client") && keys.Contains("partner"))
            return Resolve(AccountHolding.JointWithPartner, null, 0.5m);
        // A joint holding with an unknown co-holder is accepted only when no partner is recorded.
        // Otherwise the partner would have been expected to match, so a stranger beside the client
        // stays unresolved.
        if (keys.Contains("client") && keys.Contains(null) && partner is null)
            return Resolve(AccountHolding.JointWithOther,
                persons[keys.IndexOf(null)].Name, 0.5m);

        return Resolve(null);
    }

    /// <summary>The parts of a person's recorded name.</summary>
    public static ChildNames.Names PartsOf(Person p, string? display = null)
        => new(p.FirstName, p.CallName, p.Initials, p.NamePrefix, p.LastName,
               display ?? p.DisplayName);
}
