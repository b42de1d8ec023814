/*
 * Rates the portal's active Microsoft 365 certificate as stored in the database. RunAsync reads
 * the NotAfter of the first active credential row, and the static Evaluate rates it against the
 * context's time through ExpiryRule. No active row gives Unknown and an Ok expiry level gives Ok.
 * Any other level gives Warning or Critical, with steps to create, test and activate a new
 * certificate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CustomerPortal.Data;
using CustomerPortal.Services.Expiry;
using Microsoft.EntityFrameworkCore;

namespace CustomerPortal.Services.Security.Checks;

/// <summary>
/// The portal's own Microsoft 365 certificate (the active row in GraphCredential). No active
/// certificate means Graph is not connected yet, which is a different situation from an
/// expiring certificate.
/// </summary>
public sealed class Microsoft365CertificateCheck : ISecurityCheck
{
    private readonly AppDbContext _db;

    public const string Key = "m365-certificate";
    private const string Title = "Microsoft 365 certificate";

    public Microsoft365CertificateCheck(AppDbContext db) => _db = db;

    public async Task<IReadOnlyList<SecurityCheckResult>> RunAsync(
        SecurityCheckContext context,
        CancellationToken ct)
    {
        // Casting to a nullable DateTimeOffset makes FirstOrDefaultAsync return null when no row
        // is active, instead of a default DateTimeOffset that would rate as long expired. The row
        // is only read, so it is not tracked.
        DateTimeOffset? notAfter = await _db.GraphCredentials
            .AsNoTracking()
            .Where(c => c.Status == GraphCredentialStatus.Active)
            .Select(c => (DateTimeOffset?)c.NotAfter)
            .FirstOrDefaultAsync(ct);
        return [Evaluate(notAfter, context.Now)];
    }

    public static SecurityCheckResult Evaluate(DateTimeOffset? notAfter, DateTimeOffset now)
    {
        if (notAfter is not { } expires)
        {
            return new SecurityCheckResult(Key, SecurityGroup.Connections, Title, SecurityLevel.Unknown, "Can't be determined: Microsoft 365 is not connected (no active certificate).");
        }
        // days is rounded down and only appears in the text; the level comes from ExpiryRule.Level
        // called with 60.
        int days = (int)Math.Floor((expires - now).TotalDays);
        // Only a Warning from the second call maps to Warning; every other non-Ok level maps to
        // Critical. Within a non-Ok result, the expired text is chosen when expires is at or
        // before now.
        return ExpiryRule.Level(expires, now, 60) == ExpiryLevel.Ok
            ? new SecurityCheckResult(Key, SecurityGroup.Connections, Title, SecurityLevel.Ok, new SecurityText("The portal's Microsoft 365 certificate is valid until {0} ({1} days).", CheckHelpers.Day(expires), CheckHelpers.Number(days)))
            : new SecurityCheckResult(Key, SecurityGroup.Connections, Title, ExpiryRule.Level(expires, now, 60) == ExpiryLevel.Warning ? SecurityLevel.Warning : SecurityLevel.Critical, expires <= now
                ? new SecurityText("The portal's Microsoft 365 certificate expired on {0}: uploads and emails have stopped.", CheckHelpers.Day(expires))
                : new SecurityText("The portal's Microsoft 365 certificate expires on {0} ({1} days). Then uploads and emails stop.", CheckHelpers.Day(expires), CheckHelpers.Number(days)))
            {
                Steps = [
                    "Settings > Microsoft 365 > Create a new certificate.",
                    "Download the setup script there and have it run by a Microsoft 365 administrator; it adds the new certificate to the app.",
                    "Select Test, then Activate. The old certificate keeps working until then.",
                ],
                Page = "/Admin/Microsoft365/Index",
                PageLabel = "Settings > Microsoft 365",
            };
    }
}
