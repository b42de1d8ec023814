/*
 * Reports on the KVK Dataservice certificates known to the expiry watch as one result, decided by
 * the certificate with the earliest NotAfter. RunAsync returns an empty list when the watch knows
 * no certificates, so nothing is shown for this check then. Evaluate maps that certificate's level
 * to a security level. An Ok result only names the date and day count. Warning and Critical texts
 * and steps differ by whether the certificate is KVK's or the portal's own.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CustomerPortal.Pages.Admin.KvkDataservice;
using CustomerPortal.Services.Expiry;

namespace CustomerPortal.Services.Security.Checks;

/// <summary>
/// The TLS certificate we present to KVK, and KVK's own certificates. The one that
/// expires first decides the level.
/// </summary>
public sealed class KvkDataserviceCertificateCheck : ISecurityCheck
{
    private readonly ExpiryWatch _expiry;

    public const string Key = "kvk-dataservice-certificates";
    private const string Title = "KVK Dataservice certificates";

    public KvkDataserviceCertificateCheck(ExpiryWatch expiry) => _expiry = expiry;

    public async Task<IReadOnlyList<SecurityCheckResult>> RunAsync(
        SecurityCheckContext context,
        CancellationToken ct)
    {
        var all = await _expiry.KvkDataserviceCertificatesAsync(ct);
        // Evaluate depends on a non-empty list, because it takes the earliest certificate without
        // checking for none.
        return all.Count == 0 ? [] : [Evaluate(all, context.Now)];
    }

    public static SecurityCheckResult Evaluate(IReadOnlyList<KvkCertificateDue> all, DateTimeOffset now)
    {
        KvkCertificateDue nearest = all.MinBy(d => d.NotAfter)!;
        // Days are rounded down, so a certificate ending two and a half days from now reads as 2
        // days.
        int days = (int)Math.Floor((nearest.NotAfter - now).TotalDays);
        // LevelAt returns a string. "danger" maps to Critical, "warning" maps to Warning, and any
        // other string maps to Ok.
        SecurityLevel level = nearest.LevelAt(now) switch
        {
            "danger" => SecurityLevel.Critical,
            "warning" => SecurityLevel.Warning,
            _ => SecurityLevel.Ok,
        };
        if (level == SecurityLevel.Ok)
        {
            return new SecurityCheckResult(Key, SecurityGroup.Connections, Title, SecurityLevel.Ok,
                new SecurityText("The KVK Dataservice certificates are valid until {0} or later ({1} days).", CheckHelpers.Day(nearest.NotAfter), CheckHelpers.Number(days)));
        }

        // The environment is turned into a display name by the KVK Dataservice page model's helper
        // and passed as a key list of one.
        string environment = IndexModel.EnvironmentName(nearest.Environment);
        SecurityText text = nearest.IsKvks
            ? (nearest.NotAfter <= now
                ? new SecurityText("KVK's certificate {0} for the KVK Dataservice ({1}) expired on {2}.", nearest.Name, SecurityText.Keys([environment]), CheckHelpers.Day(nearest.NotAfter))
                : new SecurityText("KVK's certificate {0} for the KVK Dataservice ({1}) expires on {2} ({3} days).", nearest.Name, SecurityText.Keys([environment]), CheckHelpers.Day(nearest.NotAfter), CheckHelpers.Number(days)))
            : (nearest.NotAfter <= now
                ? new SecurityText("Your certificate for the KVK Dataservice ({0}) expired on {1}: KVK refuses requests.", SecurityText.Keys([environment]), CheckHelpers.Day(nearest.NotAfter))
                : new SecurityText("Your certificate for the KVK Dataservice ({0}) expires on {1} ({2} days). Then KVK refuses requests.", SecurityText.Keys([environment]), CheckHelpers.Day(nearest.NotAfter), CheckHelpers.Number(days)));
        // The steps depend only on whose certificate it is. For the portal's own certificate, a
        // new one is ordered and its public key sent to KVK. For KVK's certificate, the new files
        // are uploaded.
        SecurityCheckResult result = new(Key, SecurityGroup.Connections, Title, level, text)
        {
            Steps = !nearest.IsKvks
                ? ["Order a new PKIoverheid certificate (RSA 4096, no wildcard) at your certificate provider; this often takes one to two weeks.",
                   "Choose it under Integrations > KVK Dataservice, download its public key there and send the .txt to KVK (KVK needs 2 to 5 working days)."]
                : ["KVK will replace its certificate soon. Download the new certificates (the ZIP files) on KVK's page and upload them under Integrations > KVK Dataservice."],
            Page = "/Admin/KvkDataservice/Index",
            PageLabel = "Integrations > KVK Dataservice",
            MoreHref = "https://www.kvk.nl/producten-bestellen/kvk-dataservice-aansluiten-bedrijf/",
        };
        return result;
    }
}
