using CustomerPortal.Data;
using CustomerPortal.Services;
using CustomerPortal.Services.Companies;
using CustomerPortal.Services.Kvk;
using CustomerPortal.Services.Onboarding;
using CustomerPortal.Services.Persons;
using CustomerPortal.Services.Wwft;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using System.Text.Json;

namespace CustomerPortal.Pages.Admin.Customers
{
    /// <summary>
    /// Internal page: build and adjust client <see cref="CompanyStructure"/> graphs.
    /// </summary>
    [AutoInvite]
    [CompanyScope]
    public class StructureModel : PageModel
    {
        /// <summary>
        /// Shown on the structure page of an eenmanszaak, a zzp'er and a private client: there is no
        /// company and no structure - the people live on the People tab instead.
        /// </summary>
        public const string NoStructureNote =
            "An eenmanszaak, a zzp'er or a private client is one person: there is no structure or " +
            "holding. The people are on the People tab.";

        /// <summary>Name given to the rule holders in <see cref="RulesJson"/>.</summary>
        public const string HolderPlaceholder = "\u0001";

        private readonly AppDbContext db;
        private readonly StructureEditor editor;
        private readonly StructureBoxes boxes;
        private readonly StructureValidation validation;
        private readonly CompanyCompleteness completeness;
        private readonly WwftService wwft;
        private readonly NewCompanyWizard wizard;
        private readonly KvkHoldings holdings;
        private readonly IStringLocalizer<SharedResource> L;

        public StructureModel(
            AppDbContext db, StructureEditor editor, StructureBoxes boxes,
            StructureValidation validation, CompanyCompleteness completeness,
            WwftService wwft, NewCompanyWizard wizard, KvkHoldings holdings,
            IStringLocalizer<SharedResource> L)
        {
            this.db = db; this.editor = editor; this.boxes = boxes;
            this.validation = validation; this.completeness = completeness;
            this.wwft = wwft; this.wizard = wizard; this.holdings = holdings; this.L = L;
        }

        /// <summary>Company id.</summary>
        [BindProperty(SupportsGet = true)]
        public Guid Id { get; set; }

        /// <summary>Entered through new-company wizard; empty state includes wizard buttons.</summary>
        [BindProperty(SupportsGet = true, Name = "new")]
        public bool IsNew { get; set; }

        /// <summary>Optional return URL (client profile).</summary>
        [BindProperty(SupportsGet = true)]
        public string? Back { get; set; }

        /// <summary>Optional search query forwarded from list page.</summary>
        [BindProperty(SupportsGet = true)]
        public string? Q { get; set; }

        /// <summary>
        /// Currently picked node or edge key. Highlights the node in the chart.
        /// </summary>
        [BindProperty(SupportsGet = true)]
        public string? Pick { get; set; }

        /// <summary>
        /// Target node key for relation wizard from quick-add (<c>?to=c:toreg-...</c>).
        /// </summary>
        [BindProperty(SupportsGet = true)]
        public string? To { get; set; }

        /// <summary>
        /// Open wizard with template choice (empty company).
        /// </summary>
        [BindProperty(SupportsGet = true)]
        public bool Start { get; set; }

        /// <summary>
        /// New node's role when the picked pin relates to an existing node (<c>pick</c>+<c>to</c>).
        /// </summary>
        [BindProperty(SupportsGet = true)]
        public CompanyRole? Role { get; set; }

        /// <summary>
        /// Key of the person to separate while a company is in person view (<c>?unlink</c> + <c>?from</c>).
        /// </summary>
        [BindProperty(SupportsGet = true)]
        public string? Unlink { get; set; }

        /// <summary>
        /// Key of the company to separate from while a company is in person view (<c>?unlink</c> + <c>?from</c>).
        /// </summary>
        [BindProperty(SupportsGet = true)]
        public string? From { get; set; }

        /// <summary>
        /// Local URL to go back to after a change, instead of this page.
        /// </summary>
        [BindProperty(SupportsGet = true)]
        public string? ReturnUrl { get; set; }

        /// <summary>
        /// A box to swap with another (<c>?swap</c>), see <see cref="StructureBoxes"/>.
        /// </summary>
        [BindProperty(SupportsGet = true)]
        public string? Swap { get; set; }

        /// <summary>
        /// Other end of a swap (<c>?with</c>).
        /// </summary>
        [BindProperty(SupportsGet = true)]
        public string? With { get; set; }

        /// <summary>
        /// A box to remove (<c>?remove</c>), see <see cref="StructureBoxes"/>.
        /// </summary>
        [BindProperty(SupportsGet = true)]
        public string? Remove { get; set; }

        /// <summary>
        /// A box to remove for good (<c>?purge</c>), see <see cref="StructureBoxes"/>.
        /// </summary>
        [BindProperty(SupportsGet = true)]
        public string? Purge { get; set; }

        /// <summary>
        /// Person to view from (<c>?person</c>). Drops every chart with nothing to do with that person.
        /// </summary>
        [BindProperty(SupportsGet = true)]
        public string? Person { get; set; }

        /// <summary>Name of the client company, for the page heading.</summary>
        public string CompanyName { get; private set; } = "";

        /// <summary>
        /// The client chart as saved. The start wizard, the holding above the top box and its warning
        /// are about it rather than the chart on screen, which <see cref="Drawing"/> may switch to.
        /// </summary>
        public StructureGraph Graph { get; private set; } = null!;

