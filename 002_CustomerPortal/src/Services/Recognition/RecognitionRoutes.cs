using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ApplicationModels;

namespace CustomerPortal.Services.Recognition;

/// <summary>
/// The Recognition area is administration, so it lives under Settings. The pages moved to
/// /Admin/Settings/Recognition/..., with their code kept under /Admin/Recognition.
///
/// Every other route in the portal is one thing — one URL, one page — and keeping these at the old
/// addresses too would reintroduce two URLs for the same page, which the portal avoids everywhere.
/// Anything already bookmarked is sent on to the new address rather than left to 404.
/// </summary>
public static class RecognitionRoutes
{
    public const string Root = "/Admin/Settings/Recognition";

    /// <summary>
    /// Page is the page the convention applies to, From the old address matched by NewPath, To the
    /// route template added for the page, and New the address a redirect sends to. For Index, To
    /// and New differ: the page is served at .../Overview but old links go to the area root.
    /// </summary>
    private static readonly (string Page, string From, string To, string New)[] Moves =
    {
        ("/Admin/Recognition/Index", "/Admin/Recognition", "/Admin/Settings/Recognition/Overview", Root),
        ("/Admin/Recognition/Learned", "/Admin/Recognition/Learned", "/Admin/Settings/Recognition/Learned", "/Admin/Settings/Recognition/Learned"),
        ("/Admin/Recognition/Training", "/Admin/Recognition/Training", "/Admin/Settings/Recognition/Training", "/Admin/Settings/Recognition/Training"),
        ("/Admin/Recognition/Engine", "/Admin/Recognition/Engine", "/Admin/Settings/Recognition/Engine", "/Admin/Settings/Recognition/Engine"),
        ("/Admin/Recognition/Test", "/Admin/Recognition/Test", "/Admin/Settings/Recognition/Test", "/Admin/Settings/Recognition/Test"),
        ("/Admin/Recognition/Knowledge", "/Admin/Recognition/Knowledge", "/Admin/Settings/Recognition/Knowledge", "/Admin/Settings/Recognition/Knowledge")
    };

    public static void Configure(PageConventionCollection conventions)
    {
        foreach (var (page, _, target, _) in Moves)
        {
            conventions.AddPageRouteModelConvention(page, model =>
            {
                // The code folder stays out of the URL (/Admin/Recognition/Engine); the file
                // name still moves over.
                foreach (var selector in model.Selectors)
                {
                    // Existing selectors keep matching the old address but never produce links, so
                    // generated links always point at the Settings address.
                    selector.AttributeRouteModel!.SuppressLinkGeneration = true;
                }

                model.Selectors.Add(new SelectorModel
                {
                    AttributeRouteModel = new AttributeRouteModel { Template = target.TrimStart('/') }
                });

                // The Training page also answers on the bare area address, without links being
                // generated to it.
                if (page == "/Admin/Recognition/Training")
                {
                    // Root is also the redirect target for the old Index address, so that redirect
                    // lands on the Training page.
                    model.Selectors.Add(new SelectorModel
                    {
                        AttributeRouteModel = new AttributeRouteModel
                        {
                            Template = Root.TrimStart('/'),
                            SuppressLinkGeneration = true
                        }
                    });
                }
            });
        }
    }

    /// <summary>The new address of an old one, or null when the path is not one of the moved pages.</summary>
    public static string? NewPath(PathString path)
    {
        // A trailing slash and a trailing "/Index" are dropped before matching, so
        // "/Admin/Recognition/Index/" and "/admin/recognition" both map to Root; the comparison
        // ignores case.
        var value = (path.Value ?? "").TrimEnd('/');
        if (value.EndsWith("/Index", StringComparison.OrdinalIgnoreCase))
        {
            value = value[..^"/Index".Length];
        }

        foreach (var (_, from, _, to) in Moves)
        {
            if (string.Equals(value, from, StringComparison.OrdinalIgnoreCase))
            {
                return to;
            }
        }

        return null;
    }

    /// <summary>
    /// The middleware body: sends an old address on to the new one. A POST is left where it is
    /// (there is no sensible place to send those, and a form button posts to the new address).
    /// </summary>
    public static Task RedirectOldAsync(HttpContext context, Func<Task> next)
    {
        if ((HttpMethods.IsGet(context.Request.Method) || HttpMethods.IsHead(context.Request.Method))
            && NewPath(context.Request.Path) is { } path)
        {
            // The query string is carried over, so "/Admin/Recognition/Test?x=1" goes to
            // "/Admin/Settings/Recognition/Test?x=1".
            context.Response.Redirect(path + context.Request.QueryString);
            return Task.CompletedTask;
        }

        // Anything not redirected, including every POST, passes on to the rest of the pipeline.
        return next();
    }
}
