/*
 * Drives the portal's tax and law-watch pages end to end. TaxPortal adds the SRU address to the
 * usual test portal, and its helpers seed the database directly. Each test creates the owner and
 * signs in with the authenticator code. It then seeds clients, recognised documents or watch
 * items, posts forms with their antiforgery token and checks both the rendered HTML and the stored
 * rows. Every query and seed goes through DbAsync, which opens its own service scope. Seeded rows
 * are therefore saved before the next page request reads them.
 */
using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;
using CustomerPortal.Data;
using CustomerPortal.Services.LawWatch;
using CustomerPortal.Services.Recognition;
using CustomerPortal.Services.Tax;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace CustomerPortal.Tests.Tax;

/// <summary>The tax part's jobs: tax rules, the client's tax overview, the law watch list, settings and fetch.</summary>
public class TaxJobTests
{
    // The stand-in program reads its answers from this folder; the SRU and the feeds need its https address.
    private static readonly string StubData = Environment.GetEnvironmentVariable("STUB_DATA") ?? "/tmp/stubdata";
    /// <summary>
    /// Both the SRU base address and the news feed in the settings point here, so law and feed
    /// fetches go to the local HTTPS server that answers from the StubData folder.
    /// </summary>
    private const string StubHttps = "https://127.0.0.1:5091";

    /// <summary>
    /// The test portal with LawWatch:SruBaseUrl set, plus helpers that write rows straight through
    /// AppDbContext instead of through the pages.
    /// </summary>
    internal sealed class TaxPortal : PortalFactory
    {
        protected override void ConfigureWebHost(IWebHostBuilder builder)
        {
            // Keeps the Testing environment and the per-factory data folder; dropping this call
            // would start the portal without them.
            base.ConfigureWebHost(builder);
            builder.UseSetting("LawWatch:SruBaseUrl", StubHttps + "/sru/Search");
        }

        /// <summary>
        /// Each call opens a fresh scope, so the DbContext starts with no tracked entities and sees
        /// what earlier calls saved. The scope is disposed once the awaited work ends. Seeding
        /// lambdas return a dummy or SaveChangesAsync count only because the Func must yield a T.
        /// </summary>
        public async Task<T> DbAsync<T>(Func<AppDbContext, IServiceProvider, Task<T>> work)
        {
            using var scope = Services.CreateScope();
            return await work(scope.ServiceProvider.GetRequiredService<AppDbContext>(), scope.ServiceProvider);
        }

        /// <summary>An active client with its advisor and (unless a company alone) its private person.</summary>
        public Task<Guid> ClientAsync(string name, bool person = true) => DbAsync(async (db, _) =>
        {
            // Every call adds a new account manager and customer with the same CustomerKey, so the
            // tests here call it once per portal.
            var now = DateTimeOffset.UtcNow;
            var manager = new AccountManager { Id = Guid.NewGuid(), DisplayName = "Anna Advisor", Email = "anna@office.test", CreatedAt = now, UpdatedAt = now };
            var customer = new Customer { Id = Guid.NewGuid(), CustomerKey = "K-0001", DisplayName = name, Status = CustomerStatus.Active,
                AccountManagerId = manager.Id, CreatedAt = now, UpdatedAt = now };
            db.AccountManagers.Add(manager);
            db.Customers.Add(customer);
            // The person is tied to the customer by ClientCustomerId; with person false the client
            // has no private person, which the company test needs.
            if (person) db.Persons.Add(new Person { Id = Guid.NewGuid(), FirstName = "Jan", LastName = "de Vries", DisplayName = "Jan de Vries", ClientCustomerId = customer.Id,
                DateOfBirth = new DateOnly(1980, 5, 1), Country = "NL", CreatedAt = now, UpdatedAt = now });
            await db.SaveChangesAsync();
            return customer.Id;
        });