        /// <summary>
        /// What is drawn. Equals <see cref="Graph"/> unless a person is picked, when it is the chart
        /// centred on that person.
        /// </summary>
        public StructureGraph Drawing { get; private set; } = null!;

        /// <summary>Nodes in layout rows (for chart markup).</summary>
        public List<List<StructureNode>> Rows { get; private set; } = new();

        /// <summary>
        /// The picked person - the only person the drawing shows - or null for the whole chart.
        /// </summary>
        public StructureNode? PersonView { get; private set; }

        /// <summary>Whether the drawing is centred on one person.</summary>
        public bool InPersonView => PersonView is not null;

        /// <summary>
        /// How many companies each person in the chart is in, for <see cref="PersonViewUrl"/>:
        /// a person in only one is already centred on that one company.
        /// </summary>
        public Dictionary<string, int> PersonCompanies { get; private set; } = new();

        /// <summary>Saved positions for this chart's boxes and the zoom it was saved at.</summary>
        public StructureLayout Layout { get; private set; } = new();

        /// <summary>Sidebar items: disconnected nodes in scope plus existing companies/persons.</summary>
        public List<StructureSideItem> Side { get; private set; } = new();

        /// <summary>Warnings in the chart.</summary>
        public List<StructureWarning> Warnings { get; private set; } = new();

        /// <summary>
        /// People with direct or indirect ownership of this graph (UBO in WWFT).
        /// </summary>
        public List<UboCandidate> Ubos { get; private set; } = new();

        /// <summary>
        /// Minority owners whose share cannot be determined because some owner between them and the
        /// company did not give theirs.
        /// </summary>
        public List<UboCandidate> UbosUnknown { get; private set; } = new();

        /// <summary>
        /// Structural lines of the whole loaded chart without a percentage. UBO warning uses it.
        /// </summary>
        public List<StructureEdge> MissingPercent { get; private set; } = new();

        /// <summary>
        /// The WWFT regime in force, used to find the UBOs.
        /// </summary>
        public ComplianceRegime Regime { get; private set; }

        /// <summary>
        /// Client company fields still empty (strip, reminder). Uses completeness service rules.
        /// </summary>
        public List<CompletenessItem> Missing { get; private set; } = new();

        /// <summary>
        /// Issues in the drawing: forbidden lines and a missing contact.
        /// </summary>
        public List<StructureIssue> Issues { get; private set; } = new();

        /// <summary>The person suggested for the <c>contact.missing</c> issue, see <see cref="StructureValidation.SuggestContactAsync"/>.</summary>
        public ContactSuggestion? Contact { get; private set; }

        /// <summary>The holdings card: what the KvK register suggests above the top of the chain.</summary>
        public HoldingView? HoldingCard { get; private set; }

        /// <summary>
        /// The "own new holding above the top box" form. Null if not shown.
        /// </summary>
        public (List<(Guid Id, string Name, decimal? Percent, bool Cap)> Owners, string? Prefill)?
            Holding { get; private set; }

        /// <summary>
        /// Dialog for separating a person picked in <see cref="PersonView"/> from a company.
        /// Null if not shown.
        /// </summary>
        public (StructureNode Person, StructureNode Company, List<StructureEdge> Role)? Unlinking
            { get; private set; }

        /// <summary>
        /// The box chosen for <see cref="Swap"/> / <see cref="With"/> and what swapping it with
        /// the other would cost - the confirm dialog. Null if not shown.
        /// </summary>
        public SwapPlan? Swapping { get; private set; }

        /// <summary>
        /// The box chosen for <see cref="Remove"/> and what removing it would cost - the confirm
        /// dialog. Null if not shown.
        /// </summary>
        public RemovalPlan? Removing { get; private set; }

        /// <summary>
        /// The company chosen for <see cref="Purge"/> and what dissolving it would cost - the confirm
        /// dialog. Null if not shown.
        /// </summary>
        public PurgePlan? Purging { get; private set; }

        /// <summary>
        /// The client (top) box.
        /// </summary>
        public StructureNode Anchor => Graph.Find(Graph.Anchor)!;

        /// <summary>
        /// Choose what the client is: a private individual, one of the companies, or "another structure".
        /// </summary>
        public bool ShowStart => Start || (Graph.Nodes.Count == 1 && Graph.Edges.Count == 0 && !Graph.Started);

        /// <summary>
        /// <see cref="Back"/> only when it is local.
        /// </summary>
        public string? BackUrl => string.IsNullOrEmpty(Back) || !Url.IsLocalUrl(Back) ? null : Back;

        /// <summary>
        /// Box to show in panel: <see cref="Pick"/> from chart or from sidebar.
        /// </summary>
        public StructureNode? Picked
        {
            get
            {
                if (Pick is null)
                    return null;
                // The key is looked up in the saved chart before the sidebar, so a box that is
                // both drawn and listed shows its chart version.
                return Graph.Find(Pick) ?? SidePicked;
            }
        }

