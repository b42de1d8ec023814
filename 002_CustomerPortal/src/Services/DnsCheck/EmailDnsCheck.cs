/*
 * Builds a report on whether the sender mailbox's domain has the SPF, DKIM, DMARC and MX records
 * Microsoft 365 mail needs, and whether the portal's host name resolves. RunAsync gets the domain
 * from the stored sender mailbox and the host from the configured public base URL. Where either is
 * missing, or the domain is an onmicrosoft.com one, it adds a single Info finding instead of
 * running checks. Each check method returns a result with an empty title; Safe sets the localized
 * title and turns a DnsLookupException into a Warning finding. Suggest shapes the record a user
 * should add, with its host relative to the domain.
 */
using System.Text.RegularExpressions;
using CustomerPortal.Services.M365;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Options;

namespace CustomerPortal.Services.DnsCheck;

/// <summary>
/// Checks whether the sender domain's DNS records let Microsoft 365 send
/// the portal's email from that domain: the SPF record, the DKIM records
/// and the DMARC record are the ones that decide whether Hotmail, Gmail
/// and Yahoo put those emails in the inbox or in spam.
///
/// DKIM signing itself cannot be seen in DNS: Microsoft turns it on in the
/// Defender portal (<see href="https://security.microsoft.com/authentication?viewid=DKIM" />),
/// and the page behind that link shows <c>Valid</c> and <c>Enabled</c>
/// per domain. The DKIM check below still points there.
/// </summary>
public partial class EmailDnsCheck(
    IDnsLookup dns,
    MicrosoftSettingsStore microsoft,
    IOptions<PortalOptions> portal,
    TimeProvider clock,
    IStringLocalizer<SharedResource> L)
{
    /// <summary>The SPF include of Exchange Online Protection.</summary>
    public const string MicrosoftSpfInclude = "include:spf.protection.outlook.com";

    private const string SpfDocs =
        "https://learn.microsoft.com/defender-office-365/email-authentication-spf-configure";
    private const string DkimDocs =
        "https://learn.microsoft.com/defender-office-365/email-authentication-dkim-configure";
    private const string DmarcDocs =
        "https://learn.microsoft.com/defender-office-365/email-authentication-dmarc-configure";
    /// <summary>
    /// Every DKIM result links here, because whether signing is switched on can't be read from DNS.
    /// </summary>
    private const string DkimPortal = "https://security.microsoft.com/authentication?viewid=DKIM";

    public async Task<DnsCheckReport> RunAsync(CancellationToken ct = default)
    {
        var settings = await microsoft.GetAsync(ct);
        var sender = settings.SenderMailbox;
        // LastIndexOf takes the text after the final '@'. Requiring at > 0 means an address with
        // nothing before its '@' gives no domain.
        var at = sender?.LastIndexOf('@') ?? -1;
        var senderDomain = at > 0 ? sender![(at + 1)..].Trim().ToLowerInvariant() : null;
        // IdnHost gives the ASCII (punycode) form of an internationalized host name. A missing or
        // relative URL leaves portalHost null, which triggers the Info finding below.
        var portalHost = Uri.TryCreate(portal.Value.PublicBaseUrl, UriKind.Absolute, out var uri)
            ? uri.IdnHost.ToLowerInvariant()
            : null;

        var results = new List<DnsCheckResult>();

        if (senderDomain is null)
        {
            results.Add(new DnsCheckResult(L["Email"], DnsCheckStatus.Info,
                L["No sender mailbox is set yet, so there is no email domain to check."], [],
                L["Enter the sender mailbox under Settings > Microsoft 365 (owners), then check again."]));
        }
        else if (senderDomain.EndsWith(".onmicrosoft.com", StringComparison.Ordinal))
        {
            // Domains under onmicrosoft.com skip all four record checks, since Microsoft controls
            // their DNS.
            results.Add(new DnsCheckResult(L["Email"], DnsCheckStatus.Info,
                L["The sender uses {0}, a domain Microsoft manages: SPF and DKIM are set up by Microsoft.", senderDomain], [],
                L["For better delivery, send from a mailbox on your own domain and set up its DNS records."]));
        }
        else
        {
            // The four lookups run concurrently. WhenAll returns results in argument order, so the
            // page always lists SPF, DKIM, DMARC, MX whatever finishes first. Safe keeps a lookup
            // failure from faulting the whole batch.
            var checks = await Task.WhenAll(
                Safe(L["SPF (who may send for {0})", senderDomain], () => SpfAsync(senderDomain, ct)),
                Safe(L["DKIM (signature on every email)"], () => DkimAsync(senderDomain, ct)),
                Safe(L["DMARC (what receivers do with failing email)"], () => DmarcAsync(senderDomain, sender!, ct)),
                Safe(L["MX (where replies go)"], () => MxAsync(senderDomain, ct)));
            results.AddRange(checks);
        }

        if (portalHost is null)
        {
            results.Add(new DnsCheckResult(L["Portal address"], DnsCheckStatus.Info,
                L["The public address of the portal is not set, so it can't be checked."], [],
                L["Run Setup again and enter the public address, for example https://upload.yourcompany.com."]));
        }
        else
        {
            // The portal check starts only after the email checks have finished.
            results.Add(await Safe(L["Portal address ({0})", portalHost],
                () => PortalAddressAsync(portalHost, ct)));
        }

        // The report keeps senderDomain and portalHost as null when they could not be derived, and
        // it is stamped with the injected clock's time.
        return new DnsCheckReport(senderDomain, portalHost, dns.Servers, clock.GetUtcNow(), results);
    }

    /// <summary>A check that could not be made is itself a finding, never a crashed page.</summary>
    private async Task<DnsCheckResult> Safe(string title, Func<Task<DnsCheckResult>> check)
    {
        try
        {
            // `with` replaces the empty title each check method sets. Only DnsLookupException is
            // caught, so cancellation and any other exception still reach the caller.
            return await check() with { Title = title };
        }
        catch (DnsLookupException ex)
        {
            return new DnsCheckResult(title, DnsCheckStatus.Warning,
                L["This could not be checked: {0}", ex.Message], [],
                L["Check that this PC can reach the internet, then check again."]);
        }
    }

    private async Task<DnsCheckResult> SpfAsync(string domain, CancellationToken ct)
    {
        // Only TXT records starting with "v=spf1", compared case-insensitively, count. Other TXT
        // values on the apex, such as verification strings, are ignored.
        var records = (await dns.TxtAsync(domain, ct))
            .Where(t => t.StartsWith("v=spf1", StringComparison.OrdinalIgnoreCase))
            .ToList();

        if (records.Count == 0)
        {
            // Name equals domain here, so Suggest shows the host as "@".
            return new DnsCheckResult("", DnsCheckStatus.Problem,
                L["There is no SPF record, so receiving mail servers can't tell that Microsoft 365 may send email for your domain. Hotmail and Gmail then often put the email in spam or refuse it."], [],
                L["Add this TXT record at your DNS provider. If other services also send email for your domain (a website, a newsletter), add their include as well; there may be only one SPF record."],
                Suggest("TXT", domain, domain, "v=spf1 " + MicrosoftSpfInclude + " -all"), SpfDocs);
        }

        // Two or more SPF records count as a Problem. No suggestion is built, since merging them
        // needs the user's own includes.
        if (records.Count > 1)
        {
            return new DnsCheckResult("", DnsCheckStatus.Problem,
                L["There are {0} SPF records. Mail servers then treat SPF as failed for all of them.", records.Count],
                records,
                L["Merge them into one record that includes {0}, and delete the others.", MicrosoftSpfInclude],
                null, SpfDocs);
        }

        var record = records[0];
        // Terms are split on single spaces, dropping empty entries, so runs of spaces don't
        // produce blank terms.
        var terms = record.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var hasMicrosoft = terms.Any(t => t.Equals(MicrosoftSpfInclude, StringComparison.OrdinalIgnoreCase));
        // The length limit of 4 picks the qualifier term ("all", "-all", "~all", "+all" or "?all")
        // rather than a longer term that happens to end in "all". The last such term wins.
        var all = terms.LastOrDefault(t => t.EndsWith("all", StringComparison.OrdinalIgnoreCase) && t.Length <= 4);

        if (!hasMicrosoft)
        {
            // Example: "v=spf1 include:other.example -all" becomes "v=spf1 include:other.example
            // include:spf.protection.outlook.com -all". With no all term, the include is appended
            // at the end.
            var fixedRecord = all is null
                ? record + " " + MicrosoftSpfInclude
                : record.Replace(all, MicrosoftSpfInclude + " " + all, StringComparison.Ordinal);

            return new DnsCheckResult("", DnsCheckStatus.Problem,
                L["The SPF record doesn't include Microsoft 365, so the portal's emails fail the SPF check."],
                [record],
                L["Change the SPF record to this (the same record, with Microsoft 365 added):"],
                Suggest("TXT", domain, domain, fixedRecord), SpfDocs);
        }

        // Reached only when the Microsoft include is present. A "?all" or bare "all", or no all
        // term at all, falls to the Warning case. There the all term is swapped for "-all", or
        // "-all" is appended when there was none.
        return all switch
        {
            "-all" or "~all" => new DnsCheckResult("", DnsCheckStatus.Ok,
                L["Microsoft 365 may send email for your domain, and others may not."], [record]),
            "+all" => new DnsCheckResult("", DnsCheckStatus.Problem,
                L["The record ends in +all: it allows every server in the world to send as your domain."], [record],
                L["Replace +all with -all."],
                Suggest("TXT", domain, domain, record.Replace("+all", "-all", StringComparison.Ordinal)), SpfDocs),
            _ => new DnsCheckResult("", DnsCheckStatus.Warning,
                L["Microsoft 365 is included, but the record doesn't end in -all or ~all, so it doesn't say what to do with other senders."],
                [record],
                L["End the record with -all."],
                Suggest("TXT", domain, domain, (all is not null
                    ? record.Replace(all, "-all", StringComparison.Ordinal)
                    : record + " -all")), SpfDocs),
        };
    }

    /// <summary>
    /// Probes the two selector names under _domainkey. For each one it counts a CNAME answer and,
    /// separately, any TXT answer carrying a non-empty key. Only the CNAME targets are listed as
    /// found records.
    /// </summary>
    private async Task<DnsCheckResult> DkimAsync(string domain, CancellationToken ct)
    {
        var found = new List<string>();
        var selectorsWithKey = 0;
        var cnames = 0;

        foreach (var selector in new[] { "selector1", "selector2" })
        {
            var name = selector + "._domainkey." + domain;
            var target = (await dns.CnameAsync(name, ct)).FirstOrDefault();
            if (target is not null)
            {
                cnames++;
                found.Add(name + " -> " + target);
            }

            // Any TXT string on the name can supply the key; HasDkimKey decides.
            if ((await dns.TxtAsync(name, ct)).Any(HasDkimKey))
            {
                selectorsWithKey++;
            }
        }

        // A key on either selector is enough for Ok, even if the other selector has none.
        if (selectorsWithKey > 0)
        {
            return new DnsCheckResult("", DnsCheckStatus.Ok,
                L["The DKIM keys are published. DNS can't show whether signing is switched on in Microsoft 365; the Microsoft Defender page below shows it as \"Valid\" and \"Enabled\"."],
                found, null, null, DkimPortal);
        }

        // CNAMEs without a published key mean the records exist but signing was not enabled.
        if (cnames > 0)
        {
            return new DnsCheckResult("", DnsCheckStatus.Warning,
                L["The DKIM records point to Microsoft 365, but Microsoft doesn't publish the key yet. That usually means DKIM signing isn't switched on for this domain."],
                found,
                L["Open Microsoft Defender > Email authentication settings > DKIM (link below), select your domain and switch on \"Sign messages for this domain with DKIM signatures\"."],
                null, DkimPortal);
        }

        return new DnsCheckResult("", DnsCheckStatus.Problem,
            L["There are no DKIM records for Microsoft 365, so the portal's emails are not signed. Hotmail and Gmail trust unsigned email a lot less."], [],
            L["Open Microsoft Defender > Email authentication settings > DKIM (link below) and select your domain. It shows two CNAME records (selector1._domainkey and selector2._domainkey) with values made for your tenant. Add both at your DNS provider, wait until they are visible here, then switch on signing on the same page."],
            null, DkimPortal);
    }

    private static bool HasDkimKey(string txt)
    {
        // In DKIM an empty p= value marks a revoked key, so a match with an empty group is not
        // counted as a key.
        var match = DkimKey().Match(txt);
        return match.Success && match.Groups[1].Value.Length > 0;
    }

    private async Task<DnsCheckResult> DmarcAsync(string domain, string sender, CancellationToken ct)
    {
        // DMARC lives under the _dmarc label of the sender domain, not on the domain itself.
        var name = "_dmarc." + domain;
        var records = (await dns.TxtAsync(name, ct))
            .Where(t => t.StartsWith("v=DMARC1", StringComparison.OrdinalIgnoreCase))
            .ToList();

        if (records.Count == 0)
        {
            // The suggested rua tag sends aggregate reports to the sender mailbox itself.
            return new DnsCheckResult("", DnsCheckStatus.Problem,
                L["There is no DMARC record. Outlook.com (Hotmail), Gmail and Yahoo expect one, and without it their spam filters trust your email less."], [],
                L["Add this TXT record. It starts in monitoring mode (p=none) and sends daily reports to the sender mailbox. Once SPF and DKIM are fine for a few weeks, change p=none to p=quarantine."],
                Suggest("TXT", name, domain, "v=DMARC1; p=none; rua=mailto:" + sender), DmarcDocs);
        }

        if (records.Count > 1)
        {
            return new DnsCheckResult("", DnsCheckStatus.Problem,
                L["There are {0} DMARC records; receivers then ignore DMARC.", records.Count], records,
                L["Keep one DMARC record and delete the others."], null, DmarcDocs);
        }

        var record = records[0];
        // Example: "v=DMARC1; p=Reject; rua=…" captures "Reject", which is lowered to "reject" and
        // gives Ok. No match leaves the policy as "", which gives the Warning case.
        var match = DmarcPolicy().Match(record);
        var policy = match.Success ? match.Groups[1].Value.ToLowerInvariant() : "";

        return policy switch
        {
            "quarantine" or "reject" => new DnsCheckResult("", DnsCheckStatus.Ok,
                L["DMARC is set up with policy {0}.", policy], [record]),
            "none" => new DnsCheckResult("", DnsCheckStatus.Info,
                L["DMARC is set up in monitoring mode (p=none). That's a good start and enough for delivery. Once SPF and DKIM are fine for a few weeks, change p=none to p=quarantine for better protection against people faking your domain."],
                [record], null, null, DmarcDocs),
            _ => new DnsCheckResult("", DnsCheckStatus.Warning,
                L["The DMARC record has no valid policy (p=none, p=quarantine or p=reject)."], [record],
                L["Add a policy, for example:"],
                Suggest("TXT", name, domain, "v=DMARC1; p=none; rua=mailto:" + sender), DmarcDocs),
        };
    }

    private async Task<DnsCheckResult> MxAsync(string domain, CancellationToken ct)
    {
        // An empty MX list gives a Warning, not a Problem, because sending still works without
        // one.
        var mx = await dns.MxAsync(domain, ct);
        if (mx.Count == 0)
        {
            return new DnsCheckResult("", DnsCheckStatus.Warning,
                L["Your domain has no MX record, so it can't receive email: replies to the portal's emails bounce, and some spam filters distrust domains that can't receive mail."], [],
                L["In the Microsoft 365 admin center, open Settings > Domains > your domain > DNS records; it shows the MX record to add."]);
        }

        // The check passes if any MX host ends with the Exchange Online Protection suffix,
        // compared case-insensitively. Other hosts alongside it are allowed.
        return mx.Any(m => m.EndsWith(".mail.protection.outlook.com", StringComparison.OrdinalIgnoreCase))
            ? new DnsCheckResult("", DnsCheckStatus.Ok, L["Incoming email goes to Microsoft 365."], mx)
            : new DnsCheckResult("", DnsCheckStatus.Info,
                L["Incoming email for your domain goes to another mail service. That's fine if it's intended."], mx);
    }

    private async Task<DnsCheckResult> PortalAddressAsync(string host, CancellationToken ct)
    {
        // The A and AAAA lookups run one after the other. Each address is prefixed with its record
        // type for display.
        var v4 = await dns.AddressesAsync(host, ipv6: false, ct);
        var v6 = await dns.AddressesAsync(host, ipv6: true, ct);
        var addresses = v4.Select(a => "A " + a).Concat(v6.Select(a => "AAAA " + a)).ToList();

        if (v4.Count == 0 && v6.Count == 0)
        {
            return new DnsCheckResult("", DnsCheckStatus.Problem,
                L["{0} doesn't exist in DNS yet, so customers can't open the portal.", host], addresses,
                L["At your DNS provider, add an A record named {0} with your internet connection's public IP address (shown on your router's status page).", HostPart(host)]);
        }

        // Any AAAA address gives a Warning, even when A records also exist.
        if (v6.Count > 0)
        {
            return new DnsCheckResult("", DnsCheckStatus.Warning,
                L["{0} also has an IPv6 (AAAA) address. Browsers and Let's Encrypt prefer IPv6, so if your router doesn't pass IPv6 traffic on to the proxy, some visitors get no page and certificates can't be renewed.", host],
                addresses,
                L["If you haven't set up IPv6 forwarding on purpose, delete the AAAA record at your DNS provider."]);
        }

        // Only the IPv4 addresses appear in the message, since the IPv6 case has already returned.
        return new DnsCheckResult("", DnsCheckStatus.Ok,
            L["{0} points to {1}. That should be your internet connection's public IP address.", host, string.Join(", ", v4)],
            addresses);
    }

    /// <summary>
    /// The host is made relative to the domain. For example, "example.com" gives "@", and
    /// "_dmarc.example.com" gives "_dmarc". Any other name is shown in full. The compare is
    /// ordinal, which works because the domain was lowercased earlier.
    /// </summary>
    private static DnsRecordSuggestion Suggest(string type, string name, string domain, string value) => new(
        Type: type,
        Name: name,
        Host: name == domain ? "@" : name.EndsWith("." + domain, StringComparison.Ordinal)
            ? name[..^(domain.Length + 1)] : name,
        Value: value);

    /// <summary>What to show instead of the full host name: the part under the domain.</summary>
    private string HostPart(string host)
    {
        // A host with at most one dot is treated as the zone apex. For example,
        // "upload.example.com" becomes "upload (in example.com)", split at the first dot.
        if (host.Count(c => c == '.') <= 1)
        {
            return "@";
        }

        var dot = host.IndexOf('.', StringComparison.Ordinal);
        return L["{0} (in {1})", host[..dot], host[(dot + 1)..]];
    }

    /// <summary>
    /// Finds a p= tag at the start or after a ';'. It captures up to the next ';' or whitespace,
    /// and the capture may be empty.
    /// </summary>
    [GeneratedRegex(@"(?:^|;)\s*p=([^;\s]*)", RegexOptions.IgnoreCase)]
    private static partial Regex DkimKey();

    /// <summary>
    /// Captures word characters after a p= tag at the start or after ';'. Because a letter precedes
    /// the p in "sp=", that tag is not matched. A p= with no value does not match at all.
    /// </summary>
    [GeneratedRegex(@"(?:^|;)\s*p=(\w+)", RegexOptions.IgnoreCase)]
    private static partial Regex DmarcPolicy();
}
