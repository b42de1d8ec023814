/*
 * Walks the client dossier, the company page and related admin pages as a signed-in owner, posting
 * their real forms. SubmitAsync fetches a page, picks the first form whose action names a handler,
 * adds the page's antiforgery token and posts there. ClientAsync, InviteAsync and PersonAddedAsync
 * build on it to create a client, an invitation or a person in a role. Some tests seed rows
 * straight into the database before reading a page. Posts answer with redirects, so each test
 * reads the Location header and fetches that page itself.
 */
using System.Net;
using System.Text.RegularExpressions;
using CustomerPortal.Tests.M365;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace CustomerPortal.Tests.Companies;

/// <summary>The client dossier, its people list and the company page, through their forms as a signed-in owner.</summary>
public class ClientPagesTests
{
    /// <summary>GETs a page and posts the form whose action holds <paramref name="handler"/> there, to that form's own action.</summary>
    private static async Task<HttpResponseMessage> SubmitAsync(HttpClient client, string page, string handler, Dictionary<string, string> fields)
    {
        var html = await client.GetStringAsync(page);
        // The \b after the handler name keeps handler=Add from matching a longer name such as
        // AddDocument. The first matching form wins, and its action is decoded so &amp; becomes &.
        var action = WebUtility.HtmlDecode(Regex.Match(html, "<form[^>]*action=\"([^\"]*handler=" + handler + "\\b[^\"]*)\"").Groups[1].Value);
        // An empty action means the page has no such form, which fails the test here.
        Assert.NotEmpty(action);
        // The first antiforgery token on the page serves whichever form is posted.
        var token = Regex.Match(html, "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"").Groups[1].Value;
        // The fields are copied into a new dictionary, so adding the token leaves the caller's
        // dictionary untouched.
        return await client.PostAsync(action, new FormUrlEncodedContent(new Dictionary<string, string>(fields) { ["__RequestVerificationToken"] = token }));
    }

    /// <summary>A new BV client of the owner; returns the owner, its dossier and its id.</summary>
    private static async Task<(HttpClient Owner, string Details, string Id)> ClientAsync(PortalFactory portal)
    {
        var (owner, advisor) = await CompanyJobsTests.OwnerWithAdvisorAsync(portal);
        // Creating the client redirects to its dossier.
        var details = PortalFactory.Location(await CompanyJobsTests.NewClientAsync(owner, "Acme BV", advisor));
        // Splitting /Admin/Customers/Details/{id}?... on / and ? leaves an empty first part, so
        // index 4 is the id.
        var id = details.Split('/', '?')[4];
        // Sets the legal form on the company's general edit before any test reads the dossier.
        await PortalFactory.PostFormAsync(owner, $"/Admin/Customers/Company/{id}?Edit=general", new Dictionary<string, string> { ["Input.LegalForm"] = "3" });
        return (owner, details, id);
    }

    /// <summary>
    /// SendEmail is false, so no invitation mail is asked for.
    /// </summary>
    private static Task<HttpResponseMessage> InviteAsync(HttpClient owner, string details, string email) =>
        SubmitAsync(owner, details, "Invite", new Dictionary<string, string>
            { ["Invite.DisplayName"] = "Piet Klant", ["Invite.Email"] = email, ["Invite.Language"] = "nl", ["Invite.SendEmail"] = "false" });

    [Fact]
    public async Task An_open_invitation_is_listed_with_the_people_and_withdrawn_there()
    {
        using var portal = new PortalFactory();
        var (owner, details, _) = await ClientAsync(portal);
        await InviteAsync(owner, details, "piet@client.test");

        var page = await owner.GetStringAsync(details);
        // The open invitation shows among the people as someone with no login yet.
        Assert.Contains("No login yet", page);
        Assert.All(new[] { "id=\"file-proposals\"", "id=\"company-structure\"", "id=\"tab-settings\"" }, anchor => Assert.Contains(anchor, page));
        // The invitation id comes from the hidden input that follows the first revoke form.
        var invitation = Regex.Match(page, "handler=Revoke.*?name=\"invitationId\" value=\"([^\"]+)\"", RegexOptions.Singleline).Groups[1].Value;
        var revoked = await SubmitAsync(owner, details, "Revoke", new Dictionary<string, string> { ["invitationId"] = invitation });
        var after = await owner.GetStringAsync(PortalFactory.Location(revoked));
        Assert.Contains("Invitation withdrawn.", after);
        Assert.DoesNotContain("handler=Revoke", after);
        // The withdrawn invitation moves to the earlier invitations list, marked withdrawn.
        Assert.Contains("withdrawn", Regex.Match(after, "Earlier invitations.*?</ul>", RegexOptions.Singleline).Value);
    }

    /// <summary>A new person, found with the people list's search and added with the role given there; returns the person.</summary>
    private static async Task<(string Person, string Page)> PersonAddedAsync(HttpClient owner, string details, string id, string role, string share)
    {
        // Creates Jan de Vries through the structure page's NewPerson form before searching for
        // him.
        await PortalFactory.PostFormAsync(owner, $"/Admin/Customers/Structure/{id}", new Dictionary<string, string> { ["name"] = "Jan de Vries" }, "NewPerson");
        var search = details + "?personq=Vries";
        // The people search on personq=Vries must offer an Add form, and its personId is the new
        // person.
        var person = Regex.Match(await owner.GetStringAsync(search), "handler=Add.*?name=\"personId\" value=\"([^\"]+)\"", RegexOptions.Singleline).Groups[1].Value;
        // The Add form is posted from the search page, and returnUrl sends the redirect back to
        // the dossier.
        var added = await SubmitAsync(owner, search, "Add", new Dictionary<string, string>
            { ["personId"] = person, ["customerId"] = id, ["role"] = role, ["share"] = share, ["returnUrl"] = details });
        // Returns the person's id and the dossier as shown after the redirect.
        return (person, await owner.GetStringAsync(PortalFactory.Location(added)));
    }

    [Fact]
    public async Task A_person_found_in_the_people_list_is_added_as_sole_shareholder_and_made_director_as_well()
    {
        using var portal = new PortalFactory();
        var (owner, details, id) = await ClientAsync(portal);
        // A new client with no people shows the missing-director warning.
        Assert.Contains("A BV or NV has at least one director", await owner.GetStringAsync(details));

        // A shareholder with share 100 is the sole shareholder, and here that also makes him
        // director.
        var (_, after) = await PersonAddedAsync(owner, details, id, "Shareholder", "100");
        Assert.Contains("Jan de Vries was also made director.", after);
        Assert.DoesNotContain("A BV or NV has at least one director", after);
        Assert.Contains("Total share: 100 %", after);
    }

    [Fact]
    public async Task A_bank_account_asked_for_in_the_portal_shows_on_the_company_page_until_it_is_confirmed()
    {
        using var portal = new PortalFactory();
        var (owner, details, id) = await ClientAsync(portal);
        var (person, _) = await PersonAddedAsync(owner, details, id, "Director", "");
        // Invites the person as contact without mail, then reads the invite link from the response
        // page.
        var invited = await (await PortalFactory.PostFormAsync(owner, $"/Admin/Customers/InvitePersons/{id}?personId={person}", new Dictionary<string, string>
            { ["Email"] = "jan@client.test", ["Language"] = "nl", ["Contact"] = "true", ["SendEmail"] = "false" }, "Send")).Content.ReadAsStringAsync();
        // Redeeming the token from that link gives a signed-in client browser.
        var (client, _) = await Access.AccessJobTests.RedeemAsync(portal, Regex.Match(invited, "/Invite/([A-Za-z0-9_-]+)").Groups[1].Value);
        // The client asks for a new bank account through the portal's bank edit form.
        await PortalFactory.PostFormAsync(client, "/Portal/Company?Edit=bank",
            new Dictionary<string, string> { ["Input.Iban"] = "NL91ABNA0417164300", ["Input.IbanHolder"] = "Acme BV" });

        var company = $"/Admin/Customers/Company/{id}";
        // Only the pending-bank block up to its first closing paragraph tag is checked.
        var pending = Regex.Match(await owner.GetStringAsync(company), "<div id=\"pending-bank\">.*?</p>", RegexOptions.Singleline).Value;
        Assert.Contains("(Acme BV), asked by", pending);
        // The holder and the requester show, but the account number's digits do not.
        Assert.DoesNotContain("0417164300", pending);
        // ConfirmBank needs no fields beyond the token.
        await SubmitAsync(owner, company, "ConfirmBank", []);
        // Once confirmed, the pending block is gone from the company page.
        Assert.DoesNotContain("pending-bank", await owner.GetStringAsync(company));
    }

    [Fact]
    public async Task A_saved_location_is_changed_through_its_own_form()
    {
        using var portal = new PortalFactory();
        var (owner, _, id) = await ClientAsync(portal);
        var company = $"/Admin/Customers/Company/{id}";
        var fields = new Dictionary<string, string> { ["Location.Name"] = "Winkel", ["Location.Street"] = "Damrak", ["Location.HouseNumber"] = "12",
            ["Location.Postcode"] = "1011 AB", ["Location.City"] = "Amsterdam", ["Location.Country"] = "NL" };
        // The first save creates the location.
        await SubmitAsync(owner, company, "SaveLocation", fields);

        fields["Location.Street"] = "Rokin";
        await SubmitAsync(owner, company, "SaveLocation", fields); // the saved location's form comes first
        var page = await owner.GetStringAsync(company);
        // The second save replaced the street rather than adding a second location.
        Assert.Contains("Rokin 12, 1011 AB", page);
        Assert.DoesNotContain("Damrak 12", page);
    }

    [Fact]
    public async Task Files_staff_upload_are_listed_with_their_reading_and_counted_on_the_uploads_tab()
    {
        using var portal = new M365Portal();
        var (owner, advisor) = await CompanyJobsTests.OwnerWithAdvisorAsync(portal, await portal.ConnectAsync());
        var details = PortalFactory.Location(await CompanyJobsTests.NewClientAsync(owner, "Acme BV", advisor));
        // A multipart body carries the token and a minimal PDF under the field name files; the
        // token is read from the dossier first.
        var upload = new MultipartFormDataContent
        {
            { new StringContent(await PortalFactory.TokenAsync(owner, details)), "__RequestVerificationToken" },
            { new ByteArrayContent("%PDF-1.4\n%%EOF\n"u8.ToArray()), "files", "statuten.pdf" },
        };
        var html = await owner.GetStringAsync(details);
        // The upload form is found by AddDocument in its action and posted directly, since its
        // body is multipart rather than URL-encoded.
        var action = WebUtility.HtmlDecode(Regex.Match(html, "<form[^>]*action=\"([^\"]*AddDocument[^\"]*)\"").Groups[1].Value);
        var shown = await owner.GetStringAsync(PortalFactory.Location(await owner.PostAsync(action, upload)));

        // The page the upload redirects to lists each staff upload, with its reading after the
        // file name.
        Assert.Contains("statuten.pdf:", Regex.Match(shown, "<ul id=\"staff-uploads\">.*?</ul>", RegexOptions.Singleline).Value);
        // The uploads tab counts the single file.
        Assert.Contains("1 of 1 files", shown);
        // The staff upload list shows only on the page the upload redirects to, not on the plain
        // dossier.
        Assert.DoesNotContain("staff-uploads", await owner.GetStringAsync(details));
    }

    [Fact]
    public async Task An_old_groups_bookmark_opens_the_structures_list_with_its_search()
    {
        using var portal = new PortalFactory();
        var (owner, _, _) = await ClientAsync(portal);
        // The old /Admin/Groups address redirects, and its search term arrives in the structures
        // list's Q box.
        var structures = await owner.GetStringAsync(PortalFactory.Location(await owner.GetAsync("/Admin/Groups?search=acme")));
        Assert.Contains("name=\"Q\" value=\"acme\"", structures);
        Assert.Contains("Acme BV", structures);
    }

    [Fact]
    public async Task The_tax_tab_shows_a_copy_left_out_its_remarks_and_the_saved_holder_of_a_bank_account()
    {
        using var portal = new Tax.TaxJobTests.TaxPortal();
        var owner = await portal.CreateOwnerAsync();
        var client = await portal.ClientAsync("Jan de Vries");
        // The copy id a1 is stored twice, so the second copy counts as a repeat.
        foreach (var copy in new[] { "a1", "a1" })
            await portal.DocumentAsync(client, "annual-statement", 2024, copy, ("issuer", "Bakkerij BV"), ("fiscal-wage", "40.000,00"), ("wage-tax", "8.000,00"));
        // One bank statement with an opening balance of 120.000,00 for one account.
        await portal.DocumentAsync(client, "bank-statement", 2024, "b1", ("iban", "NL91ABNA0417164300"), ("balance-jan1", "120.000,00"));
        var page = $"/Admin/Customers/Details/{client}?ty=2024";

        // Saves the account as held jointly with Piet de Vries, with a share of 25.
        await SubmitAsync(owner, page, "TaxAccountHolder", new Dictionary<string, string>
            { ["year"] = "2024", ["account"] = "NL91ABNA0417164300", ["holding"] = "JointWithOther", ["coHolder"] = "Piet de Vries", ["share"] = "25" });
        var html = await owner.GetStringAsync(page);
        // The repeated copy is named among the tax tab's remarks.
        Assert.Contains("repeats annual-statement.pdf", html);
        Assert.Contains("<ul id=\"tax-signals\">", html);
        var bank = Regex.Match(html, "<table class=\"table table-sm\" id=\"tax-bank-parts\">.*?</table>", RegexOptions.Singleline).Value;
        Assert.Contains("JointWithOther Piet de Vries", bank);
        // 30.000,00 is 25 % of the 120.000,00 balance.
        Assert.Contains("30.000,00", bank);
    }

    [Fact]
    public async Task The_uploads_pager_opens_the_page_it_names()
    {
        using var portal = new Tax.TaxJobTests.TaxPortal();
        var owner = await portal.CreateOwnerAsync();
        var client = await portal.ClientAsync("Jan de Vries", person: false);
        // Counting 0 to 50 inclusive stores 51 invoices, one more than the first page's 50 rows.
        for (var i = 0; i <= 50; i++) await portal.DocumentAsync(client, "invoice", 2024, "s" + i);
        // Each listed upload row carries this text once, so the match count is the row count.
        int Rows(string html) => Regex.Matches(html, "Read into the company data").Count;

        var first = await owner.GetStringAsync($"/Admin/Customers/Details/{client}");
        Assert.Equal(50, Rows(first));
        // The link labelled 2 opens the second page, which holds the one remaining upload.
        var second = WebUtility.HtmlDecode(Regex.Match(first, "<a href=\"([^\"]+)\">2</a>").Groups[1].Value);
        Assert.Equal(1, Rows(await owner.GetStringAsync(second)));
    }

    [Fact]
    public async Task A_file_waiting_for_its_request_is_confirmed_from_the_to_be_confirmed_list()
    {
        using var portal = new Tax.TaxJobTests.TaxPortal();
        var owner = await portal.CreateOwnerAsync();
        var client = await portal.ClientAsync("Jan de Vries", person: false);
        await portal.DocumentAsync(client, "invoice", 2024, "s1");
        // Seeds an open document request and points the client's recognition at it. SingleAsync
        // fails unless the client has exactly one recognition, the one the invoice made.
        await portal.DbAsync(async (db, _) =>
        {
            var request = new CustomerPortal.Data.DocumentRequest { Id = Guid.NewGuid(), CustomerId = client, Title = "Facturen 2024", BatchId = Guid.NewGuid(),
                Status = CustomerPortal.Data.DocumentRequestStatus.Open, CreatedAt = DateTimeOffset.UtcNow };
            db.DocumentRequests.Add(request);
            (await db.DocumentRecognitions.SingleAsync(r => r.CustomerId == client)).SuggestedRequestId = request.Id;
            return await db.SaveChangesAsync();
        });
        var details = $"/Admin/Customers/Details/{client}";
        // The dossier link reads To be confirmed (1) and leads to the waiting list.
        var waiting = WebUtility.HtmlDecode(Regex.Match(await owner.GetStringAsync(details), "<a href=\"([^\"]+)\">To be confirmed \\(1\\)</a>").Groups[1].Value);

        var list = await owner.GetStringAsync(waiting);
        // The confirm form's hidden inputs give the recognition id and then the request id.
        var confirm = Regex.Match(list, "handler=ConfirmRecognition.*?name=\"recognitionId\" value=\"([^\"]+)\".*?name=\"requestId\" value=\"([^\"]+)\"", RegexOptions.Singleline);
        await SubmitAsync(owner, waiting, "ConfirmRecognition", new Dictionary<string, string>
            { ["recognitionId"] = confirm.Groups[1].Value, ["requestId"] = confirm.Groups[2].Value, ["returnUrl"] = waiting });
        // After confirming, the dossier's count drops to zero.
        Assert.Contains("To be confirmed (0)", await owner.GetStringAsync(details));
    }

    [Fact]
    public async Task A_trust_office_on_the_dossier_takes_a_certificate_holder_and_lets_it_go()
    {
        using var portal = new PortalFactory();
        var (owner, advisor) = await CompanyJobsTests.OwnerWithAdvisorAsync(portal);
        // The holding client's id is taken from its dossier address, as in ClientAsync.
        var holder = PortalFactory.Location(await CompanyJobsTests.NewClientAsync(owner, "Beta Holding BV", advisor)).Split('/', '?')[4];
        var details = PortalFactory.Location(await CompanyJobsTests.NewClientAsync(owner, "Stichting Administratiekantoor Acme", advisor));
        var id = details.Split('/', '?')[4];
        // The second client's legal form is set before its structure kind.
        await PortalFactory.PostFormAsync(owner, $"/Admin/Customers/Company/{id}?Edit=general", new Dictionary<string, string> { ["Input.LegalForm"] = "15" });

        // Setting the kind to Stak redirects to the structure section's anchor.
        Assert.Contains("#company-structure", PortalFactory.Location(await SubmitAsync(owner, details, "Kind", new Dictionary<string, string> { ["companyId"] = id, ["kind"] = "Stak" })));
        // Adds the holding as certificate holder with share 40.
        await SubmitAsync(owner, details, "CertificateHolder", new Dictionary<string, string> { ["stakId"] = id, ["holderId"] = holder, ["share"] = "40" });
        var structure = Regex.Match(await owner.GetStringAsync(details), "<section id=\"company-structure\">.*?</section>", RegexOptions.Singleline).Value;
        // The structure section shows the holder's link followed by its share.
        Assert.Contains("Beta Holding BV</a> 40", structure);

        await SubmitAsync(owner, details, "RemoveCertificateHolder", new Dictionary<string, string> { ["stakId"] = id, ["holderId"] = holder });
        // After removal, no remove form is left on the dossier.
        Assert.DoesNotContain("handler=RemoveCertificateHolder", await owner.GetStringAsync(details));
    }

    [Fact]
    public async Task The_suggested_contact_of_the_structure_issues_is_made_contact_from_the_dossier()
    {
        using var portal = new PortalFactory();
        var (owner, details, id) = await ClientAsync(portal);
        var (person, page) = await PersonAddedAsync(owner, details, id, "Director", "");
        // A director without an e-mail leaves the company without a usable contact, so the dossier
        // suggests making him contact.
        Assert.Contains("no contact person with an e-mail address", page);
        Assert.Contains("Jan de Vries is director. Make contact person?", page);

        // Making him contact with an e-mail clears both the issue and the suggestion.
        await SubmitAsync(owner, details, "MakeContact", new Dictionary<string, string> { ["personId"] = person, ["email"] = "jan@client.test" });
        var after = await owner.GetStringAsync(details);
        Assert.DoesNotContain("no contact person with an e-mail address", after);
        Assert.DoesNotContain("contact-suggestion", after);
    }

    [Fact]
    public async Task A_kvk_extract_among_the_file_suggestions_opens_the_extract_page_on_its_upload()
    {
        using var portal = new PortalFactory();
        var (owner, details, id) = await ClientAsync(portal);
        // Seeds a finished recognition typed as a KvK extract, whose UploadId is a new id that
        // matches no stored upload.
        var upload = await Recognition.RecognitionJobsTests.WithAsync(portal, async sp =>
        {
            var db = sp.GetRequiredService<CustomerPortal.Data.AppDbContext>();
            var job = new CustomerPortal.Data.DocumentRecognition { Id = Guid.NewGuid(), UploadId = Guid.NewGuid(), CustomerId = Guid.Parse(id), FileName = "uittreksel.pdf",
                Status = CustomerPortal.Data.RecognitionStatus.Done, DocumentType = "kvk-extract", QueuedAt = DateTimeOffset.UtcNow, NextAttemptAt = DateTimeOffset.UtcNow };
            db.DocumentRecognitions.Add(job);
            await db.SaveChangesAsync();
            return job.UploadId;
        });
        // The file suggestion's Check and take over link is read from the dossier.
        var check = WebUtility.HtmlDecode(Regex.Match(await owner.GetStringAsync(details), "href=\"([^\"]*)\">Check and take over<").Groups[1].Value);
        // It opens the KvK extract page for that upload, with more query parts after the uploadId.
        Assert.StartsWith($"/Admin/Customers/KvkExtract/{id}?uploadId={upload}&", check);
        // Because that UploadId was never uploaded, the extract page reports the file as missing.
        Assert.Contains("This uploaded file was not found among the company", await owner.GetStringAsync(check));
    }

    [Fact]
    public async Task A_person_an_intake_read_for_the_company_is_confirmed_from_the_file_suggestions()
    {
        using var portal = new Tax.TaxJobTests.TaxPortal();
        var owner = await portal.CreateOwnerAsync();
        var client = await portal.ClientAsync("Acme BV", person: false);
        // Seeds an intake ready for review for the client, under the client's own account manager,
        // holding one open director.
        await portal.DbAsync(async (db, _) =>
        {
            var intake = new CustomerPortal.Data.BulkIntake { Id = Guid.NewGuid(), CustomerId = client, FileName = "archief.zip", Status = CustomerPortal.Data.BulkIntakeStatus.ReadyForReview,
                AccountManagerId = (await db.Customers.SingleAsync(c => c.Id == client)).AccountManagerId, CreatedAt = DateTimeOffset.UtcNow, UpdatedAt = DateTimeOffset.UtcNow };
            db.BulkIntakes.Add(intake);
            db.BulkIntakePersons.Add(new CustomerPortal.Data.BulkIntakePerson { Id = Guid.NewGuid(), BulkIntakeId = intake.Id, Key = "jansen", Name = "Jan Jansen",
                FirstName = "Jan", LastName = "Jansen", Role = CustomerPortal.Data.CompanyRole.Director, Decision = CustomerPortal.Data.BulkPersonDecision.Open });
            return await db.SaveChangesAsync();
        });
        var details = $"/Admin/Customers/Details/{client}";
        var page = await owner.GetStringAsync(details);
        // The ConfirmFile form's hidden inputs give the intake id and the person row id.
        var row = Regex.Match(page, "handler=ConfirmFile.*?name=\"intakeId\" value=\"([^\"]+)\".*?name=\"rowId\" value=\"([^\"]+)\"", RegexOptions.Singleline);

        // back sends the redirect to the dossier.
        var confirmed = await SubmitAsync(owner, details, "ConfirmFile", new Dictionary<string, string>
            { ["intakeId"] = row.Groups[1].Value, ["rowId"] = row.Groups[2].Value, ["back"] = details });
        var after = await owner.GetStringAsync(PortalFactory.Location(confirmed));
        // The confirmed person now shows in the company's people table as a link.
        Assert.Contains("Jan Jansen</a>", Regex.Match(after, "<div id=\"company-people\">.*?</table>", RegexOptions.Singleline).Value);
    }
}