        /// <summary>
        /// Box from sidebar (<see cref="Side"/>), e.g. additional person, until
        /// put in chart.
        /// </summary>
        private StructureNode? SidePicked
        {
            get
            {
                StructureSideItem? si = Side.FirstOrDefault(s => s.Key == Pick);
                // A sidebar box is built fresh on each read, with the legal form unknown, so roles
                // offered for it are the ones for an unknown form.
                return si is null ? null
                    : new StructureNode(si.Key, si.IsPerson, false, si.Name, LegalForm.Unknown, StructureKind.Auto, StructureKeys.Parse(si.Key)?.id);
            }
        }

        /// <summary>
        /// Target box for relation (<see cref="To"/>); top if missing.
        /// </summary>
        public StructureNode Target => (To is null ? null : Graph.Find(To)) ?? Graph.Find(Graph.Anchor)!;

        /// <summary>
        /// Load the company's structure and show it, with the dialogs for the
        /// pick/swap/remove actions.
        /// </summary>
        public async Task<IActionResult> OnGetAsync()
        {
            var owner = await db.Customers.AsNoTracking().Where(c => c.Id == Id)
                .Select(c => new { c.IsZzp, Form = c.Profile != null ? c.Profile.LegalForm : LegalForm.Unknown })
                .SingleOrDefaultAsync(HttpContext.RequestAborted);

            // A missing customer row (owner null) falls through to the normal load, which then
            // answers NotFound when no graph is found.
            if (owner is not null && !ClientKinds.HasStructure(owner.Form, owner.IsZzp))
            {
                TempData["Message"] = L[NoStructureNote].Value;

                // After new-company wizard from overview, next step is the People tab there.
                return IsNew && BackUrl is null && await wizard.InProgressAsync(Id, HttpContext.RequestAborted)
                    ? RedirectToPage("/Admin/NewCompany/Files", new { id = Id })
                    : RedirectToPage("/Admin/Customers/Details", null, new { id = Id }, "tab-people");
            }

            // The new-company flag only holds while the wizard session is still running.
            if (IsNew && BackUrl is null && !await wizard.InProgressAsync(Id, HttpContext.RequestAborted))
                IsNew = false;

            StructureGraph? graph = await editor.LoadAsync(Id, HttpContext.RequestAborted);
            if (graph is null)
                return NotFound();
            Graph = graph;

            Drawing = graph;
            CompanyName = graph.Find(graph.Anchor)!.Name;
            Rows = graph.Rows();

            Layout = await editor.LayoutAsync(Id, HttpContext.RequestAborted);

            PersonCompanies = await editor.PersonCompanyCountsAsync(graph, HttpContext.RequestAborted);

            // Picked person: the drawing becomes the chart centred on them.
            if (StructureKeys.Parse(Person) is ('p', var personId, _)
                && await editor.PersonViewAsync(graph, personId, HttpContext.RequestAborted) is { } personView)
            {
                Drawing = personView;
                PersonView = personView.Find(personView.Anchor);

                // The person view uses its own row layout rather than the rows of the saved chart.
                Rows = PersonViewRows.Of(personView);
                // Counts from the person's chart overwrite or add to the counts of the saved
                // chart, so a person's link to a second company shows even when that company is
                // outside the client chart.
                foreach ((string person, int count) in await editor.PersonCompanyCountsAsync(personView, HttpContext.RequestAborted))
                    PersonCompanies[person] = count;
            }

            Side = await editor.SideListAsync(Q, graph, HttpContext.RequestAborted);
            // A picked key that is neither in the chart nor in the sidebar list is put first in
            // the sidebar, so the panel can still show it; when the database knows neither a
            // company nor a person by that key, a row named "?" stands in.
            if (Pick is not null && Graph.Find(Pick) is null && Side.All(s => s.Key != Pick))
                Side.Insert(0, await PickedItemAsync(Pick) ?? new StructureSideItem(Pick, false, "?", null, false, LegalForm.Unknown));

            Warnings = StructureChecks.Warnings(graph);
            Issues = LegalStructureRules.Validate(graph);
            Issues.AddRange((await validation.IssuesAsync(Id, ct: HttpContext.RequestAborted))
                .Where(i => i.Code == "contact.missing"));
            if (Issues.Any(i => i.Code == "contact.missing"))
                Contact = await validation.SuggestContactAsync(Id, HttpContext.RequestAborted);
            HoldingCard = await holdings.ViewAsync(Id, HttpContext.RequestAborted);

            // Only a capital company with no parent line into the top box is offered the "own new
            // holding above the top box" form; once any parent line points at the top box, Holding
            // stays null and the form is hidden.
            if (LegalStructureRules.IsCapitalCompany(graph.Find(graph.Anchor)!.Form)
                && graph.Edges.All(e => e.To != graph.Anchor || e.Source != EdgeSource.Parent))
            {
                var (owners, prefill) = await editor.HoldingChoiceAsync(Id, HttpContext.RequestAborted);
                Holding = (owners, prefill);
            }

            if (Unlink is not null && From is not null)
            {
                StructureNode? person = graph.Find(Unlink);
                StructureNode? company = graph.Find(From);
                // The unlink dialog only opens for a saved person and a saved company that are
                // both in the chart; drafts, unknown keys and mismatched kinds leave Unlinking
                // null.
                if (person?.IsPerson == true && !person.IsDraft && company is { IsPerson: false, IsDraft: false })
                    Unlinking = (person, company, graph.Edges.Where(e =>
                        e.From == person.Key && e.To == company.Key && e.Source == EdgeSource.PersonRole).ToList());
            }

            if (Swap is not null && With is not null)
                Swapping = await boxes.SwapPlanAsync(Id, Swap, With, HttpContext.RequestAborted);

            if (Remove is not null)
                Removing = await boxes.RemovalPlanAsync(Id, Remove, HttpContext.RequestAborted);

            // Dissolving the client company itself is never planned here: a purge key naming this
            // page's company is ignored.
            if (StructureKeys.Parse(Purge) is ('c', var purgeClientId, _) && purgeClientId != Id)
                Purging = await boxes.PurgePlanAsync(purgeClientId, HttpContext.RequestAborted);

            // Missing percentages are searched from the top box of the saved chart, never from the
            // person view.
            MissingPercent = StructureChecks.MissingPercentages(graph, graph.Anchor);
            Regime = await wwft.RegimeAsync(HttpContext.RequestAborted);
            var cache = await wwft.UboCompaniesAsync(Id, HttpContext.RequestAborted);
            // Candidates whose share cannot be worked out are found only after the known UBOs,
            // because ShareUnknown takes those UBOs as input.
            Ubos = UboFinder.Find(Id, cache, Regime);
            UbosUnknown = UboFinder.ShareUnknown(Id, cache, Ubos);
            Missing = await completeness.CheckAsync(Id, HttpContext.RequestAborted);

            return Page();
        }

