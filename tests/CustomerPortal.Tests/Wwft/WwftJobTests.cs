/*
 * Exercises the WWFT features through the portal. It covers the register, a client's file and its
 * completion, screening against loaded lists, ID documents, settings, identity providers, the
 * client's own portal pages and the daily job. SeedAsync, CompletedFileAsync,
 * ProposedIdDocumentAsync and ClientAsync build state that several tests and other test classes
 * reuse. CompletedFileAsync needs a seeded company and loads a list before completing the file.
 * Tests mix HTTP posts as owner or client with database checks through a service scope, reloading
 * tracked rows after posts because the scope's context keeps the values it loaded earlier. Some
 * tests write stub files under the STUB_DATA folder before the portal starts.
 */
using System.Net;
using System.Net.Http.Headers;
using CustomerPortal.Data;
using CustomerPortal.Services.Wwft;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace CustomerPortal.Tests.Wwft;

/// <summary>The WWFT jobs through the program: the register, a client's file, reviews, ID documents, settings and lists,
/// the identity provider choice and the daily work.</summary>
public class WwftJobTests
{
    /// <summary>
    /// Seeds an active private limited company with one person, who is both director and 100%
    /// shareholder. It reuses the first account manager if there is one, so seeding twice in one
    /// portal does not add a second manager.
    /// </summary>
    internal static async Task<(Guid Company, Guid Person)> SeedAsync(PortalFactory portal, string name, string person = "Piet Jansen")
    {
        using var scope = portal.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
        var now = DateTimeOffset.UtcNow;
        // Add returns an entry; its Entity is the new manager, which the company can point to
        // before anything is saved.
        var manager = await db.AccountManagers.FirstOrDefaultAsync() ?? db.AccountManagers.Add(new AccountManager
            { Id = Guid.NewGuid(), DisplayName = "Anna Adviseur", Email = "anna@office.test", CreatedAt = now, UpdatedAt = now }).Entity;
        var company = new Customer
        {
            Id = Guid.NewGuid(), CustomerKey = "K-" + Random.Shared.Next(1000, 9999), DisplayName = name, Status = CustomerStatus.Active,
            AccountManagerId = manager.Id, CreatedAt = now, UpdatedAt = now,
            Profile = new CompanyProfile { LegalForm = LegalForm.PrivateLimitedCompany, LegalName = name, KvkNumber = "12345678",
                Street = "Dorpsstraat", HouseNumber = "1", Postcode = "1234 AB", City = "Dorp", Country = "NL", Nominees = false, UpdatedAt = now },
        };
        // The first word of the name becomes the first name and the last word the last name, so a
        // name of three words loses its middle word.
        var owner = new Person { Id = Guid.NewGuid(), DisplayName = person, FirstName = person.Split(' ')[0], LastName = person.Split(' ')[^1],
            DateOfBirth = new DateOnly(1970, 3, 4), Nationality = "NL", Country = "NL", CreatedAt = now, UpdatedAt = now };
        db.AddRange(company, owner, new PersonCompanyRole { Id = Guid.NewGuid(), PersonId = owner.Id, CustomerId = company.Id,
            Role = CompanyRole.Director, SharePercent = 100, CreatedAt = now });
        db.Add(new PersonCompanyRole { Id = Guid.NewGuid(), PersonId = owner.Id, CustomerId = company.Id, Role = CompanyRole.Shareholder,
            SharePercent = 100, CreatedAt = now });
        // Company, person and both roles are saved in one SaveChangesAsync.
        await db.SaveChangesAsync();
        return (company.Id, owner.Id);
    }

    /// <summary>Loads the national terrorism list from an uploaded file, so screening has a list.</summary>
    static async Task<HttpResponseMessage> UploadListAsync(HttpClient owner, params string[][] people)
    {
        // The token comes from the settings page, since the upload goes to that page's
        // UploadTerrorismList handler.
        var token = await PortalFactory.TokenAsync(owner, "/Admin/Wwft/Settings");
        // A fixed header row of surname, given names and date of birth comes first, then one row
        // for each person given; with no people the sheet holds only the header.
        var file = new ByteArrayContent(Ods.Sheet([["Achternaam", "Voornamen", "Geboortedatum"], .. people]));
        file.Headers.ContentType = new MediaTypeHeaderValue("application/vnd.oasis.opendocument.spreadsheet");
        return await owner.PostAsync("/Admin/Wwft/Settings?handler=UploadTerrorismList",
            new MultipartFormDataContent { { new StringContent(token), "__RequestVerificationToken" }, { file, "file", "terrorismelijst.ods" } });
    }

