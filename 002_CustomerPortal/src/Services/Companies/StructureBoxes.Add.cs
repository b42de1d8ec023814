/*
 * Searches for persons or companies to put in a structure drawing and adds them to it. FindAsync
 * loads the graph through the editor. It then queries living, listable persons or non-archived
 * customers, either with a folded LIKE search or, when the search is empty, by the keys already
 * drawn. AddAsync checks the target box and the input, resolves a picked hit or a new name, and
 * tests the roles through Refusal and the share total through the guard. It then creates any new
 * person or company through the editor and saves the link through the editor or through the person
 * service. OwnerTaken feeds the rule check with whether a sole proprietorship already has its
 * owner.
 */
using System.Globalization;
using CustomerPortal.Data;
using CustomerPortal.Services.Lists;
using CustomerPortal.Services.Persons;
using CustomerPortal.Services.Wwft;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;

namespace CustomerPortal.Services.Companies;

public partial class StructureBoxes
{
    /// <summary>
    /// Finds persons or companies to add to a structure. An empty search lists those already in
    /// the drawing; companies are filtered on the chosen legal forms.
    /// </summary>
    public async Task<List<PlusFound>> FindAsync(Guid anchorId, bool persons, string? search,
        IReadOnlyCollection<LegalForm> forms, CancellationToken ct = default)
    {
        var graph = await editor.LoadAsync(anchorId, ct);
        // Draft nodes are left out, so an unsaved box never counts as in the drawing; a missing
        // graph gives an empty set.
        var inDrawing = graph?.Nodes.Where(n => !n.IsDraft).Select(n => n.Key).ToHashSet() ?? [];
        var formList = forms.ToList();
        // A customer without a profile has no legal form, so it passes the filter only when
        // Unknown is among the chosen forms.
        var noForm = formList.Contains(LegalForm.Unknown);
        var items = new List<PlusFound>();
        // All rows are fetched up to this limit and then re-sorted in memory with drawn boxes
        // first, before being cut to FindSize (8).
        const int take = 40; // more than the list shows, for the re-ranking
        if (persons)
        {
            var query = db.Persons.AsNoTracking().Where(p => p.DateOfDeath == null && !p.HiddenFromLists);
            if (string.IsNullOrWhiteSpace(search))
            {
                // Parse yields a (kind, id, …) tuple; the ('p', _, _) pattern keeps person keys
                // and Item2 is their id, so an empty search lists only persons already drawn.
                var ids = inDrawing.Select(StructureKeys.Parse).Where(k => k is ('p', _, _))
                    .Select(k => k!.Value.Item2).ToList();
                query = query.Where(p => ids.Contains(p.Id));
            }
            else
            {
                var like = ListSearch.Pattern(search);
                // The backslash is the LIKE escape character for the pattern; the city is only
                // tried when it is present.
                query = query.Where(p => EF.Functions.Like(AppDbContext.Fold(p.DisplayName), like, "\\")
                    || p.City != null && EF.Functions.Like(AppDbContext.Fold(p.City), like, "\\"));
            }
            var result = await query.OrderBy(p => AppDbContext.Fold(p.DisplayName)).Take(take)
                .Select(p => new { p.Id, p.DisplayName, p.City, p.DateOfBirth }).ToListAsync(ct);
            // OfType<string> drops the nulls, so a person without a birth date shows only the
            // city, with no stray separator.
            items.AddRange(result.Select(p => new PlusFound(StructureKeys.Person(p.Id), p.DisplayName,
                string.Join(" · ", new[] { p.DateOfBirth?.ToString("d", CultureInfo.CurrentCulture), p.City }.OfType<string>()),
                LegalForm.Unknown, inDrawing.Contains(StructureKeys.Person(p.Id)))));
        }
        else
        {
            var query = db.Customers.AsNoTracking().Where(c
                => c.Status != CustomerStatus.Archived
                && (c.Profile == null ? noForm : formList.Contains(c.Profile.LegalForm)));
            if (string.IsNullOrWhiteSpace(search))
            {
                // Those already in the drawing.
                var ids = inDrawing.Select(StructureKeys.Parse).Where(k => k is ('c', _, _))
                    .Select(k => k!.Value.Item2).ToList();
                query = query.Where(c => ids.Contains(c.Id));
            }
            else
            {
                var like = ListSearch.Pattern(search);
                // A KvK match needs at least four digits, e.g. the search "Acme 1234" gives "1234"
                // and matches any KvK number containing it, while "12" never matches on KvK.
                var digits = new string(search.Where(char.IsAsciiDigit).ToArray());
                query = query.Where(c => EF.Functions.Like(AppDbContext.Fold(c.DisplayName), like, "\\")
                    || digits.Length >= 4 && c.Profile != null && c.Profile.KvkNumber != null
                    && c.Profile.KvkNumber.Contains(digits));
            }
            var result = await query.OrderBy(c => AppDbContext.Fold(c.DisplayName)).Take(take)
                .Select(c => new { c.Id, c.DisplayName, Form = c.Profile != null ? c.Profile.LegalForm : LegalForm.Unknown, Kvk = c.Profile != null ? c.Profile.KvkNumber : null }).ToListAsync(ct);
            items.AddRange(result.Select(c => new PlusFound(StructureKeys.Company(c.Id), c.DisplayName,
                string.Join(" · ", new[] { c.Form == LegalForm.Unknown ? null : L[LegalForms.Name(c.Form)].Value,
                    c.Kvk is null ? null : "KvK " + c.Kvk }.OfType<string>()), c.Form, inDrawing.Contains(StructureKeys.Company(c.Id)))));
        }
        // Boxes already in the drawing first, then alphabetical.
        return [..items.OrderBy(f => f.InDrawing ? 0 : 1)
            .ThenBy(f => f.Name, StringComparer.CurrentCultureIgnoreCase).Take(FindSize)];
    }

