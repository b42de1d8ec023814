using System.Globalization;
using CustomerPortal.Data;
using CustomerPortal.Services.Lists;
using CustomerPortal.Services.Persons;
using CustomerPortal.Services.Wwft;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;

namespace CustomerPortal.Services.Companies;

/// <summary>
/// Structure-page box changes: swapping two companies' places, removing and deleting boxes, and
/// finding and adding persons and companies.
/// </summary>
public partial class StructureBoxes(AppDbContext db, AuditLog audit, StructureEditor editor,
    StructureGuard guard, PersonService persons, CustomerRemoval removal,
    WwftIdAutoVerify wwftAutoVerify, TimeProvider clock, IStringLocalizer<SharedResource> L)
{
    /// <summary>The most results FindAsync returns.</summary>
    public const int FindSize = 8;
    // Today's date, in UTC.
    private DateOnly Today() => DateOnly.FromDateTime(clock.GetUtcNow().UtcDateTime);

    /// <summary>Both endpoints switched; the direction kept.</summary>
    private static Guid Swapped(Guid id, Guid a, Guid b) => id == a ? b : id == b ? a : id;

    /// <summary>The legal-structure verdict for one link between the given endpoints.</summary>
    private static RuleVerdict Verdict(SwapData data, SwapLink link, Guid from, Guid to)
    {
        // The destination is always a company; the holder side is a person name or a company box.
        var destination = data.Companies[to];
        return LegalStructureRules.Check(link.FromPerson
                ? RuleHolder.Person(data.Persons.GetValueOrDefault(from, ""))
                : new RuleHolder(false, data.Companies[from].Form, data.Companies[from].Name),
            new RuleTarget(destination.Form, destination.Name, destination.Kind), link.Role);
    }

    /// <summary>One link: holder → company: role [percent], with the holder's side first.</summary>
    private string Line(SwapData data, SwapLink link, Guid from, Guid to)
    {
        var holder = link.FromPerson ? data.Persons.GetValueOrDefault(from, "?") : data.Companies[from].Name;
        var destination = data.Companies[to];
        var role = L[StructureRoles.Name(link.Role, destination.Form)].Value;
        var percent = link.Percent is { } share && LegalStructureRules.HasPercent(link.Role, destination.Form)
            ? " " + CompanyGroups.FormatShare(share) : "";
        return $"{holder} → {destination.Name}: {role}{percent}";
    }

    /// <summary>
    /// The preview of swapping two companies: the links as they would read afterwards, and the
    /// refusal if a link that is legal now would then be illegal.
    /// </summary>
    public async Task<SwapPlan?> SwapPlanAsync(Guid anchorId, string aKey, string bKey, CancellationToken ct = default)
    {
        // Both keys must parse as company keys, differ and still be in the anchor's drawing; any
        // failure gives no preview at all.
        if (StructureKeys.Parse(aKey) is not ('c', { } a, _) || StructureKeys.Parse(bKey) is not ('c', { } b, _)
            || a == b || await editor.LoadAsync(anchorId, ct) is not { } graph
            || graph.Find(aKey) is null || graph.Find(bKey) is null) return null;
        var data = await SwapDataAsync(a, b, ct);
        // The ownership link between the two, if any: its holder is the upper box.
        var pair = data.Links.FirstOrDefault(l => !l.FromPerson && StructureRoles.IsOwnership(l.Role) &&
            ((l.From == a && l.To == b) || (l.From == b && l.To == a)));
        // With no ownership link between the two, or with a holding it, a is shown as the upper
        // box.
        var (upper, lower) = pair is { From: var above } && above == b ? (b, a) : (a, b);
        string? blocked = null;
        foreach (var link in data.Links)
        {
            var verdict = Verdict(data, link, Swapped(link.From, a, b), Swapped(link.To, a, b));
            // Only a link that is legal now and illegal after the swap blocks it; links already
            // illegal do not, and the first such refusal is the one shown.
            if (verdict.Allowed || !Verdict(data, link, link.From, link.To).Allowed) continue;
            blocked = LegalStructureRules.Say(L, verdict);
            break;
        }
        // Lines whose company is the lower box come first, then the upper box, then the rest;
        // ownership before other roles, then alphabetical. Distinct drops duplicates produced by
        // two stores holding the same link.
        var lines = data.Links.Select(l => (To: Swapped(l.To, a, b), l.Role,
                Line: Line(data, l, Swapped(l.From, a, b), Swapped(l.To, a, b))))
            .OrderBy(l => l.To == lower ? 0 : l.To == upper ? 1 : 2)
            .ThenBy(l => !StructureRoles.IsOwnership(l.Role)).ThenBy(l => l.Line, StringComparer.CurrentCultureIgnoreCase)
            .Select(l => l.Line).Distinct().ToList();
        return new SwapPlan(StructureKeys.Company(upper), data.Companies[upper].Name,
            StructureKeys.Company(lower), data.Companies[lower].Name, pair is not null,
            blocked is null, blocked, lines);
    }

    /// <summary>One link as plain text: holder -> company: role [percent %].</summary>
    private static string Plain(SwapData data, SwapLink link, Guid from, Guid to) =>
        $"{(link.FromPerson ? data.Persons.GetValueOrDefault(from, "?") : data.Companies[from].Name)} -> {data.Companies[to].Name}: {link.Role}"
        + (link.Percent is { } share ? " " + share.ToString("0.##", CultureInfo.InvariantCulture) + " %" : "");

    /// <summary>The guard's check of one link at its new endpoints, with the link itself set aside.</summary>
    private Task<string?> CheckAsync(SwapLink link, Guid from, Guid to, CancellationToken ct) => link.Store switch
    {
        Store.PersonRole => guard.CheckPersonRoleAsync(from, to, link.Role, link.Percent,
            new LinkBeingReplaced(link.RecordId, false, null, null), true, ct),
        Store.Parent => guard.CheckCompanyLinkAsync(from, to, CompanyRole.Shareholder, link.Percent,
            new LinkBeingReplaced(null, true, null, null), ct),
        Store.ParentDirector => guard.CheckCompanyLinkAsync(from, to, CompanyRole.Director, null, null, ct),
        Store.Relation => guard.CheckCompanyLinkAsync(from, to, link.Role, link.Percent,
            new LinkBeingReplaced(null, false, link.RecordId, null), ct),
        _ => guard.CheckCompanyLinkAsync(from, to, CompanyRole.CertificateHolder, link.Percent,
            new LinkBeingReplaced(null, false, null, from), ct),
    };

    /// <summary>
    /// One stored link, with Store naming the table it comes from and RecordId its row there.
    /// </summary>
    private sealed record SwapLink(Store Store, Guid RecordId, bool FromPerson, Guid From, Guid To,
        CompanyRole Role, decimal? Percent);

    private sealed record Box(string Name, LegalForm Form, StructureKind Kind);

    private sealed record SwapData(List<SwapLink> Links, Dictionary<Guid, Box> Companies,
        Dictionary<Guid, string> Persons);

    /// <summary>
    /// Where a link lives; CheckAsync picks the guard call and the link to set aside from this.
    /// </summary>
    private enum Store
    {
        Parent,
        ParentDirector,
        Relation,
        Certificate,
        PersonRole,
    }
}
