/*
 * Runs notifications, mailings, secure messages, the DeepL and CM.com settings, the DNS check and
 * the advisor mailbox test end to end through the portal, each test on its own portal with a
 * signed-in owner. State is arranged in two ways: through pages with PortalFactory's form helpers,
 * and directly in the database through DbAsync, which runs the work in a fresh DI scope. Outside
 * services are simulated by files in the stub data folder. Tests write keys, records and
 * translations there before posting, and read sent SMS texts back from it. Assertions check page
 * text, redirect targets and stored rows.
 */
using System.Net;
using System.Text.RegularExpressions;
using CustomerPortal.Data;
using CustomerPortal.Services;
using CustomerPortal.Services.M365;
using CustomerPortal.Services.Mailings;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace CustomerPortal.Tests.Messages;

/// <summary>The jobs of notifications, mailings and secure messages, through the program.</summary>
public class MessagesTests
{
    /// <summary>
    /// Turns key/value pairs into a form dictionary. A repeated key makes ToDictionary throw, and a
    /// call with no pairs gives an empty form for posts that carry no fields of their own.
    /// </summary>
    private static Dictionary<string, string> Fields(params (string Key, string Value)[] fields) => fields.ToDictionary(f => f.Key, f => f.Value);

    [Fact]
    public async Task A_password_change_is_mailed_through_the_outbox_where_staff_can_cancel_it()
    {
        using var portal = new MessagesPortal();
        var owner = await portal.CreateOwnerAsync();
        // The change carries the current password and a one-time code computed from the owner's
        // authenticator key, so it passes the two-step check and redirects.
        var changed = await PortalFactory.PostFormAsync(owner, "/Account/ChangePassword", Fields(("CurrentPassword", PortalFactory.OwnerPassword),
            ("Code", PortalFactory.Totp(portal.OwnerKey!)), ("NewPassword", "Another-Horse-Battery-7"), ("ConfirmPassword", "Another-Horse-Battery-7")));
        Assert.Equal(HttpStatusCode.Redirect, changed.StatusCode);

        var outbox = await owner.GetStringAsync("/Admin/Email");
        Assert.Contains("your password was changed", outbox);
        // The id is taken from the first hidden id field on the outbox page, a 36-character
        // lowercase GUID. With several waiting mails, this would be the first one listed.
        var id = Regex.Match(outbox, "name=\"id\" value=\"([0-9a-f-]{36})\"").Groups[1].Value;
        var cancelled = await PortalFactory.PostFormAsync(owner, "/Admin/Email", Fields(("id", id)), "Cancel");
        Assert.Equal(HttpStatusCode.Redirect, cancelled.StatusCode);
        Assert.Equal(EmailStatus.Cancelled, await portal.DbAsync((db, _) => db.EmailOutbox.Where(m => m.Id == Guid.Parse(id)).Select(m => m.Status).SingleAsync()));
        // A cancelled mail can't be cancelled again, from a tab still showing it waiting.
        await PortalFactory.PostShownFormAsync(owner, outbox, "/Admin/Email", Fields(("id", id)), "Cancel");
        Assert.Contains("already sent or cancelled", await owner.GetStringAsync("/Admin/Email"));
    }

