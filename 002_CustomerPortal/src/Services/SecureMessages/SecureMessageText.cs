using CustomerPortal.Data;
using Microsoft.Extensions.Localization;

namespace CustomerPortal.Services.SecureMessages;

/// <summary>Status and kind vocabulary shared by the detail and the list.</summary>
public static class SecureMessageText
{
    /// <paramref name="when"/> formats the read timestamp in the caller's tz.
    public static string Status(RecipientStatus r, IStringLocalizer L, Func<DateTimeOffset, string> when) =>
        r.ReadAt is { } read ? L["Read on {0}", when(read)].Value
        : r.NotifiedAt is null ? L["Not sent"].Value
        : L["Sent"].Value;

    /// <summary>
    /// Any kind other than External or OneOff, including values added later, reads as a contact
    /// person.
    /// </summary>
    public static string KindLabel(SecureRecipientKind kind) => kind switch
    {
        SecureRecipientKind.External => "External relation",
        SecureRecipientKind.OneOff => "One-off recipient",
        _ => "Contact person",
    };
}
