using System.Globalization;
using System.Text;

namespace CustomerPortal.Services.Branding;

/// <summary>
/// Derives the whole look from a branding settings row.
///
/// Every colour comes from a <see cref="BrandPalette"/> — a curated style
/// (Blue, Lavender, Olive, Copper, Terracotta, Pearl) or the Custom style's
/// raw picker values — and this is the only place they turn into CSS.
/// Components keep using the bootstrap utilities they always used: the
/// stylesheet overrides Bootstrap's own custom properties, so `btn-primary`,
/// `link-primary`, `text-primary`, `bg-primary` and `focus-ring` all pick
/// the palette up without a single markup change.
/// </summary>
public static class BrandTheme
{
    /// <summary>
    /// The strongest alpha at which the accent tint is tried on the dark page.
    /// </summary>
    public const double PageAccentAlpha = 0.28;

    /// <summary>Bootstrap 5.3's dark mode base, mixed toward the primary.</summary>
    private const string DarkBase = "#0f1217";

    /// <summary>Bootstrap 5.3's dark header base, mixed toward the primary.</summary>
    private const string DarkHeaderBase = "#171b22";

    /// <summary>CSS font stack for a curated font choice.</summary>
    public static string FontStack(BrandFont font) => font switch
    {
        BrandFont.Arial => "Arial, Helvetica, sans-serif",
        BrandFont.Verdana => "Verdana, Geneva, sans-serif",
        BrandFont.Tahoma => "Tahoma, Verdana, sans-serif",
        BrandFont.Georgia => "Georgia, \"Times New Roman\", serif",
        _ => "system-ui, -apple-system, \"Segoe UI\", Roboto, \"Helvetica Neue\", Arial, sans-serif"
    };

    /// <summary>The full palette override stylesheet for a branding settings row.</summary>
    public static string Css(BrandingSettings s) => Css(BrandStyles.Resolve(s), s.Font);

