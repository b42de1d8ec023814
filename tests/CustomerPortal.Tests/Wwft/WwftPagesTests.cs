/*
 * Integration tests drive the WWFT admin pages through a test portal as an owner and check the
 * HTML they return. Each test seeds a company and person with the WwftJobTests helpers, changes
 * stored rows through a scoped AppDbContext where needed, then posts to or fetches a page. The
 * tests check taking over a single differing field from the ID document, the state markers on the
 * file page, and the ID document page embedding the recognised upload's picture.
 */
using System.Net;
using CustomerPortal.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace CustomerPortal.Tests.Wwft;

/// <summary>What the WWFT pages show and offer beyond the file's form: the take-over of one differing field, the dossier's state
/// and the review settings.</summary>
public class WwftPagesTests
{
    [Fact]
    public async Task A_field_that_differed_is_taken_over_from_the_id_document_one_at_a_time()
    {
        using var portal = new PortalFactory();
        var (company, person) = await WwftJobTests.SeedAsync(portal, "Bakkerij Jansen BV");
        var owner = await portal.CreateOwnerAsync();
        var id = await WwftJobTests.ProposedIdDocumentAsync(portal, company, person, noBirthDate: true);
        using var scope = portal.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
        (await db.Persons.SingleAsync(p => p.Id == person)).Nationality = "BE";
        await db.SaveChangesAsync();
        var page = $"/Admin/Wwft/IdDocument/{id}";
        // The TakeOverFromId handler is posted with no fields before the field-by-field take-over
        // is checked.
        await PortalFactory.PostFormAsync(owner, page, new Dictionary<string, string>(), "TakeOverFromId");

        var shown = await owner.GetStringAsync(page);
        // The page is expected to offer a take-over button for nationality alone, beside the
        // record's current BE value.
        Assert.Contains("name=\"field\" value=\"nationality\"", shown);
        Assert.Contains("<td>BE</td>", shown);
        var taken = await PortalFactory.PostFormAsync(owner, page, new Dictionary<string, string> { ["field"] = "nationality", ["returnUrl"] = page }, "TakeOver");
        // After the take-over the response redirects to the posted returnUrl, here the same page.
        Assert.Equal(page, PortalFactory.Location(taken));
        Assert.Equal("NL", (await db.Persons.AsNoTracking().SingleAsync(p => p.Id == person)).Nationality);
        // Once the field matches, the page offers no field to take over.
        Assert.DoesNotContain("name=\"field\"", await owner.GetStringAsync(page));
    }

    [Fact]
    public async Task The_file_shows_the_dossiers_state_and_when_the_client_is_asked_before_the_review()
    {
        using var portal = new PortalFactory();
        var (company, person) = await WwftJobTests.SeedAsync(portal, "Bakkerij Jansen BV");
        var owner = await WwftJobTests.CompletedFileAsync(portal, company, person);

        var shown = await owner.GetStringAsync($"/Admin/Wwft/File/{company}");
        // For this completed file the page is expected to mark the dossier state as NotConfigured,
        // flag asking the client before the review, and include the verifications section.
        Assert.Contains("data-dossier=\"NotConfigured\"", shown);
        Assert.Contains("data-asks-before-review", shown);
        Assert.Contains("id=\"verifications\"", shown);
    }

    [Fact]
    public async Task The_id_document_is_checked_beside_its_picture()
    {
        using var portal = new PortalFactory();
        var (company, person) = await WwftJobTests.SeedAsync(portal, "Bakkerij Jansen BV");
        var owner = await portal.CreateOwnerAsync();
        var id = await WwftJobTests.ProposedIdDocumentAsync(portal, company, person);
        var recognition = Guid.NewGuid();
        // The scope is disposed before the page is fetched, so the seeded rows are saved and no
        // tracked state lingers.
        using (var scope = portal.Services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
            var now = DateTimeOffset.UtcNow;
            // A completed session, its upload and a finished one-page recognition are seeded, and
            // the ID document is then linked to that upload.
            var session = new UploadSession { Id = Guid.NewGuid(), CustomerId = company, UserId = Guid.NewGuid(), FileName = "paspoort.jpg",
                DeclaredSize = 1, BytesReceived = 1, Status = UploadStatus.Completed, ExpiresAt = now, CreatedAt = now, LastActivityAt = now };
            var upload = new Upload { Id = Guid.NewGuid(), CustomerId = company, UserId = session.UserId, FileName = "paspoort.jpg",
                SizeBytes = 1, SharePointItemId = "item-1", UploadSessionId = session.Id, CompletedAt = now };
            db.AddRange(session, upload, new DocumentRecognition { Id = recognition, UploadId = upload.Id, CustomerId = company, FileName = upload.FileName,
                Status = RecognitionStatus.Done, QueuedAt = now, NextAttemptAt = now, FinishedAt = now, Pages = 1 });
            (await db.WwftIdDocuments.SingleAsync(d => d.Id == id)).UploadId = upload.Id;
            await db.SaveChangesAsync();
        }

        // The ampersands appear HTML-encoded, and the picture link points at page 1 of the
        // recognition with turn 0.
        Assert.Contains($"src=\"/Admin/Recognition/File/{recognition}?pageNumber=1&amp;turn=0&amp;handler=Picture\"", await owner.GetStringAsync($"/Admin/Wwft/IdDocument/{id}"));
    }
}