    /// <summary>
    /// The form fields of a checklist filled enough to complete, for the seeded person; Persons[0]
    /// binds to the first entry of the Persons list.
    /// </summary>
    static Dictionary<string, string> FullFile(Guid person) => new()
    {
        ["Input.ClientVerificationMethod"] = "TradeRegister", ["Input.ClientVerifiedOn"] = "2026-12-01",
        ["Input.RepresentativeName"] = "Piet Jansen", ["Input.RepresentativeConfirmed"] = "true",
        ["Input.RepresentativeVerified"] = "true", ["Input.RepresentativeAuthorityChecked"] = "true",
        ["Input.UbosConfirmed"] = "true", ["Input.UboRegisterCheckedOn"] = "2026-12-01",
        ["Input.Purpose"] = "Annual accounts and tax returns of the bakery.", ["Input.PurposeAccepted"] = "true",
        ["Input.HighRiskCountryCheckedOn"] = "2026-12-01",
        ["Input.Persons[0].PersonId"] = person.ToString(), ["Input.Persons[0].Identity"] = "IdDocumentCopy",
        ["Input.Persons[0].IdentityVerifiedOn"] = "2026-12-01",
    };

    /// <summary>
    /// Takes a seeded file to completed: it loads a list, saves the full checklist, then posts
    /// Complete and requires a redirect. It reuses a client that is already signed in, so setup is
    /// not run twice on one portal.
    /// </summary>
    internal static async Task<HttpClient> CompletedFileAsync(PortalFactory portal, Guid company, Guid person, HttpClient? signedIn = null)
    {
        var owner = signedIn ?? await portal.CreateOwnerAsync();
        await UploadListAsync(owner, ["Bakker", "Klaas", "01-01-1960"]);
        var page = $"/Admin/Wwft/File/{company}";
        // The checklist has to be saved before Complete; the empty Complete post relies on what
        // was saved here.
        await PortalFactory.PostFormAsync(owner, page, FullFile(person), "Save");
        var completed = await PortalFactory.PostFormAsync(owner, page, new Dictionary<string, string>(), "Complete");
        Assert.Equal(HttpStatusCode.Redirect, completed.StatusCode);
        return owner;
    }

    [Fact]
    public async Task Register_lists_client_files_with_status_and_search()
    {
        using var portal = new PortalFactory();
        var owner = await portal.CreateOwnerAsync();
        await SeedAsync(portal, "Bakkerij Jansen BV");
        await SeedAsync(portal, "Smederij de Vries BV", "Kees de Vries");

        // With no search, the register shows both seeded companies.
        var all = await owner.GetStringAsync("/Admin/Wwft");
        Assert.Contains("Bakkerij Jansen BV", all);
        Assert.Contains("Smederij de Vries BV", all);
        // Search narrows the register by company name.
        var found = await owner.GetStringAsync("/Admin/Wwft?Search=Smederij");
        Assert.DoesNotContain("Bakkerij Jansen BV", found);
        Assert.Contains("Smederij de Vries BV", found);
    }

    [Fact]
    public async Task File_is_completed_only_when_the_checklist_is_done_and_keeps_the_review()
    {
        using var portal = new PortalFactory();
        var (company, person) = await SeedAsync(portal, "Bakkerij Jansen BV");
        var owner = await portal.CreateOwnerAsync();
        var page = $"/Admin/Wwft/File/{company}";

        // Completing before anything is filled in creates no review, checked through its own
        // short-lived scope.
        await PortalFactory.PostFormAsync(owner, page, new Dictionary<string, string>(), "Complete");
        using (var before = portal.Services.CreateScope())
            Assert.False(await before.ServiceProvider.GetRequiredService<AppDbContext>().WwftReviews.AnyAsync());

        // Here the list is loaded before the checklist is saved; completion then stores the file
        // as screened against that list.
        await UploadListAsync(owner, ["Bakker", "Klaas", "01-01-1960"]);
        await PortalFactory.PostFormAsync(owner, page, FullFile(person), "Save");
        await PortalFactory.PostFormAsync(owner, page, new Dictionary<string, string>(), "Complete");

        using var scope = portal.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
        var file = await db.WwftFiles.SingleAsync(f => f.CustomerId == company);
        // Completing sets both the completion time and the next review date.
        Assert.NotNull(file.CompletedAt);
        Assert.NotNull(file.NextReviewDate);
        var review = await db.WwftReviews.SingleAsync(r => r.CustomerId == company);
        // The review stores a JSON snapshot of the file that holds the person's name.
        Assert.Contains("Piet Jansen", review.SnapshotJson);
        var shown = await owner.GetStringAsync(page);
        Assert.Contains(review.Id.ToString(), shown);
        Assert.Contains("National terrorism list NL", shown);
        // The Dossier handler renders the review as a PDF; its text is read with PdfPig across all
        // pages.
        var dossier = await owner.GetAsync($"{page}?handler=Dossier&reviewId={review.Id}");
        Assert.Equal("application/pdf", dossier.Content.Headers.ContentType?.MediaType);
        using var pdf = UglyToad.PdfPig.PdfDocument.Open(await dossier.Content.ReadAsByteArrayAsync());
        Assert.Contains("Compared with: National terrorism list NL.", string.Join("\n", pdf.GetPages().Select(p => p.Text)));
    }

