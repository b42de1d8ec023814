/*
 * Finds an existing person for an onboarding by trying, in order, explicit ids, the customer's
 * earliest active contact user, then the customer's earliest-created person, all without tracking.
 */
using CustomerPortal.Data;
using Microsoft.EntityFrameworkCore;

namespace CustomerPortal.Services.Onboarding;

public partial class OnboardingService
{
    public async Task<CustomerPortal.Data.Person?> FindExistingPersonAsync(ClientOnboarding o, Guid? accountPersonId, CancellationToken ct)
    {
        // The account person id is tried before the contact person id; null ids are skipped, and
        // ids without a row fall through.
        foreach (var pid in new[] { accountPersonId, o.ContactPersonId })
            if (pid is { } g)
            {
                var p = await db.Persons.AsNoTracking().SingleOrDefaultAsync(p => p.Id == g, ct);
                if (p is not null)
                {
                    return p;
                }
            }

        // Contact users are filtered as of today's UTC date; if none is active with a person, this
        // branch is skipped.
        if (await db.ContactUsers(o.CustomerId, DateOnly.FromDateTime(clock.GetUtcNow().UtcDateTime))
                .AsNoTracking().Where(u => u.PersonId != null && u.IsActive)
                .OrderBy(u => u.CreatedAt).Select(u => u.PersonId).FirstOrDefaultAsync(ct) is { } uid)
        {
            return await db.Persons.AsNoTracking().SingleOrDefaultAsync(p => p.Id == uid, ct);
        }

        return await db.Persons.AsNoTracking().Where(p => p.ClientCustomerId == o.CustomerId).OrderBy(p => p.CreatedAt).FirstOrDefaultAsync(ct);
    }
}