        /// <summary>
        /// The sidebar row for a picked company or person that is neither in the chart nor in the
        /// sidebar, read from the database. Null when the key names neither.
        /// </summary>
        private async Task<StructureSideItem?> PickedItemAsync(string key)
        {
            switch (StructureKeys.Parse(key))
            {
                case ('c', var id, _):
                    return await db.Customers.AsNoTracking().Where(c => c.Id == id)
                        .Select(c => new StructureSideItem(key, false, c.DisplayName, null, false, LegalForm.Unknown))
                        .SingleOrDefaultAsync();
                case ('p', var pid, _):
                    return await db.Persons.AsNoTracking().Where(p => p.Id == pid)
                        .Select(p => new StructureSideItem(key, true, p.DisplayName, null, false, LegalForm.Unknown))
                        .SingleOrDefaultAsync();
            }
            return null;
        }

        /// <summary>
        /// Put the chart shown in combo with the template (the company stays client), then return.
        /// </summary>
        public async Task<IActionResult> OnPostTemplateAsync(StructureTemplate template) =>
            Done(await editor.ApplyTemplateAsync(Id, template, HttpContext.RequestAborted));

        /// <summary>
        /// Place the picked box relative to another: parent (from), child (to), or any
        /// of the other relation types.
        /// </summary>
        public async Task<IActionResult> OnPostLinkAsync(
            string from, string to, CompanyRole? role, List<CompanyRole>? roles, CompanyRole? otherRole, string? percent)
        {
            // The share is checked before anything is linked; a bad value keeps from and to in the
            // redirect so the relation dialog opens again on the same pair.
            if (!CompanyGroups.TryParseShare(percent, out decimal? share))
                return Done(StructureEditor.Outcome.Error(
                    L["The share must be a number from 0 to 100, with at most two decimals."]), from, to);

            // Several relations at once, from the pin's own menu (?roles=...&roles=...). ?role is the
            // role of the picked box itself when it is a person; ?otherRole the role of the anchor when
            // the picked box is dropped above it.
            var list = new List<CompanyRole>(roles ?? new List<CompanyRole>());
            // Roles from the menu, ?role and ?otherRole are merged; with none given the link is
            // made as a shareholder.
            if (role is { } r) list.Add(r);
            if (otherRole is { } o) list.Add(o);
            if (list.Count == 0)
                list.Add(CompanyRole.Shareholder);

            StructureEditor.Outcome done = await editor.LinkManyAsync(
                Id, from ?? "", to ?? "", list.Distinct().ToList(), share, HttpContext.RequestAborted);
            // On success the pick is cleared and the drawing is shown; on failure the same pair
            // stays picked.
            return Done(done, done.Ok ? null : from, done.Ok ? null : to);
        }

        /// <summary>
        /// Change role on a drawn line (enter or remove percentage).
        /// </summary>
        public async Task<IActionResult> OnPostFixAsync(string edge, CompanyRole role) =>
            Done(await editor.ChangeRoleAsync(Id, edge ?? "", role, HttpContext.RequestAborted));

        /// <summary>
        /// Separate a person from a company they are linked to, see <see cref="StructureEditor.UnlinkPersonAsync"/>.
        /// </summary>
        public async Task<IActionResult> OnPostUnlinkPersonAsync(string person, string company)
        {
            if (StructureKeys.Parse(person) is not ('p', var personId, _) || StructureKeys.Parse(company) is not ('c', var companyId, _))
                return Done(StructureEditor.Outcome.Error(L["This person is no longer linked to this company."]));

            return Done(await editor.UnlinkPersonAsync(Id, personId, companyId, HttpContext.RequestAborted));
        }

        /// <summary>
        /// Make a person the chart's contact, see <see cref="StructureEditor.MakeContactAsync"/>.
        /// </summary>
        public async Task<IActionResult> OnPostMakeContactAsync(Guid personId, string? email) =>
            Done(await editor.MakeContactAsync(Id, personId, email, HttpContext.RequestAborted));