    [Fact]
    public async Task Completing_a_review_puts_the_dossier_in_the_clients_sharepoint_folder()
    {
        // This portal is connected to Microsoft 365, so completing a review can place the dossier
        // in SharePoint.
        using var portal = new M365.M365Portal();
        var owner = await portal.ConnectAsync();
        var (company, person) = await SeedAsync(portal, "Bakkerij Jansen BV");
        // The client folders are created first, since the dossier goes into the client's folder.
        await M365.M365Portal.PostAsync(owner, "/Admin/Microsoft365/Index", "/Admin/Microsoft365/Index?handler=CreateFolders", new());
        await CompletedFileAsync(portal, company, person, owner);
        using var scope = portal.Services.CreateScope();
        var review = await scope.ServiceProvider.GetRequiredService<AppDbContext>().WwftReviews.SingleAsync(r => r.CustomerId == company);
        // Dossier status is read through the WwftDossiers service, which returns null when there
        // is no status; the ! asserts one exists.
        var dossier = await scope.ServiceProvider.GetRequiredService<WwftDossiers>().StatusAsync(review.Id);
        Assert.Equal(WwftDossierState.Uploaded, dossier!.State);
        // The folder URL has the company name percent-encoded and followed by an encoded space.
        Assert.Contains("/Bakkerij%20Jansen%20BV%20", dossier.WebUrl);
    }

    [Fact]
    public async Task Screening_raises_a_possible_match_that_staff_decide()
    {
        using var portal = new PortalFactory();
        var (company, _) = await SeedAsync(portal, "Bakkerij Jansen BV");
        var owner = await portal.CreateOwnerAsync();
        // A list with only the header row adds no entries.
        await UploadListAsync(owner);
        using var scope = portal.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
        Assert.False(await db.WwftSanctionsEntries.AnyAsync());

        // The uploaded list person has the seeded person's name and date of birth, so screening
        // must raise a hit.
        await UploadListAsync(owner, ["Jansen", "Piet", "04-03-1970"]);
        var page = $"/Admin/Wwft/File/{company}";
        await PortalFactory.PostFormAsync(owner, page, new Dictionary<string, string>(), "Screen");
        // Screen creates one Possible hit for the company; SingleAsync also proves no more than
        // one was made.
        var hit = await db.WwftSanctionsHits.SingleAsync(h => h.CustomerId == company);
        Assert.Equal(WwftHitStatus.Possible, hit.Status);
        // Staff settle the hit through the Hit handler, giving a status and a note.
        await PortalFactory.PostFormAsync(owner, page, new Dictionary<string, string>
            { ["hitId"] = hit.Id.ToString(), ["status"] = "FalsePositive", ["note"] = "Other date of birth" }, "Hit");
        // The context loaded the hit before the post, so it is reloaded to see the new status.
        await db.Entry(hit).ReloadAsync();
        Assert.Equal(WwftHitStatus.FalsePositive, hit.Status);
    }

