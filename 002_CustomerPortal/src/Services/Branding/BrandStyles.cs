namespace CustomerPortal.Services.Branding;

/// <summary>
/// The curated styles offered to tenant admins, plus the Custom style that
/// the advanced colour form produces.
/// </summary>
public static class BrandStyles
{
    /// <summary>The violet accent used when a palette brings none of its own.</summary>
    public const string DefaultAccent = "#8b5cf6";

    /// <summary>The curated palette for a style; Blue for an unknown one.</summary>
    public static BrandPalette Get(BrandStyle style) => All.FirstOrDefault(p => p.Style == style) ?? Blue;

    /// <summary>The palette a settings row describes: a curated style, or the Custom style's raw colours.</summary>
    public static BrandPalette Resolve(BrandingSettings s)
    {
        // Every curated style, Blue included, takes its colours from the fixed table and ignores
        // the row's picker values, so stale custom colours on a curated row never reach the
        // stylesheet.
        if (s.Style != BrandStyle.Custom)
        {
            return Get(s.Style);
        }

        // Custom palettes carry no status colours, so Curated is false for them and Bootstrap's
        // own success, warning and danger stay in force; the accent is always the default violet.
        return new BrandPalette(
            BrandStyle.Custom,
            s.PrimaryColor,
            s.HeaderBackground,
            s.HeaderText,
            s.PageBackground,
            DefaultAccent,
            null,
            null,
            null);
    }

    /// <summary>Blue when the colours are exactly Blue's, otherwise Custom.</summary>
    public static BrandStyle Infer(BrandingSettings s)
    {
        // Comparison ignores case, so "#0D6EFD" still counts as Blue; a single differing colour
        // makes the row Custom.
        if (!string.Equals(s.PrimaryColor, Blue.Primary, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(s.HeaderBackground, Blue.HeaderBackground, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(s.HeaderText, Blue.HeaderText, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(s.PageBackground, Blue.PageBackground, StringComparison.OrdinalIgnoreCase))
        {
            return BrandStyle.Custom;
        }

        // Infer never returns any curated style but Blue, even when the colours match another one
        // exactly.
        return BrandStyle.Blue;
    }

    /// <summary>
    /// Corrects a Custom style's header text that is hard to read on its
    /// background and returns a message for each correction made.
    /// </summary>
    public static List<string> AutoCorrect(BrandingSettings s)
    {
        var messages = new List<string>();
        // Curated palettes are left alone, and the returned list is empty rather than null when
        // nothing changed.
        if (s.Style != BrandStyle.Custom)
        {
            return messages;
        }

        // 4.5:1 is the WCAG AA threshold for normal text; only the header text is corrected, never
        // the background.
        if (BrandTheme.Contrast(s.HeaderBackground, s.HeaderText) < 4.5)
        {
            // Picks whichever of white or the Blue header's dark text reads better; on a tie white
            // wins. This mutates the settings row the caller passed in.
            s.HeaderText = BrandTheme.Contrast(s.HeaderBackground, "#ffffff") >= BrandTheme.Contrast(s.HeaderBackground, "#212529")
                ? "#ffffff"
                : "#212529";
            messages.Add("The header text was hard to read, so it is now black or white.");
        }

        return messages;
    }

    /// <summary>
    /// Blue — the portal's look out of the box, also the fallback for an
    /// unknown style.
    /// </summary>
    public static readonly BrandPalette Blue = new(
        BrandStyle.Blue,
        Primary: "#0d6efd",
        HeaderBackground: "#ffffff",
        HeaderText: "#212529",
        PageBackground: "#ffffff",
        Accent: DefaultAccent,
        Success: null,
        Warning: null,
        Danger: null);

    /// <summary>The curated styles, in the order the settings page lists them.</summary>
    public static readonly IReadOnlyList<BrandPalette> All =
    [
        Blue,
        new BrandPalette(
            BrandStyle.Lavender, Primary: "#6741d9",
            HeaderBackground: "#f3f0ff", HeaderText: "#2b2350", PageBackground: "#fcfbff",
            Accent: "#9775fa", Success: "#2f7d4a", Warning: "#f2b84b", Danger: "#c0354d"),
        new BrandPalette(
            BrandStyle.Olive, Primary: "#5a6b1e",
            HeaderBackground: "#3b4314", HeaderText: "#ffffff", PageBackground: "#fbfbf5",
            Accent: "#a4ad62", Success: "#2e7d4f", Warning: "#e9b949", Danger: "#b23a2e"),
        new BrandPalette(
            BrandStyle.Copper, Primary: "#a8510f",
            HeaderBackground: "#fff6ec", HeaderText: "#3b2410", PageBackground: "#fffdf9",
            Accent: "#e0913f", Success: "#3f7d3a", Warning: "#f4bf4f", Danger: "#b4301f"),
        new BrandPalette(
            BrandStyle.Terracotta, Primary: "#b1452c",
            HeaderBackground: "#6f2c1d", HeaderText: "#ffffff", PageBackground: "#fdf8f5",
            Accent: "#e2856c", Success: "#3d7a52", Warning: "#efb84c", Danger: "#a62424"),
        new BrandPalette(
            BrandStyle.Pearl, Primary: "#4a5568",
            HeaderBackground: "#ffffff", HeaderText: "#1f2937", PageBackground: "#f7f7f5",
            Accent: "#b8b2a7", Success: "#2f7a55", Warning: "#e8b64c", Danger: "#b4373a")];
}
