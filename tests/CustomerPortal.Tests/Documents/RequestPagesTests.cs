/*
 * Tests two page flows by posting what the page itself offers. A recurring campaign is sent with
 * the hidden fields and the preselected frequency read from its rendered preview form. A client
 * uploads a private file from their documents page and is shown why an ID picture with a BSN is
 * withheld. Seeding, sign-in and database reads come from DocumentJobsTests through a static
 * import.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;
using CustomerPortal.Data;
using CustomerPortal.Tests.M365;
using Microsoft.EntityFrameworkCore;
using static CustomerPortal.Tests.Documents.DocumentJobsTests;

namespace CustomerPortal.Tests.Documents;

/// <summary>The request and document pages' forms: a recurring campaign as its page offers it, and the client's own upload.</summary>
public class RequestPagesTests
{
    /// <summary>The value of each hidden field of the page's POST form, and the option its select preselects.</summary>
    private static List<KeyValuePair<string, string>> PostForm(string page, string select)
    {
        // Everything from the first POST form onward is searched, so fields of earlier forms on
        // the page are skipped.
        var form = page[page.IndexOf("<form method=\"post\"", StringComparison.Ordinal)..];
        // Only hidden inputs written with type, name and value in that order are matched, and
        // their values are HTML-decoded as a browser would send them.
        var fields = Regex.Matches(form, "<input type=\"hidden\" name=\"([^\"]+)\" value=\"([^\"]*)\"")
            .Select(m => KeyValuePair.Create(m.Groups[1].Value, WebUtility.HtmlDecode(m.Groups[2].Value))).ToList();
        // The pattern starts at the select's name and lazily scans forward, without crossing a
        // closing select tag, to the first selected option. Singleline lets the dot span the line
        // breaks between options.
        var chosen = Regex.Match(form, $"name=\"{Regex.Escape(select)}\"[^>]*>(?:(?!</select>).)*?<option selected=\"selected\" value=\"([^\"]+)\"", RegexOptions.Singleline);
        Assert.True(chosen.Success, $"{select} preselects nothing");
        fields.Add(KeyValuePair.Create(select, chosen.Groups[1].Value));
        // A list keeps repeated names, which a form may post more than once.
        return fields;
    }

    [Fact]
    public async Task A_recurring_campaign_keeps_the_frequency_and_reach_its_page_chose()
    {
        using var portal = new PortalFactory();
        var owner = await portal.CreateOwnerAsync();
        var bakery = await CustomerAsync(portal, "Bakkerij Jansen");
        // OnlyApplicable=no asks the preview to list companies whether or not the template applies
        // to them.
        var page = $"/Admin/DocumentRequests/Campaign?Form.Preview=true&Form.Mode=recurring&Form.OnlyApplicable=no&Form.TemplateId={await TemplateAsync(portal, "vat-quarter")}";
        var preview = await owner.GetStringAsync(page);
        Assert.Contains("Bakkerij Jansen", preview);

        var fields = PostForm(preview, "Form.Frequency");
        // The preview passes that choice on as a hidden field, so the POST keeps the reach the
        // page chose.
        Assert.Contains(KeyValuePair.Create("Form.OnlyApplicable", "no"), fields);
        fields.Add(KeyValuePair.Create("companies", bakery.Id.ToString()));
        fields.Add(KeyValuePair.Create("Form.SendEmail", "false"));
        fields.Add(KeyValuePair.Create("__RequestVerificationToken", await PortalFactory.TokenAsync(owner, page)));
        Assert.Equal(HttpStatusCode.Redirect, (await owner.PostAsync("/Admin/DocumentRequests/Campaign", new FormUrlEncodedContent(fields))).StatusCode);
        // The schedule made for the company has the frequency the page preselected, Quarterly for
        // this template.
        Assert.Equal(ScheduleFrequency.Quarterly, await WithDbAsync(portal, db => db.DocumentRequestSchedules.Where(s => s.CustomerId == bakery.Id).Select(s => s.Frequency).SingleAsync()));
    }

    [Fact]
    public async Task A_client_uploads_a_file_of_their_own_from_My_documents_and_is_told_why_an_ID_picture_is_not_shown()
    {
        using var portal = new M365Portal();
        await portal.ConnectAsync();
        var customer = await CustomerAsync(portal, "Bakkerij Jansen");
        var (client, userId) = await ClientAsync(portal, customer.Id, "jan@klant.test");
        var page = await client.GetStringAsync("/Portal/MyDocuments");
        Assert.Contains("id=\"my-upload\"", page);
        // The page's upload script starts its uploads with private set.
        Assert.Contains("private: true", page);

        // What the page's script sends: the start with private set, then the file in one part.
        client.DefaultRequestHeaders.Add("RequestVerificationToken", await PortalFactory.TokenAsync(client, "/Portal/MyDocuments"));
        var content = "%PDF-1.4\n"u8.ToArray();
        // The @ prefix is needed because private is a C# keyword.
        var start = await (await client.PostAsJsonAsync("/api/uploads", new { fileName = "paspoort.pdf", size = content.Length, @private = true })).Content.ReadFromJsonAsync<JsonElement>();
        var id = start.GetProperty("id").GetGuid();
        // The file is smaller than one chunk, so a single PUT at offset 0 completes the upload.
        Assert.True((await (await client.PutAsync($"/api/uploads/{id}/chunks/0", new ByteArrayContent(content))).Content.ReadFromJsonAsync<JsonElement>()).GetProperty("completed").GetBoolean());
        var person = await WithDbAsync(portal, db => db.Users.Where(u => u.Id == userId).Select(u => u.PersonId).SingleAsync());
        // A private upload is tied to the uploader's own person through PrivatePersonId.
        Assert.Equal(person, await WithDbAsync(portal, db => db.Uploads.Where(u => u.FileName == "paspoort.pdf").Select(u => u.PrivatePersonId).SingleAsync()));

        // The ID check proposed for the client, with a BSN found that the worker could not black out.
        await WithDbAsync(portal, async db =>
        {
            // The upload is marked as an ID front with a BSN found, and an ID check proposes the
            // client's person for it.
            var upload = await db.Uploads.SingleAsync(u => u.FileName == "paspoort.pdf");
            (upload.IdSide, upload.BsnState, upload.BsnCheckedAt) = ("front", "found", DateTimeOffset.UtcNow);
            db.WwftIdDocuments.Add(new WwftIdDocument { Id = Guid.NewGuid(), CustomerId = customer.Id, UploadId = upload.Id, ProposedPersonId = person, FileName = upload.FileName, DocumentKind = "id-card", CreatedAt = DateTimeOffset.UtcNow });
            return await db.SaveChangesAsync();
        });
        // The page is HTML-decoded first, since the apostrophe in the message is encoded in the
        // markup.
        var shown = WebUtility.HtmlDecode(await client.GetStringAsync("/Portal/MyDocuments"));
        Assert.Contains("This picture holds a BSN that can't be blacked out right now, so it is not shown.", shown);
    }
}