    [Fact]
    public async Task Lists_are_downloaded_and_screened_and_a_list_out_of_date_for_a_week_mails_the_owner()
    {
        // Stub files are written into the sanctions folder under STUB_DATA; without that variable
        // the test stops and says how to run it.
        var folder = Path.Combine(Environment.GetEnvironmentVariable("STUB_DATA") ?? throw new InvalidOperationException("Run with tests/run.sh."), "sanctions");
        Directory.CreateDirectory(folder);
        // A semicolon-separated list with one person and one enterprise; only the person matches
        // the seeded client.
        File.WriteAllText(Path.Combine(folder, "eu.csv"), "Entity_LogicalId;NameAlias_WholeName;Entity_SubjectType_ClassificationCode;BirthDate_BirthDate\n"
            + "13;Piet Jansen;person;1970-03-04\n14;Zwarte Handel Ltd;enterprise;\n");
        File.WriteAllBytes(Path.Combine(folder, "terrorismelijst.ods"), Ods.Sheet(["Achternaam", "Voornamen", "Geboortedatum"], ["Bakker", "Klaas", "01-01-1960"]));
        using var portal = new PortalFactory();
        var (company, _) = await SeedAsync(portal, "Bakkerij Jansen BV");
        var owner = await portal.CreateOwnerAsync();

        await PortalFactory.PostFormAsync(owner, "/Admin/Wwft/Settings", new Dictionary<string, string>(), "UpdateList");
        using var scope = portal.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
        // UpdateList loads both sources: one name from the spreadsheet and two from the CSV, three
        // entries in all.
        Assert.Equal(["Klaas Bakker", "Piet Jansen", "Zwarte Handel Ltd"], (await db.WwftSanctionsEntries.Select(e => e.Name).ToListAsync()).Order());
        Assert.Equal(WwftHitStatus.Possible, (await db.WwftSanctionsHits.SingleAsync(h => h.CustomerId == company)).Status);

        var updated = await db.Settings.SingleAsync(x => x.Key == WwftSettingsStore.SanctionsUpdatedKey);
        // The last update time is stored as UTC ticks in a text setting; setting it eight days
        // back makes the list out of date for more than a week.
        updated.Value = DateTimeOffset.UtcNow.AddDays(-8).UtcTicks.ToString();
        await db.SaveChangesAsync();
        // Removing the CSV makes the next download fail with a 404, which the settings page then
        // shows.
        File.Delete(Path.Combine(folder, "eu.csv"));
        await PortalFactory.PostFormAsync(owner, "/Admin/Wwft/Settings", new Dictionary<string, string>(), "UpdateList");
        // The failed update keeps the earlier three entries rather than clearing them.
        Assert.Equal(3, await db.WwftSanctionsEntries.CountAsync());
        Assert.Contains("404 (Not Found)", await owner.GetStringAsync("/Admin/Wwft/Settings"));
        // Being out of date for a week while the download fails sends mail to the owner.
        Assert.Equal(PortalFactory.OwnerEmail, (await db.EmailOutbox.SingleAsync(m => m.Subject.Contains("could not be downloaded"))).To);
    }

    [Fact]
    public async Task Reviews_register_lists_completed_files_and_starts_a_review()
    {
        using var portal = new PortalFactory();
        var (company, person) = await SeedAsync(portal, "Bakkerij Jansen BV");
        var (other, _) = await SeedAsync(portal, "Smederij de Vries BV", "Kees de Vries");
        var owner = await CompletedFileAsync(portal, company, person);

        Assert.Contains("Bakkerij Jansen BV", await owner.GetStringAsync("/Admin/Wwft/Reviews"));
        // A company whose file was never completed cannot start a review, and the post redirects
        // back to the register.
        var refused = await PortalFactory.PostFormAsync(owner, "/Admin/Wwft/Reviews", new Dictionary<string, string> { ["customerId"] = other.ToString() }, "Start");
        Assert.Equal("/Admin/Wwft/Reviews", PortalFactory.Location(refused));
        var started = await PortalFactory.PostFormAsync(owner, "/Admin/Wwft/Reviews", new Dictionary<string, string> { ["customerId"] = company.ToString() }, "Start");
        // Starting a review for the completed company opens its file at the review section.
        Assert.Equal($"/Admin/Wwft/File/{company}#review", PortalFactory.Location(started));
    }

    /// <summary>A fully valid passport copy of Piet Jansen, proposed for the person (whose date of birth can be taken away first).</summary>
    internal static async Task<Guid> ProposedIdDocumentAsync(PortalFactory portal, Guid company, Guid person, bool noBirthDate = false)
    {
        // The person's date of birth is cleared, if asked, and the document is added in the same
        // save.
        using var scope = portal.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
        if (noBirthDate) (await db.Persons.SingleAsync(p => p.Id == person)).DateOfBirth = null;
        var id = Guid.NewGuid();
        // The proposed passport has a valid MRZ and the same name and birth date as the seeded
        // person.
        db.WwftIdDocuments.Add(new WwftIdDocument { Id = id, CustomerId = company, FileName = "paspoort.jpg", DocumentKind = "passport",
            Status = WwftIdDocumentStatus.Proposed, ProposedPersonId = person, Surname = "JANSEN", GivenNames = "PIET", MrzValid = true,
            BirthDate = new DateOnly(1970, 3, 4), ExpiryDate = new DateOnly(2031, 1, 1), IssuingCountry = "NLD", Nationality = "NLD",
            CreatedAt = DateTimeOffset.UtcNow });
        await db.SaveChangesAsync();
        return id;
    }