    [Fact]
    public async Task Uploads_in_one_burst_reach_the_advisor_in_one_mail_unless_the_switch_is_off()
    {
        using var portal = new MessagesPortal();
        var owner = await portal.CreateOwnerAsync();
        var client = await portal.ClientAsync();
        // Queues an upload notice in its own scope. The SaveChangesAsync that follows commits what
        // QueueUploadAsync added, and its row count is the lambda's result.
        async Task UploadAsync(string name) => await portal.DbAsync(async (db, services) =>
        {
            var customer = await db.Customers.SingleAsync(c => c.Id == client);
            await services.GetRequiredService<Notifier>().QueueUploadAsync(customer, name, 2048, "Jan Klant", "jan@klant.test");
            return await db.SaveChangesAsync();
        });
        await UploadAsync("jaarrekening.pdf");
        await UploadAsync("loonstrook.pdf");
        // Two uploads in a row give a single outbox row for the client that names both files and
        // goes to the advisor that ClientAsync set up.
        var mails = await portal.DbAsync((db, _) => db.EmailOutbox.Where(m => m.RelatedCustomerId == client).ToListAsync());
        Assert.Single(mails);
        Assert.Contains("jaarrekening.pdf", mails[0].BodyText);
        Assert.Contains("loonstrook.pdf", mails[0].BodyText);
        Assert.Equal("anna@office.test", mails[0].To);

        // The upload switch is posted as false and CustomerChangeEmails as true in the same form.
        var saved = await PortalFactory.PostFormAsync(owner, "/Admin/Notifications", Fields(("UploadEmails", "false"), ("CustomerChangeEmails", "true")));
        Assert.Equal(HttpStatusCode.Redirect, saved.StatusCode);
        // The outbox is emptied first so that the count below measures only the upload made after
        // the switch was turned off.
        await portal.DbAsync(async (db, _) => { await db.EmailOutbox.ExecuteDeleteAsync(); return 0; });
        await UploadAsync("bankafschrift.pdf");
        Assert.Equal(0, await portal.DbAsync((db, _) => db.EmailOutbox.CountAsync(m => m.RelatedCustomerId == client)));
    }

    [Fact]
    public async Task A_newsletter_is_written_test_sent_scheduled_and_run_when_due()
    {
        using var portal = new MessagesPortal();
        var owner = await portal.CreateOwnerAsync();
        var form = Fields(("Input.Name", "Nieuwsbrief juni"), ("Input.Kind", "Newsletter"), ("Input.ToContacts", "true"), ("Input.Repeat", "Now"),
            ("Input.SubjectNl", "Nieuws van het kantoor"), ("Input.BodyNl", "<p>Beste klant, de belastingaangifte komt eraan.</p>"));
        // A form with an empty name is not saved: it comes back as 200 with the validation message
        // instead of a redirect.
        var refused = await PortalFactory.PostFormAsync(owner, "/Admin/Mailings/Edit", Fields(("Input.Name", ""), ("Input.SubjectNl", "Alleen een onderwerp")), "Save");
        Assert.Equal(HttpStatusCode.OK, refused.StatusCode);
        Assert.Contains("Give the mailing a name.", await refused.Content.ReadAsStringAsync());

        var saved = await PortalFactory.PostFormAsync(owner, "/Admin/Mailings/Edit", form, "Save");
        Assert.Equal(HttpStatusCode.Redirect, saved.StatusCode);
        var page = PortalFactory.Location(saved);
        // The queued text is searched for in both the post's own response and the page fetched
        // afterwards, so the assertion holds whether Test re-renders or redirects.
        var tested = await PortalFactory.PostFormAsync(owner, page, form, "Test");
        Assert.Contains("test email(s) queued", await tested.Content.ReadAsStringAsync() + await owner.GetStringAsync(page));
        // Test mails are stored with their own kind, and the subject is prefixed with "[Test]".
        Assert.True(await portal.DbAsync((db, _) => db.EmailOutbox.AnyAsync(m => m.Kind == EmailKind.MailingTest && m.Subject == "[Test] Nieuws van het kantoor")));

        var scheduled = await PortalFactory.PostFormAsync(owner, page, form, "Schedule");
        Assert.Equal("/Admin/Mailings", PortalFactory.Location(scheduled));
        Assert.Contains("Nieuwsbrief juni", await owner.GetStringAsync("/Admin/Mailings"));
        // RunDueAsync is called by hand rather than waiting for a schedule. The single run it
        // creates must have no refusal reason and must move the mailing out of Scheduled.
        await portal.DbAsync(async (_, services) => { await services.GetRequiredService<MailingRunner>().RunDueAsync(); return 0; });
        var run = await portal.DbAsync((db, _) => db.MailingRuns.Include(r => r.Mailing).SingleAsync());
        Assert.Null(run.RefusedReason);
        Assert.NotEqual(MailingStatus.Scheduled, run.Mailing.Status);
        // The birthday mailing page only has to load.
        Assert.Equal(HttpStatusCode.OK, (await owner.GetAsync("/Admin/Mailings/Birthday")).StatusCode);
    }