    /// <summary>
    /// The full palette override stylesheet, in both colour schemes:
    /// light is the bare `:root`, dark the `[data-bs-theme=dark]` block.
    /// Mixed colours are computed here, so no CSS function is needed.
    /// </summary>
    public static string Css(BrandPalette p, BrandFont font)
    {
        var primary = p.Primary;
        var css = new StringBuilder();
        css.Append(":root {\n");
        css.Append($"  --bs-body-font-family: {FontStack(font)};\n");

        // The light block uses the page's own darkness, so a dark custom page also gets the dark
        // variable set inside :root.
        AppendPalette(css, p, p.PageBackground, dark: IsDark(p.PageBackground));
        AppendHeader(css, primary, p.HeaderBackground, p.HeaderText);
        css.Append("}\n");

        css.Append("[data-bs-theme=dark] {\n");

        // A dark page stays as it is; otherwise Bootstrap's dark base with
        // the primary mixed in.
        var darkPage = IsDark(p.PageBackground) ? p.PageBackground : Mix(DarkBase, primary, 0.10);
        // Dark mode is always rendered with the dark ladder, whatever the light page looked like.
        AppendPalette(css, p, darkPage, dark: true);

        if (IsDark(p.HeaderBackground))
        {
            // A header already dark is kept in dark mode; only its gradient picks up the page
            // accent.
            AppendHeader(css, primary, p.HeaderBackground, p.HeaderText, PageAccent(primary, p.Accent));
        }
        else
        {
            // A light header needs a dark one in dark mode: the dark header
            // base mixed toward the primary.
            var header = Mix(DarkHeaderBase, primary, 0.12);
            // TextOn keeps the header text legible on the computed dark header, since the
            // palette's own header text was chosen for a light background.
            AppendHeader(css, primary, header, TextOn(header), PageAccent(primary, p.Accent));
        }

        css.Append("}\n");

        // Curated palettes bring their own status colours: white text on
        // success and danger, black on warning.
        if (p.Curated)
        {
            // Warning fills are light yellows in every curated palette, hence black text on them.
            foreach (var (name, text) in new[] { ("success", "#ffffff"), ("danger", "#ffffff"), ("warning", "#000000") })
            {
                css.Append($".btn-{name} {{\n")
                    .Append($"  --bs-btn-color: {text}; --bs-btn-bg: var(--bs-{name});")
                    .Append($" --bs-btn-border-color: var(--bs-{name});\n")
                    .Append($"  --bs-btn-hover-color: {text}; --bs-btn-hover-bg: var(--brand-{name}-hover);")
                    .Append($" --bs-btn-hover-border-color: var(--brand-{name}-hover);\n")
                    .Append($"  --bs-btn-active-color: {text}; --bs-btn-active-bg: var(--brand-{name}-hover);")
                    .Append($" --bs-btn-active-border-color: var(--brand-{name}-hover);\n")
                    .Append($"  --bs-btn-disabled-color: {text}; --bs-btn-disabled-bg: var(--bs-{name});")
                    .Append($" --bs-btn-disabled-border-color: var(--bs-{name});\n")
                    .Append($"  --bs-btn-focus-shadow-rgb: var(--bs-{name}-rgb);\n")
                    .Append("}\n");
                css.Append($".btn-outline-{name} {{ --bs-btn-color: var(--bs-{name}-text-emphasis);")
                    .Append($" --bs-btn-border-color: var(--bs-{name});")
                    .Append($" --bs-btn-hover-color: {text}; --bs-btn-hover-bg: var(--bs-{name});")
                    .Append($" --bs-btn-hover-border-color: var(--bs-{name});")
                    .Append($" --bs-btn-active-color: {text}; --bs-btn-active-bg: var(--bs-{name});")
                    .Append($" --bs-btn-active-border-color: var(--bs-{name}); }}\n");
            }
        }

        // Buttons pull the primary through the shared button tokens, whose
        // text colour is chosen to stay legible on the fill.
        css.Append(".btn-primary {\n")
            .Append("  --bs-btn-color: var(--brand-btn-text); --bs-btn-bg: var(--brand-btn-bg);")
            .Append(" --bs-btn-border-color: var(--brand-btn-bg);\n")
            .Append("  --bs-btn-hover-color: var(--brand-btn-text); --bs-btn-hover-bg: var(--brand-btn-hover);")
            .Append(" --bs-btn-hover-border-color: var(--brand-btn-hover);\n")
            .Append("  --bs-btn-focus-shadow-rgb: var(--bs-primary-rgb);\n")
            .Append("  --bs-btn-active-color: var(--brand-btn-text); --bs-btn-active-bg: var(--brand-btn-active);")
            .Append(" --bs-btn-active-border-color: var(--brand-btn-active);\n")
            .Append("  --bs-btn-disabled-color: var(--brand-btn-text); --bs-btn-disabled-bg: var(--brand-btn-bg);")
            .Append(" --bs-btn-disabled-border-color: var(--brand-btn-bg);\n")
            .Append("}\n");

        // Outline buttons: link-coloured text at rest, filled with the
        // button colour on hover and when active.
        css.Append(".btn-outline-primary {\n")
            .Append("  --bs-btn-color: var(--bs-link-color); --bs-btn-border-color: var(--brand-btn-bg);\n")
            .Append("  --bs-btn-hover-color: var(--brand-btn-text); --bs-btn-hover-bg: var(--brand-btn-bg);")
            .Append(" --bs-btn-hover-border-color: var(--brand-btn-bg);\n")
            .Append("  --bs-btn-focus-shadow-rgb: var(--bs-primary-rgb);\n")
            .Append("  --bs-btn-active-color: var(--brand-btn-text); --bs-btn-active-bg: var(--brand-btn-bg);")
            .Append(" --bs-btn-active-border-color: var(--brand-btn-bg);\n")
            .Append("  --bs-btn-disabled-color: var(--bs-link-color)")
            .Append("; --bs-btn-disabled-border-color: var(--brand-btn-bg);\n")
            .Append("}\n");

        // Focused form controls take a border between the button colour and white.
        css.Append(".form-control:focus, .form-select:focus, .form-check-input:focus { border-color: var(--brand-focus-border); }\n")

            // The keyboard ring: a thin body-background gap, then the button colour.
            .Append(".btn:focus-visible, .btn:active:focus-visible, .btn-link.nav-link:focus-visible,")
            .Append(" .form-control:focus, .form-select:focus, .form-check-input:focus {\n")
            .Append("  box-shadow: 0 0 0 0.1rem var(--bs-body-bg), 0 0 0 0.25rem var(--brand-btn-bg);\n")
            .Append("}\n")

            // Checked checkboxes and radios fill with the button colour.
            .Append(".form-check-input:checked { background-color: var(--brand-btn-bg);")
            .Append(" border-color: var(--brand-btn-bg); }\n");

        // Other widgets that fill with the primary, and the header chrome.
        css.Append(".nav-pills { --bs-nav-pills-link-active-bg: var(--brand-btn-bg);")
            .Append(" --bs-nav-pills-link-active-color: var(--brand-btn-text); }\n")
            .Append(".dropdown-menu { --bs-dropdown-link-active-bg: var(--brand-btn-bg);")
            .Append(" --bs-dropdown-link-active-color: var(--brand-btn-text); }\n")
            .Append(".pagination { --bs-pagination-active-bg: var(--brand-btn-bg);")
            .Append(" --bs-pagination-active-border-color: var(--brand-btn-bg);")
            .Append(" --bs-pagination-active-color: var(--brand-btn-text); }\n")
            .Append(".progress, .progress-stacked { --bs-progress-bar-bg: var(--brand-btn-bg);")
            .Append(" --bs-progress-bar-color: var(--brand-btn-text); }\n")
            .Append(".brand-header { background-color: var(--brand-header-bg);")
            .Append(" background-image: linear-gradient(100deg, var(--brand-header-bg) 0%, var(--brand-header-bg-2) 100%); }\n")
            .Append(".brand-header .navbar-brand, .brand-header .navbar-nav > .nav-item > .nav-link,")
            .Append(" .brand-header .navbar-toggler, .brand-header .theme-switch .btn { color: var(--brand-header-text); }\n")
            .Append(".brand-header .navbar-nav > .nav-item > .nav-link:hover,")
            .Append(" .brand-header .navbar-nav > .nav-item > .nav-link:focus { color: var(--brand-header-text);")
            .Append(" background-color: rgba(var(--brand-header-text-rgb), .1); }\n")
            .Append(".brand-header .brand-header-muted { color: var(--brand-header-text); opacity: .8; }\n");

        return css.ToString();
    }