    [Fact]
    public async Task Id_document_is_confirmed_only_after_it_was_compared()
    {
        using var portal = new PortalFactory();
        var (company, person) = await SeedAsync(portal, "Bakkerij Jansen BV");
        var owner = await portal.CreateOwnerAsync();
        var id = await ProposedIdDocumentAsync(portal, company, person);
        var page = $"/Admin/Wwft/IdDocument/{id}";
        var fields = new Dictionary<string, string> { ["Input.PersonId"] = person.ToString(), ["Input.DocumentKind"] = "passport",
            ["Input.Surname"] = "JANSEN", ["Input.GivenNames"] = "PIET", ["Input.ExpiryDate"] = "2031-01-01" };

        // Without Input.Checked, Confirm re-renders the page (200) and confirms nothing.
        Assert.Equal(HttpStatusCode.OK, (await PortalFactory.PostFormAsync(owner, page, fields, "Confirm")).StatusCode);
        fields["Input.Checked"] = "true";
        // Once Checked is sent, the document is confirmed and the redirect goes to the file's ID
        // documents section.
        var confirmed = await PortalFactory.PostFormAsync(owner, page, fields, "Confirm");
        Assert.Equal($"/Admin/Wwft/File/{company}#wwft-id-documents", PortalFactory.Location(confirmed));
        // The person already has a date of birth, so there is nothing to take over from the
        // document.
        Assert.DoesNotContain("handler=TakeOverFromId", await owner.GetStringAsync(page));

        using var check = portal.Services.CreateScope();
        var doc = await check.ServiceProvider.GetRequiredService<AppDbContext>().WwftIdDocuments.SingleAsync(d => d.Id == id);
        Assert.Equal(WwftIdDocumentStatus.Confirmed, doc.Status);
        Assert.Equal(person, doc.PersonId);
    }

    [Fact]
    public async Task Id_document_of_a_person_without_a_date_of_birth_is_taken_over_in_one_click()
    {
        using var portal = new PortalFactory();
        var (company, person) = await SeedAsync(portal, "Bakkerij Jansen BV");
        var owner = await portal.CreateOwnerAsync();
        var id = await ProposedIdDocumentAsync(portal, company, person, noBirthDate: true);
        var page = $"/Admin/Wwft/IdDocument/{id}";
        // The person has no date of birth, so the page offers the one-click take-over.
        Assert.Contains("handler=TakeOverFromId", await owner.GetStringAsync(page));

        // An empty post is enough: the handler confirms the document and copies its birth date
        // onto the person.
        Assert.Equal(HttpStatusCode.Redirect, (await PortalFactory.PostFormAsync(owner, page, new Dictionary<string, string>(), "TakeOverFromId")).StatusCode);
        using var check = portal.Services.CreateScope();
        var db = check.ServiceProvider.GetRequiredService<AppDbContext>();
        Assert.Equal(WwftIdDocumentStatus.Confirmed, (await db.WwftIdDocuments.SingleAsync(d => d.Id == id)).Status);
        Assert.Equal(new DateOnly(1970, 3, 4), (await db.Persons.SingleAsync(p => p.Id == person)).DateOfBirth);
    }

    [Fact]
    public async Task Settings_keep_intervals_and_regime_and_refuse_an_unknown_regime()
    {
        using var portal = new PortalFactory();
        var owner = await portal.CreateOwnerAsync();
        // Valid settings: an amlr regime, months for each risk level, client check weeks, a
        // comma-separated country list and two switches.
        var fields = new Dictionary<string, string> { ["Input.RegimeMode"] = "amlr", ["Input.LowRiskMonths"] = "48",
            ["Input.StandardRiskMonths"] = "24", ["Input.HighRiskMonths"] = "6", ["Input.ClientCheckWeeks"] = "4",
            ["Input.HighRiskCountries"] = "KP, IR", ["Input.TerrorismListOn"] = "true", ["Input.InviteCustomerWhenDue"] = "true" };
        // A redirect means the settings were accepted and stored.
        Assert.Equal(HttpStatusCode.Redirect, (await PortalFactory.PostFormAsync(owner, "/Admin/Wwft/Settings", fields)).StatusCode);

        using (var scope = portal.Services.CreateScope())
        {
            var s = await scope.ServiceProvider.GetRequiredService<WwftSettingsStore>().GetAsync();
            Assert.Equal((48, 24, 6, "amlr"), (s.LowRiskMonths, s.StandardRiskMonths, s.HighRiskMonths, s.RegimeMode));
            // The countries are trimmed and sorted, so "KP, IR" is stored as IR then KP.
            Assert.Equal(["IR", "KP"], s.HighRiskCountries);
        }
        fields["Input.RegimeMode"] = "other";
        // An unknown regime re-renders the form (200) instead of saving.
        Assert.Equal(HttpStatusCode.OK, (await PortalFactory.PostFormAsync(owner, "/Admin/Wwft/Settings", fields)).StatusCode);
    }

    [Fact]
    public async Task Identity_provider_refuses_a_merchant_token_of_the_wrong_form()
    {
        using var portal = new PortalFactory();
        var owner = await portal.CreateOwnerAsync();
        // A merchant token that is not in the expected form is refused, and the form comes back
        // with 200.
        var refused = await PortalFactory.PostFormAsync(owner, "/Admin/Idin", new Dictionary<string, string>
            { ["Input.IdentityProvider"] = "cmcom", ["Input.MerchantToken"] = "not a token" });
        Assert.Equal(HttpStatusCode.OK, refused.StatusCode);
        using var scope = portal.Services.CreateScope();
        // The refused post leaves the provider at "none".
        Assert.Equal("none", (await scope.ServiceProvider.GetRequiredService<WwftSettingsStore>().GetAsync()).IdentityProvider);
    }