    [Fact]
    public async Task A_recipient_unsubscribes_with_the_link_once()
    {
        using var portal = new MessagesPortal();
        var owner = await portal.CreateOwnerAsync();
        // The plain token appears only in the link. The recipient row stores
        // InvitationService.HashToken of it, so the page has to find the row from the hash of the
        // path segment.
        const string token = "k3yFromTheNewsletterLink0123456789abcdefghi";
        await portal.DbAsync(async (db, _) =>
        {
            // The mailing, the run and the recipient are linked by id so the token leads back to a
            // newsletter.
            var mailing = new Mailing { Id = Guid.NewGuid(), Name = "Nieuwsbrief", Kind = MailingKind.Newsletter, Status = MailingStatus.Finished };
            var run = new MailingRun { Id = Guid.NewGuid(), MailingId = mailing.Id, Mailing = mailing, StartedAt = DateTimeOffset.UtcNow, ScheduledAt = DateTimeOffset.UtcNow };
            db.AddRange(mailing, run, new MailingRecipient
            {
                Id = Guid.NewGuid(), RunId = run.Id, Email = "jan@klant.test", UnsubscribeTokenHash = InvitationService.HashToken(token),
            });
            return await db.SaveChangesAsync();
        });
        var visitor = portal.Browser();
        // An unknown token shows the invalid-link text, while the real token shows the address
        // before anything is changed.
        Assert.Contains("not valid", await visitor.GetStringAsync("/Unsubscribe/not-a-real-token"));
        Assert.Contains("jan@klant.test", await visitor.GetStringAsync("/Unsubscribe/" + token));
        // The POST records the opt-out. A later GET reports it as already done, and exactly one
        // opt-out row exists.
        var done = await PortalFactory.PostFormAsync(visitor, "/Unsubscribe/" + token, Fields());
        Assert.Contains("no longer receives newsletters", await done.Content.ReadAsStringAsync());
        Assert.Contains("already unsubscribed", await visitor.GetStringAsync("/Unsubscribe/" + token));
        Assert.Equal(1, await portal.DbAsync((db, _) => db.MailingOptOuts.CountAsync()));
        Assert.Contains("jan@klant.test", await owner.GetStringAsync("/Admin/Mailings/OptOuts"));
        // Staff lift it when the person asks; an address of no client is logged under no client.
        var lifted = await PortalFactory.PostFormAsync(owner, "/Admin/Mailings/OptOuts", Fields(), "Resubscribe");
        Assert.Equal(HttpStatusCode.Redirect, lifted.StatusCode);
        Assert.Equal(0, await portal.DbAsync((db, _) => db.MailingOptOuts.CountAsync()));
        Assert.Contains("receives newsletters again", await owner.GetStringAsync("/Admin/Mailings/OptOuts"));
        // The address belongs to no client, so the audit event must carry a null CustomerId.
        // SingleAsync also requires that exactly one such event was logged.
        Assert.Null(await portal.DbAsync((db, _) => db.AuditEvents.Where(e => e.EventType == "mailing.resubscribed").Select(e => e.CustomerId).SingleAsync()));
    }

