using System.ComponentModel.DataAnnotations;

namespace CustomerPortal.Services.Wwft;

/// <summary>
/// Shows an enum from its Display attribute, or its own name when it has none.
/// </summary>
public static class WwftText
{
    /// <summary>
    /// Reads the field named by ToString, so a combined flags value or one outside the enum has no
    /// field and shows its plain ToString.
    /// </summary>
    public static string Name(Enum value) =>
        value.GetType().GetField(value.ToString())?
            .GetCustomAttributes(typeof(DisplayAttribute), false).OfType<DisplayAttribute>().FirstOrDefault()?.Name
        ?? value.ToString();
}