    /// <summary>A client login of the company for the person, with an enrolled authenticator, signed in.</summary>
    internal static async Task<HttpClient> ClientAsync(PortalFactory portal, Guid company, Guid person)
    {
        // Creates a customer user for the company and person, with two-factor on and company
        // access, then signs in as that user.
        using var scope = portal.Services.CreateScope();
        var users = scope.ServiceProvider.GetRequiredService<Microsoft.AspNetCore.Identity.UserManager<AppUser>>();
        var user = new AppUser { Id = Guid.NewGuid(), UserName = "piet@klant.test", Email = "piet@klant.test", EmailConfirmed = true,
            DisplayName = "Piet Jansen", UserType = UserType.Customer, CustomerId = company, PersonId = person, CreatedAt = DateTimeOffset.UtcNow };
        // The owner password constant is reused as this user's password.
        Assert.True((await users.CreateAsync(user, PortalFactory.OwnerPassword)).Succeeded);
        await users.AddToRoleAsync(user, "Customer");
        // A fresh authenticator key has to be set before two-factor can be enabled, and sign-in
        // below computes its codes from that key.
        await users.ResetAuthenticatorKeyAsync(user);
        await users.SetTwoFactorEnabledAsync(user, true);
        var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
        // The membership with CompanyAccess gives the user access to the company's pages.
        db.CustomerMemberships.Add(new CustomerMembership { UserId = user.Id, CustomerId = company, CompanyAccess = true, CreatedAt = DateTimeOffset.UtcNow });
        await db.SaveChangesAsync();
        return await portal.SignInAsync(user.Email, PortalFactory.OwnerPassword, (await users.GetAuthenticatorKeyAsync(user))!);
    }

    [Fact]
    public async Task Client_page_shows_the_wwft_summary_and_the_new_company_invite_step_its_readiness()
    {
        using var portal = new PortalFactory();
        var (owner, created) = await Kvk.OnboardingJobTests.NewCompanyAsync(portal, "Acme BV", "87654321");
        // The new company's id is the last segment of the redirect to its page.
        var company = PortalFactory.Location(created).Split('/')[^1];
        Assert.Contains($"data-wwft-summary=\"{company}\"", await owner.GetStringAsync($"/Admin/Customers/Details/{company}"));
        var invite = $"/Admin/NewCompany/Invite/{company}";
        Assert.Contains("id=\"wwft-readiness\"", await owner.GetStringAsync(invite));
        // The invite page's Wwft handler opens the company's WWFT file.
        var opened = await PortalFactory.PostFormAsync(owner, invite, new Dictionary<string, string>(), "Wwft");
        Assert.Equal($"/Admin/Wwft/File/{company}", PortalFactory.Location(opened));
    }

    [Fact]
    public async Task Client_answers_the_questions_staff_take_them_over_and_the_client_checks_identity_with_the_chosen_provider()
    {
        using var portal = new PortalFactory();
        var (company, person) = await SeedAsync(portal, "Bakkerij Jansen BV");
        var owner = await portal.CreateOwnerAsync();
        // The simulated provider is allowed so the client's identity check runs without a real
        // bank.
        await PortalFactory.PostFormAsync(owner, "/Admin/Idin", new Dictionary<string, string>
            { ["Input.IdentityProvider"] = "simulated", ["Input.AllowSimulated"] = "true" });
        // Ask opens a questionnaire round for the company, which the client portal then shows as a
        // banner.
        await PortalFactory.PostFormAsync(owner, $"/Admin/Wwft/File/{company}", new Dictionary<string, string>(), "Ask");
        var client = await ClientAsync(portal, company, person);
        using var scope = portal.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
        var round = await db.WwftQuestionnaires.SingleAsync(q => q.CustomerId == company);
        Assert.Contains("data-wwft-banner", await client.GetStringAsync("/Portal"));

        // The person's PEP answer is keyed by person id; an empty purpose leaves the round Open.
        var answers = new Dictionary<string, string> { ["purpose"] = "", ["ubos"] = "yes", [$"pep[{person}]"] = "no", ["highRiskTies"] = "no" };
        await PortalFactory.PostFormAsync(client, "/Portal/Wwft", answers);
        await db.Entry(round).ReloadAsync();
        Assert.Equal(WwftQuestionnaireStatus.Open, round.Status);
        // With a purpose filled in, the same answers submit the round.
        answers["purpose"] = "Annual accounts of the bakery.";
        await PortalFactory.PostFormAsync(client, "/Portal/Wwft", answers);
        await db.Entry(round).ReloadAsync();
        Assert.Equal(WwftQuestionnaireStatus.Submitted, round.Status);
        // Staff accept the submitted round by its id from the file page.
        await PortalFactory.PostFormAsync(owner, $"/Admin/Wwft/File/{company}", new Dictionary<string, string> { ["questionnaireId"] = round.Id.ToString() }, "Accept");
        await db.Entry(round).ReloadAsync();
        Assert.Equal(WwftQuestionnaireStatus.Accepted, round.Status);

        // Verify sends the client to the simulated provider's page.
        var simulate = PortalFactory.Location(await client.GetAsync("/Portal/Wwft?handler=Verify"));
        Assert.StartsWith("/Portal/Wwft/Simulate", simulate);
        // The simulation posts a name with only an initial plus the birth date; its redirect leads
        // to a callback that returns to the portal page.
        var callback = await PortalFactory.PostFormAsync(client, simulate, new Dictionary<string, string> { ["Name"] = "P. Jansen", ["DateOfBirth"] = "1970-03-04" });
        Assert.Equal("/Portal/Wwft", PortalFactory.Location(await client.GetAsync(PortalFactory.Location(callback))));
        var check = await db.WwftIdentityVerifications.SingleAsync(v => v.CustomerId == company);
        // The stored check is marked simulated and name-matched even with only an initial, and is
        // tied to the seeded person.
        Assert.True(check.Simulated && check.NameMatched && check.PersonId == person);
    }