        /// <summary>
        /// "Own a new holding above the top box": a holding above the top box, which the chosen
        /// owners hold shares in.
        /// </summary>
        public async Task<IActionResult> OnPostHoldingAsync(string? name, List<Guid>? owners, bool? client) =>
            Done(await editor.CreateHoldingAboveAsync(Id, name, owners ?? new List<Guid>(), client, HttpContext.RequestAborted));

        /// <summary>
        /// The percentage of one chart line, typed as a number instead of being dragged round a dial.
        /// An empty box takes out what was filled in.
        /// </summary>
        public async Task<IActionResult> OnPostPercentAsync(string edge, string? percent)
        {
            if (!CompanyGroups.TryParseShare(percent, out decimal? share))
                return Done(StructureEditor.Outcome.Error(
                    L["The share must be a number from 0 to 100, with at most two decimals."]));

            return Done(await editor.SetPercentAsync(Id, edge ?? "", share, HttpContext.RequestAborted));
        }

        /// <summary>
        /// The percentages of several chart lines from one popup - the lines of one holder together
        /// adding up to 100 - saved as one change, so a slip in the middle leaves the chart as it was.
        /// </summary>
        public async Task<IActionResult> OnPostPercentsAsync(List<string> edge, List<string> percent)
        {
            edge ??= new List<string>();
            percent ??= new List<string>();
            // The lists are paired by position, so an empty list or lists of different lengths are
            // refused before any line is saved.
            if (edge.Count == 0 || edge.Count != percent.Count)
                return Done(StructureEditor.Outcome.Error(L["This line no longer exists."]));

            var lines = new List<(string Edge, decimal? Percent)>();
            for (int i = 0; i < edge.Count; i++)
            {
                // Every percentage is checked before the editor is called, so one bad value
                // refuses the whole set and nothing is saved.
                if (!CompanyGroups.TryParseShare(percent[i], out decimal? share))
                    return Done(StructureEditor.Outcome.Error(
                        L["The share must be a number from 0 to 100, with at most two decimals."]));
                lines.Add((edge[i], share));
            }

            return Done(await editor.SetPercentsAsync(Id, lines, HttpContext.RequestAborted));
        }

        /// <summary>
        /// Remove one link.
        /// </summary>
        public async Task<IActionResult> OnPostUnlinkAsync(string edge) =>
            Done(await editor.UnlinkAsync(Id, edge ?? "", HttpContext.RequestAborted));

        /// <summary>
        /// Remove a box from the chart, see <see cref="StructureEditor.RemoveBoxAsync"/>.
        /// </summary>
        public async Task<IActionResult> OnPostRemoveBoxAsync(string box) =>
            Done(await editor.RemoveBoxAsync(Id, box ?? "", HttpContext.RequestAborted));

        /// <summary>
        /// Create a new company box; without <paramref name="fill"/> the new box is picked afterwards.
        /// </summary>
        public async Task<IActionResult> OnPostNewCompanyAsync(string? name, string? kvk, LegalForm form, string? fill, bool? client)
        {
            StructureEditor.Outcome done = await editor.NewCompanyAsync(
                Id, name, kvk, form, string.IsNullOrEmpty(fill) ? null : fill, client, HttpContext.RequestAborted);
            return Done(done, done.Ok && string.IsNullOrEmpty(fill) ? done.Key : null);
        }

        /// <summary>
        /// Create a new person box; without <paramref name="fill"/> the new box is picked afterwards.
        /// </summary>
        public async Task<IActionResult> OnPostNewPersonAsync(string? name, string? fill)
        {
            StructureEditor.Outcome done = await editor.NewPersonAsync(
                Id, name, string.IsNullOrEmpty(fill) ? null : fill, HttpContext.RequestAborted);
            return Done(done, done.Ok && string.IsNullOrEmpty(fill) ? done.Key : null);
        }

        /// <summary>
        /// Swap two boxes, see <see cref="StructureBoxes.SwapAsync"/>.
        /// </summary>
        public async Task<IActionResult> OnPostSwapAsync(string a, string b) =>
            Done(await boxes.SwapAsync(Id, a ?? "", b ?? "", HttpContext.RequestAborted));

        /// <summary>
        /// Remove the picked box, see <see cref="StructureBoxes.RemoveAsync"/>.
        /// </summary>
        public async Task<IActionResult> OnPostRemoveAsync(string box)
        {
            StructureEditor.Outcome done = await boxes.RemoveAsync(Id, box ?? "", HttpContext.RequestAborted);
            // A successful removal that returns a key goes on to the dissolve dialog for that
            // company.
            return done.Ok && done.Key is not null
                ? Done(done, purge: done.Key)
                : Done(done);
        }

        /// <summary>
        /// Remove a box for good, see <see cref="StructureBoxes.PurgeAsync"/>.
        /// </summary>
        public async Task<IActionResult> OnPostPurgeAsync(string company) =>
            Done(StructureKeys.Parse(company) is ('c', var id, _)
                ? await boxes.PurgeAsync(Id, id, HttpContext.RequestAborted)
                : StructureEditor.Outcome.Error(L["This box no longer exists."]));