    [Fact]
    public async Task The_DeepL_key_is_saved_and_a_mailing_is_translated_from_Dutch_to_English()
    {
        using var portal = new MessagesPortal();
        var owner = await portal.CreateOwnerAsync();
        // The key file lists the key that is saved below. Each tab-separated line of nl-en.tsv
        // pairs a Dutch term with the English text that the assertions at the end look for.
        MessagesPortal.Stub("deepl/keys.txt", "messages-test-key:fx\n");
        MessagesPortal.Stub("deepl/nl-en.tsv", "Nieuws\tNews\nbelastingaangifte\ttax return\nBeste klant\tDear client\n");
        // A key containing spaces is refused, with the message on the page that comes back.
        var spaced = await PortalFactory.PostFormAsync(owner, "/Admin/DeepL", Fields(("Input.ApiKey", "messages test key")));
        Assert.Contains("An API key has no spaces", await spaced.Content.ReadAsStringAsync());
        await PortalFactory.PostFormAsync(owner, "/Admin/DeepL", Fields(("Input.ApiKey", "messages-test-key:fx")));
        // The saved key is shown masked, with only its last characters after an ellipsis.
        // HtmlDecode turns an encoded ellipsis back into the character before matching.
        Assert.Contains("…y:fx", WebUtility.HtmlDecode(await owner.GetStringAsync("/Admin/DeepL")));

        var translated = await PortalFactory.PostFormAsync(owner, "/Admin/Mailings/Edit", Fields(("Input.Name", "Juni"),
            ("Input.SubjectNl", "Nieuws"), ("Input.BodyNl", "<p>Beste klant, de belastingaangifte.</p>")), "Translate");
        var html = WebUtility.HtmlDecode(await translated.Content.ReadAsStringAsync());
        // Only the listed terms change: "de" has no pair and is expected to stay Dutch in the
        // body. The subject field carries "News".
        Assert.Contains("Dear client, de tax return.", html);
        Assert.Contains("value=\"News\"", html);
    }