    /// <summary>
    /// Adds a person or a company box above, below or beside a company: new, or picked from the
    /// search, with the chosen role and optionally director as well. Every role is checked against
    /// the legal-structure rules first, and shares or certificates add up to at most 100 %.
    /// </summary>
    public async Task<StructureEditor.Outcome> AddAsync(Guid anchorId, PlusInput input, CancellationToken ct = default)
    {
        // The target must be a saved company box with an id; persons, drafts and boxes gone from
        // the graph are refused.
        if (await editor.LoadAsync(anchorId, ct) is not { } graph
            || graph.Find(input.At) is not { IsPerson: false, IsDraft: false, Id: { } atId } at)
            return StructureEditor.Outcome.Error(L["This box no longer exists."]);
        // Raw enum values are checked because they come from the input, and a person can never be
        // placed below a company.
        if (!Enum.IsDefined(input.Spot) || !Enum.IsDefined(input.Role) || input is { Spot: PlusSpot.Below, IsPerson: true })
            return StructureEditor.Outcome.Error(L["Choose what to add."]);
        // The target box in rule terms, reused for every role check below.
        RuleTarget box = new(at.Form, at.Name, at.Kind);
        var ownerTaken = OwnerTaken(graph, at);
        Guid? joining = null;
        var form = input.Form;
        // A null name becomes empty, so the length check below also covers a missing name.
        var name = (input.Name ?? "").Trim();
        if (!string.IsNullOrEmpty(input.Pick)) // a search hit: a person, or a company with its form
        {
            // A pick whose kind does not match input.IsPerson leaves joining null, which ends in
            // the error below.
            switch (StructureKeys.Parse(input.Pick))
            {
                case ('p', var personPick, _):
                    if (input.IsPerson && await db.Persons.AnyAsync(p => p.Id == personPick, ct))
                    {
                        joining = personPick;
                        name = await db.Persons.AsNoTracking().Where(p => p.Id == personPick)
                            .Select(p => p.DisplayName).SingleAsync(ct);
                    }
                    break;
                case ('c', var companyPick, _):
                    {
                        if (!input.IsPerson && await db.Customers.AsNoTracking().Where(c => c.Id == companyPick)
                            .Select(c => new { c.DisplayName,
                                Form = c.Profile != null ? c.Profile.LegalForm : LegalForm.Unknown })
                            .SingleOrDefaultAsync(ct) is { } pick)
                        {
                            // The picked company's stored form replaces the chosen one, so the
                            // rules judge its real form.
                            joining = companyPick; form = pick.Form; name = pick.DisplayName;
                        }
                        break;
                    }
            }
            if (joining is null)
                return StructureEditor.Outcome.Error(L["Choose who or what to add."]);
        }
        else
        {
            // A new name must be 1 to 200 characters after trimming.
            if (name.Length == 0 || name.Length > 200)
                return StructureEditor.Outcome.Error(input.IsPerson
                    ? L["Fill in the person's name."]
                    : L["Fill in the company's name."]);
            // A new company needs a real form; Unknown and PrivateIndividual are refused.
            if (!input.IsPerson && (!Enum.IsDefined(form) || form is LegalForm.Unknown or LegalForm.PrivateIndividual))
                return StructureEditor.Outcome.Error(L["Choose a legal form."]);
        }
        // The chosen role and, optionally, director as well; both are checked before anything saves.
        var roles = input is { AlsoDirector: true } && input.Spot != PlusSpot.Side && input.Role != CompanyRole.Director
            ? new List<CompanyRole>(2) { input.Role, CompanyRole.Director }
            : new List<CompanyRole>(1) { input.Role };
        // Director is only added as a second role off the side spot and when the role is not
        // already Director; both roles go to the rule check together.
        if (Refusal(input, box, form, name, roles, ownerTaken) is { } blocked)
            return StructureEditor.Outcome.Error(blocked);
        // A new holder's share plus what is already there: together at most 100 %.
        decimal newOwnerTotal;
        // Only for a new holder above or beside, with a percent and a share or certificate role.
        // The 0.1 margin allows rounding: 60 + 40.05 = 100.05 passes, while 60 + 41 = 101 is
        // refused. newOwnerTotal is assigned inside the condition and read only in the error.
        if (joining is null && input.Spot != PlusSpot.Below && input.Percent is { } share
            && input.Role is CompanyRole.Shareholder or CompanyRole.CertificateHolder
            && (newOwnerTotal = await guard.SumAsync(atId, input.Role, LinkBeingReplaced.None, ct) + share) > 100.1m)
        {
            return StructureEditor.Outcome.Error(L[input.Role == CompanyRole.Shareholder
                ? "The shares in {0} would then add up to {1}: together at most 100 %."
                : "The certificates of {0} would then add up to {1}: together at most 100 %.",
                at.Name, CompanyGroups.FormatShare(newOwnerTotal)]);
        }
        var note = "";
        string joinedKey;
        if (joining is { } joined)
        {
            joinedKey = input.IsPerson ? StructureKeys.Person(joined) : StructureKeys.Company(joined);
        }
        else
        {
            // A failed creation, or one without a key, is returned unchanged.
            var result = input.IsPerson
                ? await editor.NewPersonAsync(anchorId, name, null, ct)
                : await editor.NewCompanyAsync(anchorId, name, input.Kvk, form, null, input.AsClient, ct);
            if (!result.Ok || result.Key is null) return result;
            joinedKey = result.Key;
            // The creation message is kept and put in front of whatever message follows.
            note = result.Message + " ";
            // The stored company may have another form than the one chosen: that one is checked too.
            if (!input.IsPerson && StructureKeys.Parse(joinedKey) is ('c', { } existing, _)
                && await db.Customers.AsNoTracking().Where(c => c.Id == existing).Select(c
                    => c.Profile != null ? c.Profile.LegalForm : LegalForm.Unknown).SingleAsync(ct) is var existingForm
                && existingForm != form
                && Refusal(input, box, existingForm, name, roles, ownerTaken) is { } notHere)
            {
                // The creation note stays in front of the refusal.
                return StructureEditor.Outcome.Error(note + notHere);
            }
        }
        // Below means the anchor-side company holds the new box; otherwise the new box holds the
        // company.
        var holderKey = input.Spot != PlusSpot.Below ? joinedKey : at.Key;
        var targetKey = input.Spot != PlusSpot.Below ? at.Key : joinedKey;
        StructureEditor.Outcome saved;
        // Structural and contact roles are saved by the editor with every role and the percent.
        if (StructureRoles.IsStructural(input.Role) || input.Role == CompanyRole.Contact)
        {
            saved = await editor.LinkManyAsync(anchorId, holderKey, targetKey, roles, input.Percent, ct);
        }
        else
        {
            // Other roles are added through the person service, which also records the notice.
            var (error, message) = await persons.AddRoleWithNoticeAsync(new RoleInput(
                StructureKeys.Parse(joinedKey)!.Value.Item2, atId, input.Role, null, false, null, null, null), ct);
            // The service's (error, message) pair becomes an Outcome, with "Linked." when no
            // message comes back.
            saved = error is null
                ? new StructureEditor.Outcome(true, message ?? L["Linked."].Value, null)
                : StructureEditor.Outcome.Error(error);
        }
        // The joined key comes back even when saving failed, together with the creation note.
        return new StructureEditor.Outcome(saved.Ok, note + saved.Message, joinedKey);
    }

