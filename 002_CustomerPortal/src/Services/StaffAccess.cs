using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Security.Claims;
using CustomerPortal.Data;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Primitives;
using CustomerPortal.Services.Branding;
using CustomerPortal.Services.Localization;

namespace CustomerPortal.Services;

// This file answers two questions about staff sign-in.
//
// • Microsoft only. When this is switched on, staff sign in with their Microsoft 365 account.
//   The one exception is a local owner account marked as break-glass. That account is only
//   let through where the admin networks allow it.
// • Admin networks. When this is switched on, an administrator signing in from outside the
//   list is refused.
//
// Deciding changes nothing. It answers for one address each time it is asked.
public class StaffAccess(
    AppDbContext db,
    StaffAccessCache cache,
    UserManager<AppUser> users,
    AuditLog audit,
    BrandingCache branding,
    LanguageSettings languages,
    IStringLocalizer<SharedResource> L,
    IOptions<PortalOptions> portal,
    TimeProvider clock)
{
    public const string MicrosoftOnlyKey = "Security:StaffMicrosoftOnly";
    public const string BreakGlassKey = "Security:BreakGlassUserId";
    public const string NetworksOnKey = "Security:AdminNetworksOn";
    public const string NetworksKey = "Security:AdminNetworks";

    public const string MicrosoftOnlyChangedEvent = "security.microsoft_only_changed";
    public const string NetworksChangedEvent = "security.admin_networks_changed";
    public const string BreakGlassSignInEvent = "signin.break_glass";
    public const string LocalSessionEndedEvent = "signin.local_staff_session_ended";

    public const string MicrosoftOnlyMessage =
        "Staff sign in with Microsoft 365. Use Sign in with Microsoft below.";
    public const string NotAvailableTitle = "Not available from this network";
    public const string ConnectionAddressItem = "portal.connection-address";

    // The setting key that records when the user signed in with Microsoft.
    public static string MicrosoftSignedInKey(Guid userId) => "Security:MicrosoftSignedIn:" + userId.ToString("D");

    // ----- Reading -----

    public async Task<StaffAccessSettings> GetAsync(CancellationToken ct = default)
    {
        var cached = cache.Get(clock.GetUtcNow());
        if (cached is not null) return cached;

        var values = await db.Settings.AsNoTracking()
            .Where(s => s.Key == MicrosoftOnlyKey || s.Key == BreakGlassKey || s.Key == NetworksOnKey || s.Key == NetworksKey)
            .ToDictionaryAsync(s => s.Key, s => s.Value, ct);

        var networks = values.GetValueOrDefault(NetworksKey) ?? "";
        // Only the exact string "true" switches a setting on. A missing row, "false" or any other
        // text leaves it off.
        var microsoftOnly = values.GetValueOrDefault(MicrosoftOnlyKey) == "true";
        StaffAccessSettings settings = new(
            microsoftOnly,
            Guid.TryParse(values.GetValueOrDefault(BreakGlassKey), out var glass) ? glass : null,
            values.GetValueOrDefault(NetworksOnKey) == "true",
            networks,
            AdminNetworkList.Parse(networks).List);
        // The timestamp is read again after the await, so the cached entry is stamped with the
        // time the values were loaded.
        cache.Set(settings, clock.GetUtcNow());
        return settings;
    }

    public async Task<DateTimeOffset?> MicrosoftSignedInAtAsync(Guid userId, CancellationToken ct = default)
    {
        var key = MicrosoftSignedInKey(userId);
        var value = await db.Settings.AsNoTracking().Where(s => s.Key == key).Select(s => s.Value).SingleOrDefaultAsync(ct);
        // RoundtripKind keeps the offset that was written. A missing or unreadable value gives
        // null, which counts as never signed in with Microsoft.
        return DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture,
            DateTimeStyles.RoundtripKind, out var at) ? at : null;
    }

    // Active owners who use two-step sign-in and belong to no customer. These are the accounts
    // that can be chosen as the break-glass account.
    public async Task<List<AppUser>> BreakGlassCandidatesAsync(CancellationToken ct = default)
    {
        var owners = await users.GetUsersInRoleAsync(RbacCatalog.Roles.Owner);
        return owners
            .Where(u => u.IsActive && u.TwoFactorEnabled && u.CustomerId is null)
            .OrderBy(u => u.DisplayName ?? u.Email, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    // ----- Saving, each part on its own -----

    public enum MicrosoftOnlyRefusal { None, MicrosoftSignInOff, NotSignedInWithMicrosoft, NoBreakGlass }

    public async Task<MicrosoftOnlyRefusal> SaveMicrosoftOnlyAsync(
        bool on, Guid? breakGlassUserId, Guid ownerId, bool microsoftSignInActive, CancellationToken ct = default)
    {
        // The cache is cleared first, so the before values in the audit entry reflect the database
        // and not a cached copy up to its expiry.
        var before = await LoadFreshAsync(ct);

        // Turning the switch on needs three things: Microsoft sign-in switched on, an earlier
        // Microsoft sign-in by this owner, and a break-glass account that can actually be used.
        if (on)
        {
            if (!microsoftSignInActive) return MicrosoftOnlyRefusal.MicrosoftSignInOff;
            if (await MicrosoftSignedInAtAsync(ownerId, ct) is null) return MicrosoftOnlyRefusal.NotSignedInWithMicrosoft;
            // The chosen account must still be an active, two-step, customer-free owner now. An id
            // that was valid when the page loaded but has since changed is refused.
            if (breakGlassUserId is not { } chosen
                || (await BreakGlassCandidatesAsync(ct)).All(u => u.Id != chosen))
                return MicrosoftOnlyRefusal.NoBreakGlass;
        }
        // Turning the switch off keeps the previous break-glass account when the chosen one
        // cannot be used.
        else if (breakGlassUserId is { } chosen && (await BreakGlassCandidatesAsync(ct)).All(u => u.Id != chosen))
        {
            // When switching off, an unusable choice does not clear the stored break-glass
            // account. The earlier one is kept, so it is still there if the switch goes back on.
            breakGlassUserId = before.BreakGlassUserId;
        }

        var changed = await SetAsync(MicrosoftOnlyKey, on ? "true" : "false", ownerId, ct);
        // |= is used rather than || so that both keys are always written, even when the first one
        // changed. An empty string clears the break-glass account, and GetAsync then reads it as
        // null.
        changed |= await SetAsync(BreakGlassKey, breakGlassUserId?.ToString("D") ?? "", ownerId, ct);

        if (changed)
        {
            // The audit entry names the break-glass accounts by email address.
            var names = await db.Users.AsNoTracking()
                .Where(u => u.Id == before.BreakGlassUserId || u.Id == breakGlassUserId)
                .ToDictionaryAsync(u => u.Id, u => u.Email, ct);
            audit.Add(MicrosoftOnlyChangedEvent, null, null, null, new
            {
                microsoftOnly = new { before = before.MicrosoftOnly, after = on },
                breakGlass = new
                {
                    before = before.BreakGlassUserId is { } oldId ? names.GetValueOrDefault(oldId) : null,
                    after = breakGlassUserId is { } newId ? names.GetValueOrDefault(newId) : null,
                },
            }, null, null);
            await db.SaveChangesAsync(ct);
            // Clearing the cache only after SaveChanges means the next reader reloads the
            // committed values. Clearing it earlier could let a request cache the old values
            // again.
            cache.Clear();
        }
        return MicrosoftOnlyRefusal.None;
    }

    public enum NetworksRefusal { None, Invalid, Empty, CurrentAddressOutside }

    public async Task<(NetworksRefusal Refusal, AdminNetworkList.Result Parsed)> SaveNetworksAsync(
        bool on, string? text, IPAddress? currentAddress, Guid ownerId, CancellationToken ct = default)
    {
        var parsed = AdminNetworkList.Parse(text);
        // Validation comes before any reads or writes, so a refusal leaves the stored settings as
        // they were. A list that is switched off may still be saved, provided it parses.
        if (parsed.Errors.Count > 0) return (NetworksRefusal.Invalid, parsed);
        // A list that is switched on but admits nobody would lock every administrator out,
        // including the one who is saving it.
        if (on && parsed.List.Count == 0) return (NetworksRefusal.Empty, parsed);
        // An administrator must not be able to lock themselves out of the page they are editing.
        if (on && !AdminNetworkList.IsAllowed(parsed.List, currentAddress))
            return (NetworksRefusal.CurrentAddressOutside, parsed);

        var before = await LoadFreshAsync(ct);
        // The stored text is the normalized form, while the audit entry lists parsed.List. Both
        // come from the same input text.
        var normalized = AdminNetworkList.Normalize(text);
        var changed = await SetAsync(NetworksOnKey, on ? "true" : "false", ownerId, ct);
        changed |= await SetAsync(NetworksKey, normalized, ownerId, ct);

        if (changed)
        {
            audit.Add(NetworksChangedEvent, null, null, null, new
            {
                networksOn = new { before = before.NetworksOn, after = on },
                networks = new
                {
                    before = before.Networks.Select(n => n.ToString()).ToArray(),
                    after = parsed.List.Select(n => n.ToString()).ToArray(),
                },
                ip = currentAddress?.ToString(),
            }, null, null);
            await db.SaveChangesAsync(ct);
            cache.Clear();
        }

        return (NetworksRefusal.None, parsed);
    }

    // The deliberate way back in, run from the command line on the server.
    public async Task<bool> TurnNetworksOffFromServerAsync(string actorName, CancellationToken ct = default)
    {
        var before = await LoadFreshAsync(ct);
        // Only the on switch is written, so the network list survives and can be turned back on as
        // it was. Nothing is audited when the switch was already off.
        if (!await SetAsync(NetworksOnKey, "false", null, ct)) return false;

        audit.Add(NetworksChangedEvent, null, null, null, new
        {
            networksOn = new { before = before.NetworksOn, after = false },
            by = "command line on the server",
        }, null, actorName);
        await db.SaveChangesAsync(ct);
        cache.Clear();
        return true;
    }

    // ----- Deciding -----

    // Owner, Admin and Manager are the staff roles.
    public static bool IsStaffRole(IEnumerable<string> roles) =>
        roles.Any(r => r is RbacCatalog.Roles.Owner or RbacCatalog.Roles.Admin or RbacCatalog.Roles.Manager);

    // Whether the signed-in user has one of the staff roles.
    public static bool IsStaff(ClaimsPrincipal user) =>
        user.Identity?.IsAuthenticated == true
        && (user.IsInRole("Owner") || user.IsInRole("Admin") || user.IsInRole("Manager"));

    // Whether Microsoft signed this session in. This is read from the authentication method claim.
    public static bool IsMicrosoftSession(ClaimsPrincipal user) =>
        user.FindAll(ClaimTypes.AuthenticationMethod).Any(c =>
            c.Value is "Microsoft" or "Microsoft (automatic)");

    // What to do with a local staff sign-in. The answer comes only from the settings, the user
    // and the address, so a test can ask it just as well as a sign-in can.
    public enum LocalDecision { Allowed, BreakGlass, NotFromThisNetwork, MicrosoftOnly }

    public static LocalDecision DecideLocal(StaffAccessSettings settings, Guid userId, IPAddress? address)
    {
        // The network check comes before the Microsoft-only check. Outside the networks, every
        // local staff sign-in is refused, and this includes the break-glass account.
        if (settings.NetworksOn && !settings.IsAllowed(address))
            return LocalDecision.NotFromThisNetwork;
        if (!settings.MicrosoftOnly) return LocalDecision.Allowed;
        // The break-glass account is only let through from an address its networks allow.
        return settings.BreakGlassUserId == userId && settings.BreakGlassAllowedFrom(address)
            ? LocalDecision.BreakGlass
            : LocalDecision.MicrosoftOnly;
    }

    public async Task<LocalDecision> DecideLocalAsync(AppUser user, HttpContext http, CancellationToken ct = default)
    {
        // Customers keep their password sign-in. A user without a staff role is not affected.
        if (user.UserType == UserType.Customer || !IsStaffRole(await users.GetRolesAsync(user)))
            return LocalDecision.Allowed;
        return DecideLocal(await GetAsync(ct), user.Id, ClientAddress(http));
    }

    // Called after a local sign-in. If the break-glass account signed in while staff are limited
    // to Microsoft, this records it in the audit log and tells the owners by email.
    public async Task AfterLocalSignInAsync(AppUser user, HttpContext http, CancellationToken ct = default)
    {
        var settings = await GetAsync(ct);
        // This test matches DecideLocal: only a sign-in by the break-glass account while
        // Microsoft-only is on leaves an audit entry and sends mail.
        if (!settings.MicrosoftOnly || settings.BreakGlassUserId != user.Id) return;

        // The address is "?" when the client address is unknown, for example behind a trusted
        // proxy that sent no client address.
        var address = ClientAddress(http)?.ToString() ?? "?";
        audit.Add(BreakGlassSignInEvent, user.CustomerId, "AppUser", user.Id.ToString(), new { user.Email, name = address }, user.Id, user.Email);
        await QueueBreakGlassMailAsync(user, address, ct);
        // One SaveChanges commits the audit entry and the outbox messages together.
        await db.SaveChangesAsync(ct);
    }

    // Every active owner with an email address is told. The message is put in the outbox rather
    // than sent during the sign-in, so a slow mail server cannot hold anybody up.
    private async Task QueueBreakGlassMailAsync(AppUser user, string address, CancellationToken ct)
    {
        var portalName = (await branding.GetAsync(ct)).Settings.PortalName;
        var now = clock.GetUtcNow();
        var owners = await users.GetUsersInRoleAsync(RbacCatalog.Roles.Owner);
        // Links to the access settings page when the portal's public address is known.
        var settingsUrl = Uri.TryCreate(portal.Value.PublicBaseUrl, UriKind.Absolute, out var base_)
            ? base_.ToString().TrimEnd('/') + "/Admin/AdminAccess"
            : null;

        // Each owner gets a separate message, so no owner sees the others' addresses. Two
        // accounts with the same address get only one message.
        foreach (var owner in owners.Where(o => o.IsActive && !string.IsNullOrEmpty(o.Email))
                                                .DistinctBy(o => o.Email!.ToLowerInvariant()))
        {
            var language = await languages.ForAsync(ct, owner.Language);
            // The culture scope is set per owner, so L and the string formats use that owner's
            // language. Disposing it restores the culture before the next owner.
            using var _ = CultureScope.Use(language);
            var body = L["The emergency account {0} signed in to {1} with its password, from {2} at {3} UTC.", user.Email ?? "", portalName, address,
                              now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)]
                       + "\n\n" + L["Staff normally sign in with Microsoft 365. The emergency account is only for when that doesn't work."]
                       + "\n\n" + L["Was this not expected? Change that owner's password, reset their two-factor sign-in and check the audit log."]
                       + (settingsUrl is null ? "" : "\n\n" + L["Settings: {0}", settingsUrl]);

            db.EmailOutbox.Add(new EmailOutboxMessage
            {
                Id = Guid.NewGuid(),
                Kind = EmailKind.SystemNotice,
                To = owner.Email!,
                Subject = L["{0}: the emergency account was used to sign in", portalName],
                BodyText = body,
                Language = language,
                Status = EmailStatus.Pending,
                CreatedAt = now,
                NextAttemptAt = now,
            });
        }
    }

    // The address the request came from. The request also carries the address of the raw
    // connection. If the remote address is still that connection address, and it belongs to a
    // proxy whose forwarded headers are trusted, then the proxy gave no client address. In that
    // case the client's address is unknown and null is returned.
    public static IPAddress? ClientAddress(HttpContext http)
    {
        var remote = Normal(http.Connection.RemoteIpAddress);
        if (remote is null) return null;

        // This compares the remote address with the connection address kept in Items. When the two
        // match and that address is a trusted proxy, forwarded headers did not replace it, so the
        // real client is unknown. Loopback is excluded, so a local request keeps its address.
        var claim = Normal(http.Items[ConnectionAddressItem] as IPAddress);
        if (claim is not null && claim.Equals(remote) && !IPAddress.IsLoopback(remote))
        {
            var options = http.RequestServices.GetService<IOptions<ForwardedHeadersOptions>>()?.Value;
            if (options is not null && IsTrustedProxy(options, claim)) return null;
        }

        return remote;
    }

    // Whether the address is one of the known proxies or lies in one of the known networks.
    // The IPv4-mapped IPv6 form of the address is checked against the networks as well.
    public static bool IsTrustedProxy(ForwardedHeadersOptions options, IPAddress address) =>
        options.KnownProxies.Any(p => Normal(p).Equals(address))
        || options.KnownIPNetworks.Any(n => n.Contains(address) || n.Contains(address.MapToIPv6()));

    // An IPv4-mapped IPv6 address is turned back into IPv4, so the same machine compares equal.
    public static IPAddress? Normal(IPAddress? address) =>
        address is not null && address.AddressFamily == AddressFamily.InterNetworkV6 && address.IsIPv4MappedToIPv6
            ? address.MapToIPv4()
            : address;

    // ----- Internals -----

    private async Task<StaffAccessSettings> LoadFreshAsync(CancellationToken ct)
    {
        cache.Clear();
        return await GetAsync(ct);
    }

    // Writes one setting. No new row is created for an empty or "false" value.
    // Returns whether anything was changed.
    private async Task<bool> SetAsync(string key, string value, Guid? userId, CancellationToken ct)
    {
        // The change tracker's Local view is checked before the database, so a row added earlier
        // in this same unit of work is found and updated instead of added twice.
        // SaveMicrosoftOnlyAsync writes two keys before one SaveChanges, and this lookup keeps
        // each key to one row.
        var row = db.Settings.Local.FirstOrDefault(s => s.Key == key)
                  ?? await db.Settings.SingleOrDefaultAsync(s => s.Key == key, ct);

        if (row is null)
        {
            // A missing row already reads as off or empty in GetAsync, so writing "false" or ""
            // for a missing key changes nothing and reports no change. Then no audit entry is
            // written for it.
            if (value.Length == 0 || value == "false") return false;
            row = new Setting { Key = key };
            db.Settings.Add(row);
        }
        else if (row.Value == value)
        {
            return false;
        }

        row.Value = value;
        row.UpdatedAt = clock.GetUtcNow();
        row.UpdatedByUserId = userId;
        return true;
    }
}