    [Fact]
    public async Task With_CM_com_saved_on_its_page_a_secure_message_to_a_one_off_outsider_is_opened_with_a_code_by_sms_answered_and_withdrawn()
    {
        using var portal = new MessagesPortal();
        var owner = await portal.CreateOwnerAsync();
        var client = await portal.ClientAsync();
        // The start step refuses a one-off message while CM.com can't send its code.
        var start = $"/Admin/Messages/Start?kind=OneOff&customer={client}&next=true";
        // Before any CM.com token is saved, the start step for a one-off message shows its error
        // block.
        Assert.Contains("data-msgstart-errors", await owner.GetStringAsync(start));
        var token = Guid.NewGuid().ToString();
        // The stub's token list holds a fresh GUID, and that GUID is then saved as the product
        // token.
        MessagesPortal.Stub("cmcom/tokens.txt", token + "\n");
        // Both a malformed token and a sender that is too long are refused in one post. The first
        // sender is 18 characters; the accepted "Kantoor" is 7.
        var refused = await PortalFactory.PostFormAsync(owner, "/Admin/CmCom", Fields(("Input.ProductToken", "not-a-token"), ("Input.Sender", "Kantoor van Jansen")));
        Assert.Contains("The product token is a code like", await refused.Content.ReadAsStringAsync());
        Assert.Contains("The sender is a name of at most 11", await refused.Content.ReadAsStringAsync());
        await PortalFactory.PostFormAsync(owner, "/Admin/CmCom", Fields(("Input.ProductToken", token), ("Input.Sender", "Kantoor")));
        // The number is random, so the SMS file found below by its last eight digits belongs to
        // this run. mobile[3..] drops the "06 " prefix to match the file name.
        var mobile = "06 " + Random.Shared.Next(10000000, 99999999);
        await PortalFactory.PostFormAsync(owner, "/Admin/CmCom", Fields(("mobile", mobile)), "Test");
        Assert.Contains("CM.com accepted the test message", await owner.GetStringAsync("/Admin/CmCom"));
        var message = Fields(("Input.Audience", "OneOff"), ("Input.Name", "Notaris Pietersen"), ("Input.Email", "notaris@pietersen.test"),
            ("Input.Mobile", mobile), ("Input.Subject", "Uw akte"), ("Input.Body", "<p>Hierbij de gegevens van de akte.</p>"), ("Input.Expires", "0"));
        // Following the start link with next=true redirects to the compose page, whose address is
        // read from the Location header.
        var compose = PortalFactory.Location(await owner.GetAsync(start));
        // Without Input.Consent the message is refused with the consent text. The field is then
        // added and the same form is sent again, which redirects to the staff message page.
        var noConsent = await PortalFactory.PostFormAsync(owner, compose, message);
        Assert.Contains("Without it nothing is shared with an outsider", await noConsent.Content.ReadAsStringAsync());
        message["Input.Consent"] = "true";
        var sent = await PortalFactory.PostFormAsync(owner, compose, message);
        Assert.StartsWith("/Admin/Messages/Message/", PortalFactory.Location(sent));

        // The secure-message mail body is stored protected under the purpose
        // CustomerPortal.EmailBody.v1. It is unprotected with that same purpose before the
        // /Bericht/ link is read from it; a different purpose string would fail to unprotect.
        var link = await portal.DbAsync(async (db, services) =>
        {
            var mail = await db.EmailOutbox.SingleAsync(m => m.Kind == EmailKind.SecureMessage);
            var body = services.GetRequiredService<IDataProtectionProvider>().CreateProtector("CustomerPortal.EmailBody.v1").Unprotect(mail.BodyText);
            return Regex.Match(body, "/Bericht/[A-Za-z0-9_-]+").Value;
        });
        // The outsider is a separate client with no sign-in. Redirects are not followed, so each
        // post returns its own status.
        var outsider = portal.CreateClient(new WebApplicationFactoryClientOptions { BaseAddress = new Uri("https://localhost"), AllowAutoRedirect = false });
        // Before the code is entered, the link must not reveal the subject.
        Assert.DoesNotContain("Uw akte", await outsider.GetStringAsync(link));
        await PortalFactory.PostFormAsync(outsider, link, Fields(), "SendCode");
        var texts = Directory.GetFiles(Path.Combine(MessagesPortal.StubData, "cmcom", "sent")).Single(f => f.EndsWith(mobile[3..] + ".txt"));
        // The last six-digit number in the SMS text is taken as the code. The wrong code is
        // 000000, or 111111 when the real code happens to be 000000, so it always differs.
        var code = Regex.Matches(await File.ReadAllTextAsync(texts), @"\b\d{6}\b")[^1].Value;
        await PortalFactory.PostFormAsync(outsider, link, Fields(("code", code == "000000" ? "111111" : "000000")), "Code");
        Assert.Contains("This code is not right", await outsider.GetStringAsync(link));
        await PortalFactory.PostFormAsync(outsider, link, Fields(("code", code)), "Code");
        Assert.Contains("Hierbij de gegevens van de akte.", await outsider.GetStringAsync(link));

        // The outsider's reply must appear on the staff page, whose address is the redirect from
        // sending. After Retract, the link shows the withdrawal notice.
        await PortalFactory.PostFormAsync(outsider, link, Fields(("text", "Dank, ontvangen.")), "Reply");
        var staffPage = PortalFactory.Location(sent);
        Assert.Contains("Dank, ontvangen.", await owner.GetStringAsync(staffPage));
        await PortalFactory.PostFormAsync(owner, staffPage, Fields(), "Retract");
        Assert.Contains("This message has been withdrawn.", await outsider.GetStringAsync(link));
    }

