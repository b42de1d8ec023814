/*
 * Drives two bulk intake pages as a signed-in owner. The seeding and reading helpers come
 * statically from BulkIntakeJobTests. One test skips a single wizard question through its own
 * button. The other takes a file from an intake read without a company, assigns it to a company,
 * and checks that the review names that company.
 */
using System.Net;
using System.Text.RegularExpressions;
using CustomerPortal.Data;
using static CustomerPortal.Tests.BulkIntake.BulkIntakeJobTests;

namespace CustomerPortal.Tests.BulkIntake;

/// <summary>The bulk intake pages' forms: one question skipped, and whom each file of the review is for.</summary>
public class BulkIntakePagesTests
{
    /// <summary>A client company of the given account manager.</summary>
    private static Task<Guid> CompanyAsync(PortalFactory portal, Guid manager, string name) => WithDbAsync(portal, async db =>
    {
        var now = DateTimeOffset.UtcNow;
        // The key is K- plus a random number from 1000 to 9999. The company is active and assigned
        // to the given manager.
        var customer = new Customer { Id = Guid.NewGuid(), CustomerKey = "K-" + Random.Shared.Next(1000, 9999), DisplayName = name, Status = CustomerStatus.Active, AccountManagerId = manager, CreatedAt = now, UpdatedAt = now };
        db.Customers.Add(customer);
        await db.SaveChangesAsync();
        return customer.Id;
    });

    [Fact]
    public async Task Wizard_skips_one_question_by_its_own_button()
    {
        using var portal = new PortalFactory();
        var browser = await portal.CreateOwnerAsync();
        var manager = await ManagerAsync(portal);
        var id = await ReadIntakeAsync(browser, manager, await CompanyAsync(portal, manager, "Bakkerij Tulp B.V."), ("notities.txt", Text("boodschappen")));
        // Step 5 is the wizard step that asks the Client since question.
        var wizard = $"/Admin/BulkIntake/Wizard/{id}?step=5";
        var page = await browser.GetStringAsync(wizard);
        Assert.Contains("Client since", page);

        // The skip button carries its own formaction holding code=since, so it skips only that
        // question. The action is HTML-decoded before use.
        var skip = WebUtility.HtmlDecode(Regex.Match(page, "formaction=\"([^\"]*code=since[^\"]*)\"").Groups[1].Value);
        Assert.Contains("handler=Skip", skip);
        // The post carries no fields but a fresh antiforgery token taken from the wizard page.
        var skipped = await browser.PostAsync(skip, new FormUrlEncodedContent(new Dictionary<string, string> { ["__RequestVerificationToken"] = await PortalFactory.TokenAsync(browser, wizard) }));
        Assert.Equal(HttpStatusCode.Redirect, skipped.StatusCode);
        // After the redirect, the skipped question is gone from that step.
        Assert.DoesNotContain("Client since", await browser.GetStringAsync(wizard));
    }

    [Fact]
    public async Task Review_names_the_company_a_file_is_assigned_to()
    {
        using var portal = new PortalFactory();
        var browser = await portal.CreateOwnerAsync();
        var manager = await ManagerAsync(portal);
        var company = await CompanyAsync(portal, manager, "Garage Bos B.V.");
        // The intake gets no company, even though the file's text names one.
        var id = await ReadIntakeAsync(browser, manager, null, ("jaaropgaaf.txt", Text("Jaaropgaaf 2024\nWerkgever: Garage Bos B.V.\nLoon 32.000")));
        var review = $"/Admin/BulkIntake/Review/{id}?all=true";
        // With all=true every file is listed, and before assignment no cell names the company.
        Assert.DoesNotContain("<td>Garage Bos B.V.</td>", await browser.GetStringAsync(review));

        // Assigns the single file, found by its name among the intake's items, to the company
        // through the Assign handler.
        await PortalFactory.PostFormAsync(browser, review, new Dictionary<string, string>
        {
            ["ids"] = (await ItemsAsync(portal, id))["jaaropgaaf.txt"].ToString(), ["assignCompany"] = company.ToString(),
        }, "Assign");
        Assert.Contains("<td>Garage Bos B.V.</td>", await browser.GetStringAsync(review));
    }
}
