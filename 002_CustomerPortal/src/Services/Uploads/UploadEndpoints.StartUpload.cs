using CustomerPortal.Data;
using Microsoft.EntityFrameworkCore;

namespace CustomerPortal.Services.Uploads;

public static partial class UploadEndpoints
{
    /// <summary>
    /// Starts or resumes an upload. A stakeholder's file is theirs: for their request it is linked
    /// to it, otherwise it goes to their own folder. <see cref="StartRequest.Private"/> asks for the
    /// signed-in person's own folder.
    /// </summary>
    private static async Task<IResult> StartUpload(
        StartRequest body, HttpContext http, UploadService uploads, AppDbContext db)
    {
        var customer = UploadCustomer(http);
        var userId = UserId(http);
        Guid? stakeholder = http.Items.TryGetValue(StakeholderPersonKey, out var item) ? (Guid)item! : null;

        Person? privateFor = null;
        Guid? personId = null;
        if (stakeholder is { } person && body.RequestId is not null && !body.Private)
        {
            personId = person;
        }
        else if (stakeholder is not null || body.Private)
        {
            var ownId = stakeholder ?? await db.Users.AsNoTracking().Where(u => u.Id == userId)
                .Select(u => u.PersonId).SingleOrDefaultAsync(http.RequestAborted);
            privateFor = ownId is null ? null : await db.Persons.AsNoTracking()
                .SingleOrDefaultAsync(p => p.Id == ownId, http.RequestAborted);
            if (privateFor is null)
                return Results.Json(
                    new { error = Localizer(http)["Your account can't upload files."].Value, code = "no_person" },
                    statusCode: 403);
        }

        var start = await uploads.StartAsync(customer, userId, body.FileName, body.Size, http.RequestAborted,
            requestId: body.RequestId, noteId: body.NoteId, privateFor: privateFor,
            contentSha256: body.Sha256, personId: personId);
        return Results.Ok(new { start.Id, start.FileName, start.Size, start.Received, start.ChunkSize });
    }
}
