namespace CustomerPortal.Services.Wwft;

/// <summary>
/// The word people actually use for an identity-document type. The wwft
/// key is what the dropdown stores.
/// </summary>
public static class WwftIdDocumentText
{
    /// <summary>
    /// Keys match exactly and case-sensitively; an unknown, null or differently cased key falls
    /// back to the generic name.
    /// </summary>
    public static string Kind(string kind) => kind switch
    {
        "passport" => "Passport",
        "id-card" => "ID card",
        "driving-licence" => "Driving licence",
        "residence-permit" => "Residence permit",
        "visa" => "Visa",
        _ => "Identity document",
    };
}
