using Microsoft.Extensions.Options;

namespace CustomerPortal.Services;

/// <summary>
/// Builds absolute links for mail and invitations: from the configured public address when it is
/// set, else from the request that is being handled.
/// </summary>
public class PortalLinks(IOptions<PortalOptions> options)
{
    public string Build(HttpRequest request, string path = "")
    {
        var configured = options.Value.PublicBaseUrl?.Trim().TrimEnd('/');
        var root = string.IsNullOrEmpty(configured)
            ? $"{request.Scheme}://{request.Host}{request.PathBase}"
            : configured;
        return root + path;
    }
}