    [Fact]
    public async Task A_client_reads_and_answers_secure_messages_in_the_portal_and_starts_one()
    {
        using var portal = new MessagesPortal();
        var owner = await portal.CreateOwnerAsync();
        var client = await portal.ClientAsync();
        // The signed-in contact is chosen as the only recipient through its user id in
        // Input.ContactIds.
        var (browser, userId) = await ContactAsync(portal, client, "jan@klant.test");
        var sent = await PortalFactory.PostFormAsync(owner, $"/Admin/Messages/New/{client}", Fields(("Input.Audience", "Contacts"),
            ("Input.ContactIds", userId.ToString()), ("Input.Subject", "Uw jaarrekening"), ("Input.Body", "<p>De jaarrekening staat klaar.</p>"), ("Input.Expires", "0")));
        // The message id is the last path segment of the staff redirect, and the same id opens the
        // message in the client portal.
        var messageId = PortalFactory.Location(sent).Split('/')[^1];

        Assert.Contains("Uw jaarrekening", await browser.GetStringAsync("/Portal/Messages"));
        Assert.Contains("De jaarrekening staat klaar.", await browser.GetStringAsync($"/Portal/Messages/View/{messageId}"));
        await PortalFactory.PostFormAsync(browser, $"/Portal/Messages/View/{messageId}", Fields(("text", "Dank, ik kijk ernaar.")), "Reply");
        Assert.Contains("Dank, ik kijk ernaar.", await owner.GetStringAsync($"/Admin/Messages/Message/{messageId}"));
        // A URL in angle brackets in a reply is expected to show as a link on the staff page.
        await PortalFactory.PostFormAsync(browser, $"/Portal/Messages/View/{messageId}", Fields(("text", "Zie <https://www.belastingdienst.nl/jaarrekening>.")), "Reply");
        Assert.Contains("href=\"https://www.belastingdienst.nl/jaarrekening\"", await owner.GetStringAsync($"/Admin/Messages/Message/{messageId}"));

        // The client starts a thread with Subject and Text. The redirect leads to the new message
        // in the portal, and its subject appears in the staff list.
        var started = await PortalFactory.PostFormAsync(browser, "/Portal/Messages/New", Fields(("Subject", "Vraag over btw"), ("Text", "Wanneer moet de aangifte binnen zijn?")));
        Assert.StartsWith("/Portal/Messages/View/", PortalFactory.Location(started));
        Assert.Contains("Vraag over btw", await owner.GetStringAsync("/Admin/Messages"));
    }

    /// <summary>A contact person of the client with a portal login and an enrolled authenticator, signed in.</summary>
    private static async Task<(HttpClient Browser, Guid UserId)> ContactAsync(MessagesPortal portal, Guid company, string email)
    {
        // Everything is created in one scope. The person is saved first so the user can refer to
        // it through PersonId, and the membership is saved last, after the user exists.
        using var scope = portal.Services.CreateScope();
        var users = scope.ServiceProvider.GetRequiredService<Microsoft.AspNetCore.Identity.UserManager<AppUser>>();
        var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
        var person = new Person { Id = Guid.NewGuid(), FirstName = "Jan", LastName = "Klant", DisplayName = "Jan Klant", Country = "NL" };
        db.Persons.Add(person);
        db.PersonCompanyRoles.Add(new PersonCompanyRole { Id = Guid.NewGuid(), PersonId = person.Id, CustomerId = company, Role = CompanyRole.Director, CreatedAt = DateTimeOffset.UtcNow });
        await db.SaveChangesAsync();
        var user = new AppUser
        {
            Id = Guid.NewGuid(), UserName = email, Email = email, EmailConfirmed = true, DisplayName = "Jan Klant", UserType = UserType.Customer,
            CustomerId = company, PersonId = person.Id, CreatedAt = DateTimeOffset.UtcNow,
        };
        // The create step is asserted so that a rejected password fails here rather than later as
        // an unexplained sign-in failure.
        Assert.True((await users.CreateAsync(user, PortalFactory.OwnerPassword)).Succeeded);
        await users.AddToRoleAsync(user, "Customer");
        // A key has to be reset before GetAuthenticatorKeyAsync can return one. The sign-in below
        // computes its one-time code from that key.
        await users.ResetAuthenticatorKeyAsync(user);
        var key = await users.GetAuthenticatorKeyAsync(user);
        await users.SetTwoFactorEnabledAsync(user, true);
        db.CustomerMemberships.Add(new CustomerMembership { UserId = user.Id, CustomerId = company, CompanyAccess = true, CreatedAt = DateTimeOffset.UtcNow });
        await db.SaveChangesAsync();
        return (await portal.SignInAsync(email, PortalFactory.OwnerPassword, key!), user.Id);
    }