        /// <summary>
        /// Add a box from a plus-popup in the chart: above, below or beside a box, new or existing,
        /// see <see cref="StructureBoxes.AddAsync"/>.
        /// </summary>
        public async Task<IActionResult> OnPostPlusAsync(
            PlusSpot spot, string at, string kind, string? pick, string? name, string? kvk,
            LegalForm form, bool? client, CompanyRole role, bool also, string? percent)
        {
            if (!CompanyGroups.TryParseShare(percent, out decimal? share))
                return Done(StructureEditor.Outcome.Error(
                    L["The share must be a number from 0 to 100, with at most two decimals."]));

            var input = new PlusInput(
                spot, at ?? "", kind == "person", string.IsNullOrEmpty(pick) ? null : pick,
                name, kvk, form, client, role, also, share);
            return Done(await boxes.AddAsync(Id, input, HttpContext.RequestAborted));
        }

        /// <summary>
        /// Save where the person dragged the boxes and the zoom they left it at. Nothing comes back but
        /// the status: the call happens while the page stays (<c>fetch</c>).
        /// </summary>
        public async Task<IActionResult> OnPostLayoutAsync(string? positions, string? zoom)
        {
            Dictionary<string, LayoutPoint>? map = StructureLayout.ParsePositions(positions);
            // Zoom is read with the invariant culture, so a comma decimal from the browser is
            // refused, and a missing zoom counts as 1; an unreadable position map or zoom gives
            // 400.
            if (map is null || !decimal.TryParse(zoom ?? "1", System.Globalization.NumberStyles.Number,
                System.Globalization.CultureInfo.InvariantCulture, out decimal value))
                return BadRequest();

            // The layout call is a fetch, so the answer is a bare status: 204 when saved, 404 when
            // the editor reports it could not save.
            return await editor.SaveLayoutAsync(Id, map, value, HttpContext.RequestAborted)
                ? new NoContentResult()
                : NotFound();
        }

        /// <summary>
        /// Forget the boxes' saved positions, so the chart is laid out by its rules again.
        /// </summary>
        public async Task<IActionResult> OnPostLayoutResetAsync() =>
            Done(await editor.ResetLayoutAsync(Id, HttpContext.RequestAborted));

        /// <summary>
        /// Search for the plus-popup: persons, or companies by name and kvk, narrowed to the
        /// given legal forms.
        /// </summary>
        public async Task<IActionResult> OnGetFindAsync(string kind, string? q, string? forms)
        {
            // Unknown or undefined form names are dropped silently; an empty or missing list gives
            // no forms.
            List<LegalForm> wanted = (forms ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries)
                .Select(f => Enum.TryParse(f, out LegalForm form) && Enum.IsDefined(form) ? (LegalForm?)form : null)
                .OfType<LegalForm>().ToList();

            List<PlusFound> found = await boxes.FindAsync(Id, kind == "person", q, wanted, HttpContext.RequestAborted);

            return new JsonResult(found.Select(f => new { key = f.Key, name = f.Name,
                detail = f.Detail, form = f.Form.ToString(), inDrawing = f.InDrawing }));
        }

        /// <summary>
        /// Report the outcome and go back to the page.
        /// </summary>
        /// <param name="outcome">Outcome.</param>
        /// <param name="pick">Optional <see cref="Pick"/>.</param>
        /// <param name="to">Optional <see cref="To"/>.</param>
        /// <param name="purge">Optional <see cref="Purge"/>.</param>
        private IActionResult Done(StructureEditor.Outcome outcome, string? pick = null, string? to = null, string? purge = null)
        {
            // An empty message writes nothing, so an earlier TempData entry is left as it is.
            if (outcome.Message.Length > 0)
                TempData[outcome.Ok ? "Message" : "Error"] = outcome.Message;

            // A local ReturnUrl wins over this page, and then pick, to and purge are all dropped.
            if (!string.IsNullOrEmpty(ReturnUrl) && Url.IsLocalUrl(ReturnUrl))
                return LocalRedirect(ReturnUrl);

            // The fragment follows the state: the dissolve dialog when a purge is pending, else
            // the link panel when a box is picked, else the drawing.
            return RedirectToPage("Structure", null, new { id = Id, @new = IsNew ? "true" : null,
                back = BackUrl, q = Q, pick, to, purge }, purge is not null ? "structure-purge" : pick is null ? "structure-drawing" : "structure-link");
        }

        /// <summary>
        /// Lines into <paramref name="node"/> (tooltip, panel): the lines with a percentage first,
        /// then by the holder's name.
        /// </summary>
        public List<StructureEdge> Into(StructureNode node) =>
            Drawing.Edges.Where(e => e.To == node.Key)
                .OrderBy(e => StructureRoles.HasPercent(e.Role) ? 0 : 1)
                .ThenBy(e => Drawing.Find(e.From)?.Name, StringComparer.CurrentCultureIgnoreCase)
                .ToList();

        /// <summary>
        /// Where a person's name links to: the chart centred on that person. Null when the person
        /// is a draft, is already the one in view, or is in fewer than two companies.
        /// </summary>
        public string? PersonViewUrl(StructureNode node) =>
            node.IsPerson && !node.IsDraft && node.Key != PersonView?.Key
                && PersonCompanies.GetValueOrDefault(node.Key) >= 2
            ? Url.Page("Structure", null, new { id = Id, @new = IsNew ? "true" : null,
                back = BackUrl, q = Q, person = node.Key }, null, null, "structure-drawing")
            : null;

