/*
 * Maps portal page paths to a handbook chapter slug and an optional anchor within it, and turns a
 * match into a link under /handleiding. Lookups ignore case. A null page or a page missing from
 * the table gives null, so callers can leave the help link out. Many pages share one target: for
 * example, every NewCompany step lands on the same anchor.
 */
namespace CustomerPortal.Services.Manual;

/// <summary>
/// For each page of the portal, the handbook chapter that belongs to it and
/// where in that chapter to land.
/// </summary>
public static class ManualHelpLinks
{
    /// <summary>
    /// Used by every /Portal and /Account entry, so all client-facing pages point into one chapter.
    /// </summary>
    public const string ClientChapter = "klanthandleiding";

    /// <summary>
    /// Keys are page paths as passed to For, compared with OrdinalIgnoreCase, so
    /// "/admin/backup/index" finds the Backup entry. Each anchor has to equal a heading id in the
    /// target chapter for the browser to scroll there. A null anchor links to the top of the
    /// chapter.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, (string Chapter, string? Anchor)> Pages =
        new Dictionary<string, (string, string?)>(StringComparer.OrdinalIgnoreCase)
        {
            ["/Admin/Integrations/Index"] = ("koppelingen", "overzicht"),
            ["/Admin/Microsoft365/Index"] = ("koppelingen", "microsoft-365"),
            ["/Admin/Microsoft365/Connect"] = ("koppelingen", "microsoft-365"),
            ["/Admin/Kvk/Index"] = ("koppelingen", "kvk-api"),
            ["/Admin/KvkDataservice/Index"] = ("koppelingen", "kvk-dataservice"),
            ["/Admin/Bag/Index"] = ("koppelingen", "bag"),
            ["/Admin/Woz/Index"] = ("koppelingen", "woz"),
            ["/Admin/DeepL/Index"] = ("koppelingen", "deepl"),
            ["/Admin/Idin/Index"] = ("koppelingen", "idin"),
            ["/Admin/DnsCheck/Index"] = ("koppelingen", "e-mail-komt-niet-aan"),
            ["/Admin/Backup/Index"] = ("back-up", null),
            ["/Admin/License/Index"] = ("installatie", "licentie"),
            ["/Admin/Admins/Index"] = ("installatie", "tweede-eigenaar"),
            ["/Admin/Updates/Index"] = ("updates", null),
            ["/Admin/AdminAccess/Index"] = ("installatie", "beheer-afschermen"),
            ["/Admin/Security/Index"] = ("beveiliging", null),
            ["/Admin/IncomingMail/Index"] = ("koppelingen", "inkomende-mail"),
            ["/Admin/AccountManagers/Edit"] = ("adviseurshandleiding", "welke-klanten"),
            ["/Admin/Index"] = ("adviseurshandleiding", null),
            ["/Admin/NewCompany/Index"] = ("adviseurshandleiding", "nieuw-bedrijf"),
            ["/Admin/NewCompany/Persons"] = ("adviseurshandleiding", "nieuw-bedrijf"),
            ["/Admin/NewCompany/Files"] = ("adviseurshandleiding", "nieuw-bedrijf"),
            ["/Admin/NewCompany/Invite"] = ("adviseurshandleiding", "nieuw-bedrijf"),
            ["/Admin/Customers/Details"] = ("adviseurshandleiding", "een-bedrijf-bekijken"),
            ["/Admin/Customers/Company"] = ("adviseurshandleiding", "een-bedrijf-bekijken"),
            ["/Admin/Customers/Structure"] = ("adviseurshandleiding", "structuur"),
            ["/Admin/Persons/Index"] = ("adviseurshandleiding", "personen"),
            ["/Admin/Signing/Index"] = ("adviseurshandleiding", "ondertekenen"),
            ["/Admin/Signing/New"] = ("adviseurshandleiding", "ondertekenen"),
            ["/Admin/Documents/Index"] = ("adviseurshandleiding", "documentverzoeken"),
            ["/Admin/DocumentRequests/New"] = ("adviseurshandleiding", "documentverzoeken"),
            ["/Admin/Wwft/Index"] = ("adviseurshandleiding", "wwft"),
            ["/Admin/Wwft/File"] = ("adviseurshandleiding", "wwft"),
            ["/Admin/Wwft/Reviews"] = ("adviseurshandleiding", "wwft"),
            ["/Admin/Mailings/Index"] = ("adviseurshandleiding", "mailings"),
            ["/Admin/Mailings/Edit"] = ("adviseurshandleiding", "mailings"),
            ["/Admin/Recognition/Training"] = ("adviseurshandleiding", "herkenning"),
            ["/Portal/Index"] = (ClientChapter, null),
            ["/Portal/Company"] = (ClientChapter, "gegevens-aanvullen"),
            ["/Portal/MyDetails"] = (ClientChapter, "gegevens-aanvullen"),
            ["/Portal/MyDocuments"] = (ClientChapter, "documenten-uploaden"),
            ["/Account/Login"] = (ClientChapter, "inloggen"),
            ["/Account/LoginWith2fa"] = (ClientChapter, "inloggen"),
            ["/Account/EnableAuthenticator"] = (ClientChapter, "eerste-keer"),
            ["/Account/ChangePassword"] = (ClientChapter, "wachtwoord-wijzigen"),
        };

    /// <summary>The handbook address for a page, or null when it has none.</summary>
    public static string? For(string? page)
    {
        // TryGetValue on a null key would throw, so null is turned away first.
        if (page == null || !Pages.TryGetValue(page, out (string Chapter, string? Anchor) entry))
            return null;
        // For example, "/Admin/Kvk/Index" gives "/handleiding/koppelingen#kvk-api", and
        // "/Admin/Backup/Index" gives "/handleiding/back-up".
        return Href(entry.Chapter, entry.Anchor);
    }

    /// <summary>
    /// The slug and anchor are inserted exactly as given, with no encoding. Only a null anchor
    /// leaves off the "#" part.
    /// </summary>
    public static string Href(string slug, string? anchor = null) =>
        "/handleiding/" + slug + (anchor == null ? "" : "#" + anchor);
}
