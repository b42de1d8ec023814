using System.ComponentModel.DataAnnotations;

namespace CustomerPortal.Services.Persons;

/// <summary>The <c>[Display]</c> name of an enum member, or the member's own name without one.</summary>
public static class EnumNames
{
    /// <summary>
    /// Reads the attribute from the field named by ToString, so a combined flags value finds no
    /// field and falls back to the member text.
    /// </summary>
    public static string Name<T>(T value) where T : struct, Enum =>
        typeof(T).GetField(value.ToString())?.GetCustomAttributes(typeof(DisplayAttribute), false)
            .OfType<DisplayAttribute>().FirstOrDefault()?.Name ?? value.ToString();
}