        /// <summary>A recognised document of the client with its facts, over an upload as the reader leaves one.</summary>
        public Task DocumentAsync(Guid customerId, string type, int year, string sha, params (string Key, string Value)[] facts) => DbAsync(async (db, _) =>
        {
            var now = DateTimeOffset.UtcNow;
            // A recognition hangs off an upload, which hangs off a completed upload session. All
            // three are written so the recognition has the parent rows it refers to.
            var session = new UploadSession { Id = Guid.NewGuid(), CustomerId = customerId, UserId = Guid.NewGuid(), FileName = type + ".pdf",
                DeclaredSize = 1, BytesReceived = 1, Status = UploadStatus.Completed, ExpiresAt = now, CreatedAt = now, LastActivityAt = now };
            var upload = new Upload { Id = Guid.NewGuid(), CustomerId = customerId, UserId = session.UserId, FileName = type + ".pdf",
                SizeBytes = 1, SharePointItemId = "item-" + sha, UploadSessionId = session.Id, CompletedAt = now };
            db.UploadSessions.Add(session);
            db.Uploads.Add(upload);
            // The sha argument becomes ContentSha256. Two calls with the same sha give two Done
            // recognitions with equal content hashes, which the wage test uses to check that a
            // rescanned copy counts once.
            db.DocumentRecognitions.Add(new DocumentRecognition
            {
                Id = Guid.NewGuid(), UploadId = upload.Id, CustomerId = customerId, FileName = upload.FileName, Status = RecognitionStatus.Done,
                QueuedAt = now, NextAttemptAt = now, FinishedAt = now, ContentSha256 = sha, DocumentType = type, DetectedYear = year,
                FactsJson = JsonSerializer.Serialize(facts.Select(f => new DocumentFact(f.Key, f.Value)).ToList()),
            });
            await db.SaveChangesAsync();
            return 0;
        });
    }

    /// <summary>
    /// The handler is required here, unlike on PostFormAsync, because every tax-page post in these
    /// tests targets a named handler.
    /// </summary>
    private static async Task<HttpResponseMessage> PostAsync(HttpClient owner, string page, string handler, Dictionary<string, string> fields) =>
        await PortalFactory.PostFormAsync(owner, page, fields, handler);