    [Fact]
    public async Task The_DNS_check_reports_SPF_DKIM_and_DMARC_of_the_mail_domain_with_the_records_to_add()
    {
        using var portal = new MessagesPortal();
        var owner = await portal.CreateOwnerAsync();
        // The lines give the DNS stub an SPF record ending in -all, an MX record, and a selector1
        // DKIM CNAME. No _dmarc record is listed, which the page is expected to report.
        MessagesPortal.Stub("dns/records.txt", string.Join("\n",
            "kantoor-test.nl TXT v=spf1 include:spf.protection.outlook.com -all",
            "kantoor-test.nl MX 10 kantoor-test-nl.mail.protection.outlook.com",
            "selector1._domainkey.kantoor-test.nl CNAME selector1-kantoor._domainkey.tenant.onmicrosoft.com") + "\n");
        await portal.DbAsync(async (db, services) =>
        {
            // The domain of this sender mailbox is the one checked, and its address is expected as
            // the rua target in the suggested DMARC record.
            await services.GetRequiredService<MicrosoftSettingsStore>().SetAsync("Microsoft:SenderMailbox", "portal@kantoor-test.nl", null);
            return await db.SaveChangesAsync();
        });
        var page = WebUtility.HtmlDecode(await owner.GetStringAsync("/Admin/DnsCheck"));
        Assert.Contains("Microsoft 365 may send email for your domain, and others may not.", page);
        Assert.Contains("Microsoft doesn't publish the key yet", page);
        Assert.Contains("There is no DMARC record.", page);
        Assert.Contains("v=DMARC1; p=none; rua=mailto:portal@kantoor-test.nl", page);
    }

    [Fact]
    public async Task An_advisor_mailbox_is_tested_from_the_Microsoft_365_page()
    {
        // This test needs the Microsoft 365 stub process, so it uses M365Portal and connects
        // through its sign-in flow before posting.
        using var portal = new CustomerPortal.Tests.M365.M365Portal();
        var owner = await portal.ConnectAsync();
        var (bram, nobody) = (Guid.NewGuid(), Guid.NewGuid());
        using (var scope = portal.Services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
            // One advisor's address matches a user in the M365 stub data and the other matches
            // none. A test mail is posted for each.
            db.AccountManagers.AddRange(new AccountManager { Id = bram, DisplayName = "Bram Collega", Email = "bram@office.test", IsActive = true },
                new AccountManager { Id = nobody, DisplayName = "Niemand", Email = "niemand@office.test", IsActive = true });
            await db.SaveChangesAsync();
        }
        foreach (var id in new[] { bram, nobody })
            await PortalFactory.PostFormAsync(owner, "/Admin/Microsoft365", Fields(("accountManagerId", id.ToString())), "AdvisorMailTest");

        // Only the matching advisor's test mail is expected in the stub's sent files. The results
        // read back through AdvisorMail show "ok" for that advisor and something else for the
        // other.
        Assert.Contains(portal.Sent(), s => s.Contains("bram@office.test") && s.Contains("test email"));
        using var check = portal.Services.CreateScope();
        var advisors = await check.ServiceProvider.GetRequiredService<AdvisorMail>().AdvisorsAsync();
        Assert.Equal("ok", advisors.Single(a => a.Id == bram).TestResult);
        Assert.NotEqual("ok", advisors.Single(a => a.Id == nobody).TestResult);
    }
}