    /// <summary>Whether the box is a sole proprietorship that already has its owner.</summary>
    public static bool OwnerTaken(StructureGraph graph, StructureNode box) => box.Form
        == LegalForm.SoleProprietorship && graph.Edges.Any(e => e.To == box.Key
        && e.Role == CompanyRole.Owner);

    /// <summary>The rule-shaped pre-check a structural role meets, in the UI's terms.</summary>
    private string? Refusal(PlusInput input, RuleTarget box, LegalForm form, string name, List<CompanyRole> roles,
        bool ownerTaken)
    {
        // Allows decides the case. Check is then only run for input.Role to phrase the refusal;
        // below, the anchor-side company is the holder and the new company's kind is Auto. If
        // Check allows what Allows refused, a general message is shown.
        if (StructurePlus.Allows(input.Spot, box, input.IsPerson, form, roles, ownerTaken)) return null;
        var rule = input.Spot == PlusSpot.Below
            ? LegalStructureRules.Check(new RuleHolder(false, box.Form, box.Name), new RuleTarget(form, name, StructureKind.Auto), input.Role)
            : LegalStructureRules.Check(input.IsPerson ? RuleHolder.Person(name) : new RuleHolder(false, form, name), box, input.Role);
        return rule.Allowed ? L["This cannot be added here."] : LegalStructureRules.Say(L, rule);
    }
}