    /// <summary>The page accent: the accent mixed a third of the way toward the primary.</summary>
    public static string PageAccent(string primary, string accent = BrandStyles.DefaultAccent)
        => Mix(accent, primary, 0.33);

    /// <summary>
    /// The strongest tint of the page accent over <paramref name="tint"/>,
    /// stepping down from <see cref="PageAccentAlpha"/> by 0.04, at which the
    /// dark body text and its muted shade both hold 4.5:1; 0 when none does.
    /// </summary>
    public static double PageAccentStrength(string tint, string primary, string accent = BrandStyles.DefaultAccent)
    {
        // Alphas run 0.28, 0.24, 0.20 and so on down to 0.04; the bound sits just above zero so
        // floating-point drift cannot leave a near-zero step that is tried as a real tint.
        for (var alpha = PageAccentAlpha; alpha > 1e-4; alpha -= 0.04)
        {
            // The dark body text (#dee2e6) must hold 4.5:1 on the tinted page, and so must its
            // muted shade, approximated here as that text at three quarters over the page.
            var page = Mix(tint, PageAccent(primary, accent), alpha);
            if (Contrast("#dee2e6", page) >= 4.5
                && Contrast(Mix(page, "#dee2e6", 0.75), page) >= 4.5)
            {
                // Rounded so the alpha written into CSS reads as 0.24 rather than
                // 0.23999999999999996.
                return Math.Round(alpha, 2);
            }
        }

        // 0 leaves --brand-page-accent fully transparent, keeping dark text legible on pages where
        // no tint passes.
        return 0;
    }