    [Fact]
    public async Task Tax_rules_set_a_value_add_a_year_as_a_copy_and_export_it()
    {
        using var portal = new TaxPortal();
        var owner = await portal.CreateOwnerAsync();
        // Takes whichever rule is listed first, so the test does not hang on a particular rule
        // key.
        var key = CustomerPortal.Services.Tax.TaxRules.All[0].Key;

        Assert.Contains("Tax rules", await owner.GetStringAsync("/Admin/TaxRules/2024"));

        // A value that is no number is refused on the page, and nothing is stored.
        var refused = await PostAsync(owner, "/Admin/TaxRules/2024", "Set", new() { ["year"] = "2024", ["key"] = key, ["value"] = "not a number", ["reason"] = "Belastingplan", ["source"] = "" });
        // OK rather than a redirect means the page was rendered again with the error instead of
        // saving.
        Assert.Equal(HttpStatusCode.OK, refused.StatusCode);
        Assert.Contains("Line 1 could not be read.", await refused.Content.ReadAsStringAsync());
        // No 2024 value exists afterwards, so the refused line stored nothing.
        Assert.Equal(0, await portal.DbAsync((db, _) => db.TaxRuleValues.CountAsync(v => v.Year == 2024)));

        // Posted from the 2026 page with from=2026, so the new year 2027 is made as a copy of
        // 2026. The redirect marks success.
        var added = await PostAsync(owner, "/Admin/TaxRules/2026", "AddYear", new() { ["newYear"] = "2027", ["from"] = "2026" });
        Assert.Equal(HttpStatusCode.Redirect, added.StatusCode);
        Assert.Contains(2027, await portal.DbAsync((db, _) => db.TaxRuleYears.Select(y => y.Year).ToListAsync()));

        // The export is a GET with handler and year in the query, not a form post.
        var export = await owner.GetAsync("/Admin/TaxRules/2027?handler=Export&year=2027");
        Assert.Equal(HttpStatusCode.OK, export.StatusCode);
        Assert.Contains("2027", await export.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Tax_tab_counts_the_wage_once_takes_an_item_into_the_estimate_and_refuses_a_wrong_amount()
    {
        using var portal = new TaxPortal();
        var owner = await portal.CreateOwnerAsync();
        var client = await portal.ClientAsync("Jan de Vries");
        // Seeds a 2024 annual statement with a 40.000,00 fiscal wage; the next call repeats it
        // with the same hash "a1".
        await portal.DocumentAsync(client, "annual-statement", 2024, "a1", ("issuer", "Bakkerij BV"), ("fiscal-wage", "40.000,00"), ("wage-tax", "8.000,00"));
        // The same statement scanned again is a copy, not a second wage.
        await portal.DocumentAsync(client, "annual-statement", 2024, "a1", ("issuer", "Bakkerij BV"), ("fiscal-wage", "40.000,00"), ("wage-tax", "8.000,00"));
        // A bank statement with a different hash, whose January 1 balance shows in the tab as
        // "jan1 120.000,00".
        await portal.DocumentAsync(client, "bank-statement", 2024, "b1", ("iban", "NL91ABNA0417164300"), ("balance-jan1", "120.000,00"));
        var page = $"/Admin/Customers/Details/{client}?ty=2024";
        // Reads the text of the element with the tax-amount fw-semibold classes. It gives "" when
        // the element is missing, so the NotEqual("") check proves an estimate is shown.
        string Estimate(string html) => Regex.Match(html, "tax-amount fw-semibold\">([^<]+)<").Groups[1].Value;

        var before = await owner.GetStringAsync(page);
        // One match despite two seeded statements: the copy with the same hash is not listed as a
        // second wage.
        Assert.Single(Regex.Matches(before, "fiscal-wage 40.000,00"));
        Assert.Contains("jan1 120.000,00", before);
        Assert.Contains("id=\"tax-add\"", before);
        Assert.NotEqual("", Estimate(before));

        // The manual work item redirects to the tab anchor for 2024, and its 10.000,00 must change
        // the estimate.
        var added = await PostAsync(owner, page, "TaxManual", new() { ["year"] = "2024", ["section"] = TaxSections.Work, ["label"] = "Side job", ["amount"] = "10.000,00", ["note"] = "" });
        Assert.Contains("ty=2024#tab-tax", PortalFactory.Location(added));
        var after = await owner.GetStringAsync(page);
        Assert.Contains("Side job", after);
        Assert.NotEqual(Estimate(before), Estimate(after));

        // "ten euros" is refused. The count of 1 below is the Side job alone, so the refused item
        // was not stored.
        await PostAsync(owner, page, "TaxManual", new() { ["year"] = "2024", ["section"] = TaxSections.Work, ["label"] = "Tips", ["amount"] = "ten euros", ["note"] = "" });
        Assert.Contains("Enter a description and an amount such as 1.234,56.", await owner.GetStringAsync(page));
        Assert.Equal(1, await portal.DbAsync((db, _) => db.TaxOverviewEntries.CountAsync(e => e.CustomerId == client)));

        // A corrected figure of a document counts instead of the one read.
        var statement = Regex.Match(after, "fiscal-wage 40.000,00.*?name=\"recognitionId\" value=\"([^\"]+)\"", RegexOptions.Singleline).Groups[1].Value;
        // The lazy regex above takes the first recognitionId after the wage row, the statement's
        // own form field. The override then replaces 40.000,00 with 50.000,00 in the tab.
        await PostAsync(owner, page, "TaxOverride", new() { ["year"] = "2024", ["recognitionId"] = statement, ["factKey"] = "fiscal-wage", ["amount"] = "50.000,00", ["note"] = "" });
        Assert.Contains("fiscal-wage 50.000,00", await owner.GetStringAsync(page));
    }

    [Fact]
    public async Task Tax_tab_allowance_fact_not_insured_makes_the_health_allowance_unlikely()
    {
        using var portal = new TaxPortal();
        var owner = await portal.CreateOwnerAsync();
        var client = await portal.ClientAsync("Jan de Vries");
        await portal.DocumentAsync(client, "annual-statement", 2024, "a1", ("issuer", "Bakkerij BV"), ("fiscal-wage", "24.000,00"), ("wage-tax", "2.000,00"));
        var page = $"/Admin/Customers/Details/{client}?ty=2024";
        var html = await owner.GetStringAsync(page);
        // With only a 24.000,00 wage and no facts set, the health-care allowance is shown as
        // likely.
        Assert.Contains("HealthCare : Likely", html);
        // Picks the option that directly follows the "household" option, i.e. the first person
        // offered as a label for the fact.
        var person = Regex.Match(html, "<option value=\"household\">[^<]*</option>\\s*<option value=\"([^\"]+)\"").Groups[1].Value;
        // Setting Insured to "no" for that person turns the allowance to unlikely.
        await PostAsync(owner, page, "TaxFact", new() { ["year"] = "2024", ["label"] = person, ["key"] = AllowanceFacts.Insured, ["value"] = "no" });
        Assert.Contains("HealthCare : Unlikely", await owner.GetStringAsync(page));
    }

    [Fact]
    public async Task Tax_tab_of_a_fiscal_partner_above_the_healthcare_ceiling_starts_the_threshold_at_the_ceiling_percentage()
    {
        using var portal = new TaxPortal();
        var owner = await portal.CreateOwnerAsync();
        var client = await portal.ClientAsync("Jan de Vries");
        // Adds a spouse marked as fiscal partner since 2010, so the 2023 year has a partner in the
        // household.
        await portal.DbAsync(async (db, _) =>
        {
            var jan = await db.Persons.SingleAsync(p => p.ClientCustomerId == client);
            var marie = new Person { Id = Guid.NewGuid(), FirstName = "Marie", LastName = "de Vries", DisplayName = "Marie de Vries", Country = "NL",
                DateOfBirth = new DateOnly(1982, 3, 1), CreatedAt = DateTimeOffset.UtcNow, UpdatedAt = DateTimeOffset.UtcNow };
            db.Persons.Add(marie);
            db.PersonRelations.Add(new PersonRelation { Id = Guid.NewGuid(), PersonId = jan.Id, RelatedPersonId = marie.Id, Kind = RelationKind.Spouse,
                FiscalPartner = true, Since = new DateOnly(2010, 6, 1), CreatedAt = DateTimeOffset.UtcNow });
            return await db.SaveChangesAsync();
        });
        // A 60.000,00 wage in 2023 lies above the 45,695 ceiling by 14,305.
        await portal.DocumentAsync(client, "annual-statement", 2023, "a1", ("issuer", "Bakkerij BV"), ("fiscal-wage", "60.000,00"), ("wage-tax", "15.000,00"));
        await portal.DocumentAsync(client, "healthcare", 2023, "h1", ("not-reimbursed", "1.000,00"));
        // 1.65% of the 45,695 ceiling is 753, plus 5.75% of the 14,305 above it.
        var html = await owner.GetStringAsync($"/Admin/Customers/Details/{client}?ty=2023");
        // 753 plus 5.75% of 14,305 (822,54) gives 1575,54, the expected text with its comma
        // decimal.
        Assert.Contains("threshold of 1575,54.", html);
    }

    [Fact]
    public async Task Tax_tab_of_a_company_without_a_private_person_has_an_estimate_and_no_allowance_facts()
    {
        using var portal = new TaxPortal();
        var owner = await portal.CreateOwnerAsync();
        // A company alone, with no private person linked.
        var client = await portal.ClientAsync("Bakkerij BV", person: false);
        var html = await owner.GetStringAsync($"/Admin/Customers/Details/{client}?ty=2024");
        // The estimate section is rendered; the allowance-facts section is absent since no person
        // exists to hold facts.
        Assert.Contains("id=\"tax-estimate\"", html);
        Assert.DoesNotContain("id=\"tax-facts\"", html);
    }

    [Fact]
    public async Task Law_watch_list_filters_items_by_topic_and_shows_the_weekly_mail_of_an_advisor()
    {
        using var portal = new TaxPortal();
        var owner = await portal.CreateOwnerAsync();
        await portal.ClientAsync("Jan de Vries");
        await portal.DbAsync(async (db, _) =>
        {
            // Two items with different topics. Hash is set to the title so each row gets its own
            // value.
            foreach (var (title, topics) in new[] { ("Hypotheekrente 2025", "own-home"), ("Btw-tarief logies", "vat") })
                db.LawWatchItems.Add(new LawWatchItem { Id = Guid.NewGuid(), Source = LawWatchSource.Belastingdienst, Hash = title,
                    Title = title, Url = "https://example.invalid/" + topics, Topics = topics, FetchedAt = DateTimeOffset.UtcNow });
            return await db.SaveChangesAsync();
        });

        // All=true with Topic=own-home should list only the item tagged own-home.
        var page = await owner.GetStringAsync("/Admin/LawWatch?All=true&Topic=own-home");
        Assert.Contains("Hypotheekrente 2025", page);
        Assert.DoesNotContain("Btw-tarief logies", page);

        // The only account manager, the one ClientAsync created.
        var advisor = await portal.DbAsync((db, _) => db.AccountManagers.Select(a => a.Id).FirstAsync());
        Assert.Equal(HttpStatusCode.OK, (await owner.GetAsync($"/Admin/LawWatch?Preview={advisor}")).StatusCode);
        // An id that belongs to no advisor gives 404 instead of an empty preview.
        Assert.Equal(HttpStatusCode.NotFound, (await owner.GetAsync($"/Admin/LawWatch?Preview={Guid.NewGuid()}")).StatusCode);

        // The advisor, signed in as a manager, stops the weekly mail.
        var key = await portal.DbAsync(async (db, services) =>
        {
            var users = services.GetRequiredService<UserManager<AppUser>>();
            // A Manager user with the advisor's e-mail address and the owner's password. Resetting
            // the authenticator key creates a key, and enabling two-factor sends SignInAsync
            // through the LoginWith2fa step.
            var user = new AppUser { UserName = "anna@office.test", Email = "anna@office.test", EmailConfirmed = true, DisplayName = "Anna Advisor", UserType = UserType.Manager };
            await users.CreateAsync(user, PortalFactory.OwnerPassword);
            await users.AddToRoleAsync(user, "Manager");
            await users.ResetAuthenticatorKeyAsync(user);
            await users.SetTwoFactorEnabledAsync(user, true);
            (await db.AccountManagers.SingleAsync(a => a.Id == advisor)).UserId = user.Id;
            // Saves the link from the account manager to this user, through which the signed-in
            // manager is known as that advisor.
            await db.SaveChangesAsync();
            // The key is returned so SignInAsync can derive the current TOTP code from it.
            return (await users.GetAuthenticatorKeyAsync(user))!;
        });
        var anna = await portal.SignInAsync("anna@office.test", PortalFactory.OwnerPassword, key);
        // The opt-out form posts off=true under handler OptOut, and success is a redirect.
        Assert.Equal(HttpStatusCode.Redirect, (await PostAsync(anna, "/Admin/LawWatch", "OptOut", new() { ["off"] = "true" })).StatusCode);
        // The opt-out is looked up by the account manager's id, not by the user's id.
        Assert.True(await portal.DbAsync((_, services) => services.GetRequiredService<LawWatchSettingsStore>().IsOptedOutAsync(advisor, default)));
    }

    [Fact]
    public async Task Law_watch_settings_refuse_a_rule_and_a_law_id_they_do_not_understand()
    {
        using var portal = new TaxPortal();
        var owner = await portal.CreateOwnerAsync();
        var fields = new Dictionary<string, string>
        {
            ["Input.Enabled"] = "true", ["Input.Laws"] = "not-a-law", ["Input.Feeds"] = StubHttps + "/rss/news",
            ["Input.KeywordRules"] = "no colon here", ["Input.LawRules"] = "", ["Input.ClientRules"] = "",
            ["Input.FetchAt"] = "03:30", ["Input.DigestDay"] = "Monday", ["Input.DigestAt"] = "07:00",
        };
        // No handler is given, so the default form of the settings page is posted.
        var refused = await PortalFactory.PostFormAsync(owner, "/Admin/LawWatch/Settings", fields);
        var page = await refused.Content.ReadAsStringAsync();
        // OK with the page shown again and the bad KeywordRules and Laws values repeated, rather
        // than a redirect after saving.
        Assert.Equal(HttpStatusCode.OK, refused.StatusCode);
        Assert.Contains("no colon here", page);
        Assert.Contains("not-a-law", page);
    }

    [Fact]
    public async Task Law_watch_schedule_fetches_law_versions_and_feed_items_once_and_queues_the_weekly_mail()
    {
        // Writes the answers read by the local server before any fetch: one law modified
        // yesterday, and a feed with one item dated now.
        Directory.CreateDirectory(Path.Combine(StubData, "overheid", "rss"));
        File.WriteAllText(Path.Combine(StubData, "overheid", "bwb.json"), $$"""
            [{"identifier":"BWBR0011353","title":"Wet inkomstenbelasting 2001","start":"2026-01-01","modified":"{{DateTime.UtcNow.AddDays(-1):yyyy-MM-dd}}"}]
            """);
        File.WriteAllText(Path.Combine(StubData, "overheid", "rss", "news.json"), $$"""
            [{"title":"Hypotheekrente en eigenwoningforfait 2027","link":"https://example.invalid/a","pubDate":"{{DateTimeOffset.UtcNow:R}}"}]
            """);
        using var portal = new TaxPortal();
        // The client's advisor is the one who should receive the weekly mail.
        await portal.ClientAsync("Jan de Vries");
        await portal.DbAsync(async (db, services) =>
        {
            var store = services.GetRequiredService<LawWatchSettingsStore>();
            var settings = await store.GetAsync(default);
            settings.Enabled = settings.DigestEnabled = true;
            // Both are due now: the fetch from midnight on, the weekly mail today from midnight on.
            settings.FetchAt = settings.DigestAt = TimeOnly.MinValue;
            // Local today as the digest day with midnight times, so both the fetch and the weekly
            // mail are due whenever the test runs.
            settings.DigestDay = DateTime.Now.DayOfWeek;
            settings.Laws = [new TrackedLaw("BWBR0011353", "Wet inkomstenbelasting 2001")];
            settings.Feeds = [StubHttps + "/rss/news"];
            await store.SaveAsync(settings, null, default);
            return await db.SaveChangesAsync();
        });

        // The scheduled run must report (true, 1).
        Assert.Equal((true, 1), await portal.Services.GetRequiredService<LawWatchScheduleService>().RunIfDueAsync(default));
        // A second fetch stores nothing twice.
        await portal.DbAsync(async (db, services) =>
        {
            // A direct second fetch; the count of two items below shows that it stored nothing
            // again.
            await services.GetRequiredService<LawWatchTracker>().FetchAsync("test", null, null, default);
            return await db.SaveChangesAsync();
        });

        var items = await portal.DbAsync((db, _) => db.LawWatchItems.AsNoTracking().ToListAsync());
        // Two items: the feed item and the version of the tracked law.
        Assert.Equal(2, items.Count);
        // The feed title earns the own-home topic; the law item carries box3.
        Assert.Contains("own-home", items.Single(i => i.Source == LawWatchSource.Belastingdienst).Topics);
        Assert.Contains("box3", items.Single(i => i.Source == LawWatchSource.Wetten).Topics);
        // SingleAsync requires exactly one outbox mail, addressed to the advisor.
        var mail = await portal.DbAsync((db, _) => db.EmailOutbox.SingleAsync());
        Assert.Equal("anna@office.test", mail.To);
        Assert.Contains("Wet inkomstenbelasting 2001", mail.BodyText);
    }
}