        /// <summary>
        /// Where the back link of the person view goes: the saved chart.
        /// </summary>
        public string? BackToCompanyUrl =>
            Url.Page("Structure", null, new { id = Id, @new = IsNew ? "true" : null,
                back = BackUrl, q = Q }, null, null, "structure-drawing");

        /// <summary>
        /// Saved box positions and zoom as JSON for the drawing's script. While a person is in view
        /// no positions are given: the arrangement saved for the whole chart is not theirs.
        /// </summary>
        public string LayoutJson()
        {
            // Only keys of boxes actually drawn are sent, so a position saved for a box outside
            // the current drawing never reaches the script.
            HashSet<string> drawn = Drawing.Nodes.Select(n => n.Key).ToHashSet();
            // In person view the positions dictionary is always empty while the zoom is still
            // sent, so the script lays the person's chart out by its rules at the saved zoom.
            return JsonSerializer.Serialize(new
            {
                positions = Layout.Positions.Where(p => !InPersonView && drawn.Contains(p.Key))
                    .ToDictionary(p => p.Key, p => new { x = p.Value.X, y = p.Value.Y }),
                zoom = Layout.Zoom
            });
        }

        /// <summary>
        /// The groups of the chart lines into <paramref name="node"/>, by share. None for a person.
        /// </summary>
        public List<ShareGroup> ShareGroups(StructureNode node, IEnumerable<StructureEdge> into) =>
            node.IsPerson ? new List<ShareGroup>() : ShareBalance.Groups(Graph, node, into);

        /// <summary>
        /// The sum of the chart lines into a box and what is still missing, said for the reader;
        /// the bool is whether the total makes a whole 100.
        /// </summary>
        public (string Text, bool Whole) TotalText(decimal total)
        {
            // A total within 0.1 of 100 counts as whole, so shares such as 33.33 + 33.33 + 33.33 =
            // 99.99 read as "Together 100 %" rather than "0.01 still to divide".
            if (Math.Abs(total - 100m) <= 0.1m)
                return (L["Together 100 %"].Value, true);
            // A total of exactly 100 is caught above, so reaching here with 100 or more means an
            // overshoot of more than 0.1; for example 100.5 reads as "0.5 too much".
            return total >= 100m
                ? (L["{0} too much", CompanyGroups.FormatShare(total - 100m)].Value, false)
                : (L["{0} still to divide", CompanyGroups.FormatShare(100m - total)].Value, false);
        }

        /// <summary>
        /// <paramref name="role"/> in the words of <paramref name="node"/>'s legal form.
        /// </summary>
        /// <param name="role">Role.</param>
        /// <param name="node">Node.</param>
        public string RoleName(CompanyRole role, StructureNode node) =>
            L[StructureRoles.Name(role, node.Form)];

        /// <summary>
        /// The roles worth offering for <paramref name="node"/>, by its legal form and kind.
        /// </summary>
        /// <param name="node">Node.</param>
        /// <param name="fromPerson">If set, from person.</param>
        public IReadOnlyList<CompanyRole> Likely(StructureNode node, bool fromPerson = true) =>
            StructureRoles.Likely(node.Form, node.Kind, fromPerson);

        /// <summary>
        /// The kind line under the box's name: its legal form, with the structure kind for some kinds.
        /// </summary>
        /// <param name="node">Node.</param>
        public string Kind(StructureNode node)
        {
            string form = node.Form == LegalForm.Unknown ? L["Legal form not set"] : L[LegalForms.Name(node.Form)];
            return node.IsPerson ? L["Person"]
                : node.Kind is StructureKind.OperatingCompany or StructureKind.Holding or StructureKind.Stak
                    ? $"{form} · {L[CompanyStructure.KindName(node.Kind)]}"
                    : form;
        }

        /// <summary>
        /// The roles a new box can take as JSON for the order dialog: per role the name in the
        /// box's words and whether it carries a percentage.
        /// </summary>
        /// <param name="node">Node.</param>
        public string RolesJson(StructureNode node) =>
            JsonSerializer.Serialize(Likely(node).Select(r => new
            {
                value = r.ToString(), name = RoleName(r, node),
                percent = LegalStructureRules.HasPercent(r, node.Form)
            }));

        /// <summary>
        /// Per kind of holder (a person or each legal form) the roles it may take towards
        /// <paramref name="node"/>, and the reason when there are none, as JSON for the relation dialog.
        /// </summary>
        /// <param name="node">Node.</param>
        public string RulesJson(StructureNode node)
        {
            var target = new RuleTarget(node.Form, node.Name, node.Kind);
            var cases = new Dictionary<string, object>();
            // "person" comes first, then every legal form by name, so the JSON has one entry per
            // holder kind, including Unknown.
            foreach (var form in new[] { "person" }.Concat(Enum.GetNames<LegalForm>()))
            {
                var holder = form == "person"
                    ? RuleHolder.Person(HolderPlaceholder)
                    : new RuleHolder(false, Enum.Parse<LegalForm>(form), HolderPlaceholder);

                var roles = LegalStructureRules.AllowedStructural(holder, target).ToList();
                if (form == "person")
                    roles.Add(CompanyRole.Contact);    // the direct client is addable for a person

                string? say = null;
                if (roles.Count == 0)
                {
                    // With no allowed role, the reason is the rule check of the first likely role,
                    // or of shareholder when nothing is likely.
                    CompanyRole role = StructureRoles.Likely(node.Form, node.Kind, holder.IsPerson).FirstOrDefault(CompanyRole.Shareholder);
                    say = LegalStructureRules.Say(L, LegalStructureRules.Check(holder, target, role));
                }
                var likely = StructureRoles.Likely(node.Form, node.Kind, holder.IsPerson);
                cases[form] = new
                {
                    roles = roles.Select(r => new
                    {
                        value = r.ToString(), name = RoleName(r, node),
                        percent = LegalStructureRules.HasPercent(r, node.Form),
                        primary = likely.Contains(r) || r == CompanyRole.Contact
                    }),
                    say
                };
            }
            return JsonSerializer.Serialize(cases);
        }