    [Fact]
    public async Task Client_opens_an_id_request_and_proposes_changes_to_their_details()
    {
        using var portal = new PortalFactory();
        var (company, person) = await SeedAsync(portal, "Bakkerij Jansen BV");
        var client = await ClientAsync(portal, company, person);
        // Opening MyId shows a kind field for choosing the ID document type.
        Assert.Contains("name=\"kind\"", await client.GetStringAsync("/Portal/MyId"));
        // Only the last name differs from the seeded data; the birth date equals the stored one
        // and yields no proposal.
        await PortalFactory.PostFormAsync(client, "/Portal/MyId", new Dictionary<string, string>
            { ["Values[LastName]"] = "Jansen-de Boer", ["Values[DateOfBirth]"] = "1970-03-04" }, "Propose");

        using var scope = portal.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
        // Opening the page created an identity request for this person.
        Assert.True(await db.DocumentRequests.AnyAsync(r => r.CustomerId == company && r.PersonId == person && r.ItemKey == "identity.stakeholder"));
        var proposal = await db.PersonProposals.SingleAsync(p => p.PersonId == person);
        Assert.Equal(("LastName", "Jansen-de Boer"), (proposal.Field, proposal.NewValue));
        // In this portal without Microsoft 365, the Photo handler answers with code "unavailable".
        Assert.Contains("\"code\":\"unavailable\"", await (await PortalFactory.PostFormAsync(client, "/Portal/MyId", new Dictionary<string, string>(), "Photo")).Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Client_sends_a_photo_of_their_id_which_is_stored_with_its_side()
    {
        // Connected to Microsoft 365, the same Photo handler can store the file.
        using var portal = new M365.M365Portal();
        await portal.ConnectAsync();
        var (company, person) = await SeedAsync(portal, "Bakkerij Jansen BV");
        var client = await ClientAsync(portal, company, person);
        var token = await PortalFactory.TokenAsync(client, "/Portal/MyId");
        // A short byte header stands in for the photo content.
        var photo = new ByteArrayContent([0xFF, 0xD8, 0xFF, 0xE0, 0, 0x10, (byte)'J', (byte)'F', (byte)'I', (byte)'F', 0, 1, 1, 0, 0, 1, 0, 1, 0, 0]);
        // The photo goes up as multipart with its kind and side, plus a token read from the MyId
        // page.
        var answer = await (await client.PostAsync("/Portal/MyId?handler=Photo", new MultipartFormDataContent
        {
            { new StringContent(token), "__RequestVerificationToken" }, { photo, "file", "kaart.jpg" },
            { new StringContent("id-card"), "kind" }, { new StringContent("back"), "side" },
        })).Content.ReadAsStringAsync();
        Assert.Contains("\"code\":\"saved\"", answer);
        using var scope = portal.Services.CreateScope();
        var upload = await scope.ServiceProvider.GetRequiredService<AppDbContext>().Uploads.SingleAsync(u => u.CustomerId == company);
        // The stored upload records that the back side was given and that the client stated it.
        Assert.Equal(("back", "client"), (upload.IdSide, upload.IdSideBy));
    }

    [Fact]
    public async Task Client_identifies_at_the_bank_through_cm_idin_and_the_id_request_closes()
    {
        // Stub files for the bank identity provider: the merchant token, a list of issuers with
        // two banks, and the identity the bank returns.
        var folder = Path.Combine(Environment.GetEnvironmentVariable("STUB_DATA") ?? throw new InvalidOperationException("Run with tests/run.sh."), "cmidin");
        Directory.CreateDirectory(folder);
        var token = Guid.NewGuid().ToString();
        File.WriteAllText(Path.Combine(folder, "merchant-token.txt"), token);
        File.WriteAllText(Path.Combine(folder, "issuers.json"), """[{"country":"Nederland","issuers":[{"issuer_id":"INGBNL2A","issuer_name":"ING"},{"issuer_id":"RABONL2U","issuer_name":"Rabobank"}]}]""");
        File.WriteAllText(Path.Combine(folder, "identity.json"), """{"name":{"initials":"P","last_name":"Jansen"},"date_of_birth":"1970-03-04","bin":"BIN-1"}""");
        using var portal = new PortalFactory();
        var (company, person) = await SeedAsync(portal, "Bakkerij Jansen BV");
        var owner = await portal.CreateOwnerAsync();
        // The provider is set with the stub's merchant token in test mode; Test then fetches the
        // issuer list, and the page reports 2 banks.
        await PortalFactory.PostFormAsync(owner, "/Admin/Idin", new Dictionary<string, string>
            { ["Input.IdentityProvider"] = "cmcom", ["Input.MerchantToken"] = token, ["Input.CmTestMode"] = "true" });
        await PortalFactory.PostFormAsync(owner, "/Admin/Idin", new Dictionary<string, string>(), "Test");
        Assert.Contains("2 banks", await owner.GetStringAsync("/Admin/Idin"));

        var client = await ClientAsync(portal, company, person);
        // Opening MyId first creates the open ID request that a successful identification has to
        // close.
        await client.GetStringAsync("/Portal/MyId");
        var start = "/Portal/Idin?handler=Start&back=%2FPortal%2FMyId";
        Assert.Contains("Rabobank", await client.GetStringAsync(start));
        // Choosing a bank returns a page with an https link to the stubbed bank.
        var toBank = await (await client.PostAsync("/Portal/Idin?handler=Bank", new FormUrlEncodedContent(new Dictionary<string, string>
            { ["issuer"] = "INGBNL2A", ["back"] = "/Portal/MyId", ["__RequestVerificationToken"] = await PortalFactory.TokenAsync(client, start) }))).Content.ReadAsStringAsync();
        var bank = System.Text.RegularExpressions.Regex.Match(toBank, "href=\"(https://[^\"]+)\"").Groups[1].Value;
        // A separate client that does not follow redirects posts to the bank and keeps the
        // Location that leads back to the portal.
        using var browser = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        var back = (await browser.PostAsync(bank, null)).Headers.Location!;
        // Only the path and query are requested through the signed-in client; the callback then
        // redirects to the back page given at start.
        Assert.Equal("/Portal/MyId", PortalFactory.Location(await client.GetAsync(back.PathAndQuery)));

        using var scope = portal.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
        // The person's check now records identification through the bank.
        Assert.Equal(WwftVerificationMethod.Idin, (await db.WwftPersonChecks.SingleAsync(c => c.CustomerId == company && c.PersonId == person)).IdentityMethod);
        // No open request is left for the person once identity is confirmed.
        Assert.False(await db.DocumentRequests.AnyAsync(r => r.PersonId == person && r.Status == DocumentRequestStatus.Open));
    }

    [Fact]
    public async Task Daily_work_marks_an_overdue_review_and_asks_the_client_once_a_day()
    {
        using var portal = new PortalFactory();
        var (company, person) = await SeedAsync(portal, "Bakkerij Jansen BV");
        await CompletedFileAsync(portal, company, person);
        using var scope = portal.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
        var file = await db.WwftFiles.SingleAsync(f => f.CustomerId == company);
        // The next review date is set three days in the past so the daily run finds the file
        // overdue.
        file.NextReviewDate = DateOnly.FromDateTime(DateTime.Today).AddDays(-3);
        await db.SaveChangesAsync();

        var daily = scope.ServiceProvider.GetRequiredService<WwftDaily>();
        // The first run of the day does the work and returns true; a second run the same day
        // returns false.
        Assert.True(await daily.RunIfDueAsync());
        Assert.False(await daily.RunIfDueAsync());
        // AsNoTracking reads the row from the database; a tracked query would hand back the entity
        // this context already holds, with its old values.
        Assert.NotNull((await db.WwftFiles.AsNoTracking().SingleAsync(f => f.CustomerId == company)).MarkedOverdueAt);
        // The daily run opened a questionnaire for the client marked as being for the review.
        Assert.True((await db.WwftQuestionnaires.SingleAsync(q => q.CustomerId == company)).ForReview);
    }
}