    private static void AppendPalette(StringBuilder css, BrandPalette p, string page, bool dark)
    {
        var primary = p.Primary;
        // Custom palettes glow with their primary, since their accent is only the default violet.
        var accent = p.Curated ? p.Accent : primary;

        string surface, border, tint, btnBg, btnHover, btnActive, text, textHover;
        var pageAccent = 0.0;

        if (dark)
        {
            surface = Mix(page, "#ffffff", 0.06);
            border = Mix(surface, "#ffffff", 0.14);
            tint = Mix(page, primary, 0.16);
            // The primary is lightened until it holds 3:1 on the dark surface, the non-text
            // contrast level used for button fills.
            btnBg = Lift(primary, surface, 3.0);
            btnHover = Hover(btnBg, 0.12);
            btnActive = Hover(btnBg, 0.18);

            // The link colour must stay legible on the surface, the page and
            // the accent-tinted page.
            pageAccent = PageAccentStrength(tint, primary, p.Accent);
            // Each Readable pass starts from the previous result, so the link colour is pushed
            // only as far as the hardest of the three backgrounds requires; the last background
            // matches the tint the page actually shows.
            var textBase = Readable(Readable(Readable(primary, surface), page), Mix(tint, PageAccent(primary, p.Accent), pageAccent));
            text = textBase;
            textHover = Mix(textBase, "#ffffff", 0.2);

            // Bootstrap 5.3's dark grey ladder, lifted from the surface.
            var secondaryBg = Mix(surface, "#ffffff", 0.08);
            var tertiaryBg = Mix(surface, "#ffffff", 0.045);

            // The Bootstrap 5.3 dark text tokens are restated because :root may also hold dark
            // values for a dark custom page.
            css.Append("  color-scheme: dark;\n")
                .Append("  --bs-body-color: #dee2e6; --bs-body-color-rgb: 222, 226, 230;\n")
                .Append("  --bs-emphasis-color: #ffffff; --bs-emphasis-color-rgb: 255, 255, 255;\n")
                .Append("  --bs-secondary-color: rgba(222, 226, 230, .75);")
                .Append(" --bs-tertiary-color: rgba(222, 226, 230, .5);\n")
                .Append($"  --bs-secondary-bg: {secondaryBg}; --bs-secondary-bg-rgb: {Rgb(secondaryBg)};\n")
                .Append($"  --bs-tertiary-bg: {tertiaryBg}; --bs-tertiary-bg-rgb: {Rgb(tertiaryBg)};\n")
                .Append("  --bs-heading-color: inherit;\n")
                .Append($"  --brand-page-glow: rgba({Rgb(accent)}, .22);\n")

                .Append($"  --brand-page-accent: rgba({Rgb(PageAccent(primary, p.Accent))}, {pageAccent.ToString(CultureInfo.InvariantCulture)});\n")
                .Append("  --brand-shadow: 0 1px 2px rgba(0, 0, 0, .45), 0 12px 32px -16px rgba(0, 0, 0, .75);\n")
                .Append("  --brand-shadow-sm: 0 1px 2px rgba(0, 0, 0, .4);\n");
        }
        else
        {
            surface = "#ffffff";
            border = Mix("#dee2e6", primary, 0.10);
            tint = Mix(page, primary, 0.10);
            // In light mode the button is the primary as picked, with no lift; TextOn chooses its
            // label colour.
            btnBg = primary;
            btnHover = Hover(primary, 0.15);
            btnActive = Hover(primary, 0.20);
            // The link must stay legible on the page, on white cards and on the primary-tinted
            // page.
            var textBase = Readable(Readable(Readable(primary, page), surface), tint);
            text = textBase;
            textHover = Mix(textBase, "#000000", 0.2);
            css.Append("  color-scheme: light;\n")
                .Append($"  --brand-page-glow: rgba({Rgb(accent)}, .16);\n")

                // Light mode carries no page accent.
                .Append("  --brand-page-accent: transparent;\n")
                .Append("  --brand-shadow: 0 1px 2px rgba(16, 24, 40, .05), 0 12px 32px -16px rgba(16, 24, 40, .22);\n")
                .Append("  --brand-shadow-sm: 0 1px 2px rgba(16, 24, 40, .06);\n");
        }

        css.Append($"  --bs-primary: {btnBg}; --bs-primary-rgb: {Rgb(btnBg)};\n")
            .Append($"  --bs-link-color: {text}; --bs-link-color-rgb: {Rgb(text)};\n")
            .Append($"  --bs-link-hover-color: {textHover}; --bs-link-hover-color-rgb: {Rgb(textHover)};\n")
            .Append($"  --bs-focus-ring-color: rgba({Rgb(btnBg)}, .25);\n")
            .Append($"  --bs-body-bg: {surface}; --bs-body-bg-rgb: {Rgb(surface)};\n")
            .Append($"  --bs-border-color: {border}; --bs-border-color-translucent: {border};\n")
            .Append($"  --brand-page-bg: {page}; --brand-page-tint: {tint};\n")
            .Append($"  --brand-surface: {surface};\n")
            .Append($"  --brand-btn-bg: {btnBg}; --brand-btn-text: {TextOn(btnBg)};")
            .Append($" --brand-btn-hover: {btnHover}; --brand-btn-active: {btnActive};\n")
            .Append($"  --brand-focus-border: {Mix(btnBg, "#ffffff", 0.5)};\n");

        // Status colours travel with palettes that have curated ones.
        if (p.Curated)
        {
            AppendStatus(css, "success", p.Success, surface, page, dark);
            AppendStatus(css, "warning", p.Warning, surface, page, dark);
            AppendStatus(css, "danger", p.Danger, surface, page, dark);
            // The light grey ladder is retinted only for curated palettes; custom palettes keep
            // Bootstrap's neutral greys.
            if (!dark)
            {
                // The light grey ladder, tinted toward the primary.
                var btnFill = Mix("#e9ecef", primary, 0.06);
                var panelFill = Mix("#f8f9fa", primary, 0.04);
                css.Append($"  --bs-secondary-bg: {btnFill}; --bs-secondary-bg-rgb: {Rgb(btnFill)};\n")
                    .Append($"  --bs-tertiary-bg: {panelFill}; --bs-tertiary-bg-rgb: {Rgb(panelFill)};\n");
            }
        }
    }

    /// <summary>
    /// A Bootstrap status colour as markup uses it: the colour itself, its
    /// subtle background and border, an emphasis text shade kept legible on
    /// the subtle background, the surface and the page, and the button
    /// hover/active shade.
    /// </summary>
    private static void AppendStatus(StringBuilder css, string name, string color, string surface, string page, bool dark)
    {
        string subtle, border, emphasis;
        if (dark)
        {
            // The dark-theme mixes over the surface; the emphasis text is
            // the hue lightened, then lifted until legible.
            subtle = Mix(surface, color, 0.2);
            border = Mix(surface, color, 0.45);
            emphasis = Mix(color, "#ffffff", 0.35);
            // Lifted against the subtle fill first, then the surface and page, so the final colour
            // satisfies whichever background needs the most.
            emphasis = Readable(Readable(emphasis, subtle), surface);
            emphasis = Readable(emphasis, page);
        }
        else
        {
            // The light-theme mixes over white; the emphasis text is the
            // hue darkened, then lifted until legible.
            subtle = Mix("#ffffff", color, 0.14);
            border = Mix("#ffffff", color, 0.38);
            emphasis = Mix(color, "#000000", 0.35);
            emphasis = Readable(emphasis, subtle);
            emphasis = Readable(emphasis, surface);
            emphasis = Readable(emphasis, page);
        }

        // The button hover/active shade: the hue darkened by 15 %.
        var hover = Mix(color, "#000000", 0.15);

        css.Append($"  --bs-{name}: {color}; --bs-{name}-rgb: {Rgb(color)};\n")
            .Append($"  --bs-{name}-text-emphasis: {emphasis};")
            .Append($" --bs-{name}-bg-subtle: {subtle}; --bs-{name}-border-subtle: {border};\n")
            .Append($"  --brand-{name}-hover: {hover};\n");
    }

    private static void AppendHeader(StringBuilder css, string primary, string background, string text, string? accent = null)
    {
        // The gradient's second stop: the background tinted toward the
        // accent (or the primary), backed off to a faint tint when it would
        // cost the header text its legibility.
        var tintColor = accent ?? primary;
        // A darker mix when an accent is given, as in dark mode, where the gradient has more room
        // to show.
        var gradient = Mix(background, tintColor, accent == null ? 0.14 : 0.22);
        // The gradient may not drop the text below 4.5:1, or below its contrast on the plain
        // background if that is already lower; the fallback is a 5% tint.
        if (Contrast(text, gradient) < Math.Min(4.5, Contrast(text, background)))
        {
            gradient = Mix(background, tintColor, 0.05);
        }

        css.Append($"  --brand-header-bg: {background}; --brand-header-bg-2: {gradient};\n")
            .Append($"  --brand-header-text: {text}; --brand-header-text-rgb: {Rgb(text)};\n");
    }

    /// <summary>The colour nudged toward whichever of black/white it already leans on, for hover states.</summary>
    public static string Hover(string background, double amount)
        => Mix(background, TextOn(background) == "#ffffff" ? "#000000" : "#ffffff", amount);

    /// <summary>The first step of <paramref name="color"/>'s 10 % ladder to reach <paramref name="ratio"/> against <paramref name="background"/>.</summary>
    public static string Lift(string color, string background, double ratio)
    {
        var result = color;
        // Tries at most ten steps; by step ten the colour is pure white, and that is returned even
        // if the ratio is still missed.
        for (var step = 1; step <= 10 && Contrast(result, background) < ratio; step++)
        {
            // Each step mixes from the original colour, not the previous result, so step n is
            // exactly n×10% white.
            result = Mix(color, "#ffffff", step * 0.1);
        }

        return result;
    }

    /// <summary>A colour is a dark background when white text stays the more legible of the two.</summary>
    public static bool IsDark(string background) =>
        Contrast("#ffffff", background) > Contrast("#000000", background);

    /// <summary>White text where it holds 4.4:1 or the background is dark, black otherwise.</summary>
    public static string TextOn(string background) =>
        Contrast("#ffffff", background) >= 4.4 || IsDark(background)
            ? "#ffffff"
            : "#000000";

    /// <summary>
    /// The colour nudged toward black (light backgrounds) or white (dark
    /// backgrounds) in 10 % steps until it reaches 4.5:1 against the page,
    /// so a style's own colour is used wherever the eye can still recognise
    /// it, and lifted just far enough to hold AA.
    /// </summary>
    public static string Readable(string color, string background)
    {
        // Ten steps at most reach pure black or white; if even that misses 4.5:1, the extreme is
        // returned as is.
        var target = IsDark(background) ? "#ffffff" : "#000000";
        var result = color;
        for (var step = 1; step <= 10 && Contrast(result, background) < 4.5; step++)
        {
            result = Mix(color, target, step * 0.1);
        }

        return result;
    }

    /// <summary>WCAG contrast ratio of two #rrggbb colours.</summary>
    public static double Contrast(string a, string b)
    {
        // Luminances are offset by 0.05, so the ratio runs from 1 (equal colours) to 21 (black on
        // white).
        return (Math.Max(Luminance(a), Luminance(b)) + 0.05)
            / (Math.Min(Luminance(a), Luminance(b)) + 0.05);
    }

    /// <summary>Linear blend of two #rrggbb colours; <paramref name="amount"/> is the share of <paramref name="with"/>.</summary>
    public static string Mix(string color, string with, double amount)
    {
        // Rounds to the nearest integer; amounts outside 0–1 can push a channel beyond 0–255 and
        // break the two-digit hex.
        static int Blend(int x, int y, double t) => (int)Math.Round(x + (y - x) * t);
        var (r, g, b) = Parse(color);
        var (r2, g2, b2) = Parse(with);
        return $"#{Blend(r, r2, amount):x2}{Blend(g, g2, amount):x2}{Blend(b, b2, amount):x2}";
    }

    private static string Rgb(string color)
    {
        var (r, g, b) = Parse(color);
        return $"{r}, {g}, {b}";
    }

    private static double Luminance(string color)
    {
        static double Channel(int c)
        {
            var s = c / 255.0;
            // The sRGB linearisation with the 0.03928 break point WCAG uses.
            return s <= 0.03928 ? s / 12.92 : Math.Pow((s + 0.055) / 1.055, 2.4);
        }
        var (r, g, b) = Parse(color);
        return (0.2126 * Channel(r)) + (0.7152 * Channel(g)) + (0.0722 * Channel(b));
    }

    /// <summary>
    /// Expects exactly "#rrggbb"; shorthand "#rgb", names or a missing hash throw or misparse.
    /// </summary>
    private static (int R, int G, int B) Parse(string color) =>
        (int.Parse(color.AsSpan(1, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture),
         int.Parse(color.AsSpan(3, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture),
         int.Parse(color.AsSpan(5, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture));
}