        /// <summary>
        /// The structural roles a person can take by rule towards this node, narrowed to the likely
        /// ones, plus the contact role.
        /// </summary>
        /// <param name="node">Node.</param>
        public IReadOnlyList<CompanyRole> FormRoles(StructureNode node)
        {
            // The holder's name is irrelevant for the person rules here, while RulesJson uses
            // HolderPlaceholder.
            var list = LegalStructureRules.AllowedStructural(RuleHolder.Person(""), new RuleTarget(node.Form, node.Name, node.Kind))
                .Where(r => Likely(node).Contains(r)).ToList();

            list.Add(CompanyRole.Contact);    // a direct client can also be entered by a person
            return list;
        }

        /// <summary>
        /// The class of the holder tag: with a company its own form, with a person "person".
        /// </summary>
        /// <param name="node">Node.</param>
        public static string HolderClass(StructureNode node) => node.IsPerson ? "person" : node.Form.ToString();

        private static readonly JsonSerializerOptions PlusJsonOptions =
            new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
        private sealed record PlusRole(string Value, string Name, bool Percent);
        private sealed record PlusChoice(string Form, string Name, bool New, List<PlusRole> Roles, PlusRole? Also);

        /// <summary>A role of a plus option: its value, its name in the words of
        /// <paramref name="form"/> and whether it carries a percentage.</summary>
        private PlusRole PlusRoleJson(CompanyRole role, LegalForm form)
        {
            return new PlusRole(role.ToString(), L[StructureRoles.Name(role, form)], LegalStructureRules.HasPercent(role, form));
        }

        /// <summary>A plus option with its roles named in the words of <paramref name="form"/>.</summary>
        private PlusChoice PlusChoiceJson(PlusOption o, LegalForm form)
        {
            // An option counts as found only when it is a person or has a known legal form.
            bool found = o.IsPerson || o.Form != LegalForm.Unknown;
            return new PlusChoice(o.Form.ToString(),
                o.IsPerson ? L["Person"] : L[LegalForms.Name(o.Form)], found,
                o.Roles.Select(r => PlusRoleJson(r, form)).ToList(),
                o.Also is { } also ? PlusRoleJson(also, form) : null);
        }

        /// <summary>The plus popup's options above, below and beside <paramref name="node"/> as JSON.</summary>
        public string PlusJson(StructureNode node)
        {
            var target = new RuleTarget(node.Form, node.Name, node.Kind);
            // Whether an owner is already taken narrows the above and beside options.
            bool held = StructureBoxes.OwnerTaken(Graph, node);

            List<PlusOption> above = StructurePlus.Above(target, held);
            // Below-options of companies are named in their own form's words, while above and
            // beside use the target's form.
            List<PlusOption> below = node.Form == LegalForm.PrivateIndividual
                ? new List<PlusOption>()    // no board under a private person, not even an owner
                : StructurePlus.Below(new RuleHolder(false, node.Form, node.Name));

            return JsonSerializer.Serialize(new
            {
                above = new
                {
                    owner = above.Where(o => o.IsPerson).Select(o => PlusChoiceJson(o, node.Form)).FirstOrDefault(),
                    options = CustomerPortal.Services.Lists.DisplayOrder.Alphabetical(
                        above.Where(o => !o.IsPerson).Select(o => PlusChoiceJson(o, node.Form)), o => o.Name, o => o.Form).ToList()
                },
                below = CustomerPortal.Services.Lists.DisplayOrder.Alphabetical(
                    below.Select(o => PlusChoiceJson(o, o.Form)), o => o.Name, o => o.Form).ToList(),
                side = StructurePlus.Side(target, held).Select(r => PlusRoleJson(r, node.Form)).ToList()
            }, PlusJsonOptions);
        }

        /// <summary>Whether the box has anything to offer at the given spot.</summary>
        public bool HasPlus(StructureNode node, PlusSpot spot)
        {
            var target = new RuleTarget(node.Form, node.Name, node.Kind);
            bool held = StructureBoxes.OwnerTaken(Graph, node);
            return spot switch
            {
                PlusSpot.Above => StructurePlus.Above(target, held).Count > 0,
                PlusSpot.Below => node.Form != LegalForm.PrivateIndividual && StructurePlus.Below(new RuleHolder(false, node.Form, node.Name)).Count > 0,
                _ => StructurePlus.Side(target, held).Count > 0
            };
        }

        /// <summary>
        /// A possibly empty percentage in an input field value, in the current culture.
        /// </summary>
        /// <param name="value">Value.</param>
        public string Percent(decimal? value) => value?.ToString("0.##", System.Globalization.CultureInfo.CurrentCulture) ?? "";
    }
}
