using System.Security.Cryptography;
using Microsoft.Extensions.Localization;

namespace CustomerPortal.Services.M365;

/// <summary>
/// Opens the portal's one connection to Microsoft Graph: the stored settings, the active
/// certificate and an application token. The write and upload forms also need the document
/// library to be known and the site permission (Sites.Selected) in the token. Whatever is missing
/// is a <see cref="GraphNotReadyException"/> with a message the caller can show.
/// </summary>
public class GraphConnector(
    MicrosoftSettingsStore settingsStore, GraphCertificateStore certificates, IGraphTokenSource tokens,
    IHttpClientFactory httpFactory, IStringLocalizer<SharedResource> L, ILogger<GraphConnector> logger)
{
    public async Task<GraphConnection> ConnectAsync(CancellationToken ct = default, bool requireWrite = false,
        bool requireUploadTier = false)
    {
        var settings = await settingsStore.GetAsync(ct);
        if (!settings.IsComplete)
            throw new GraphNotReadyException(L["Microsoft 365 is not connected yet. An owner can connect it under Settings > Microsoft 365."]);

        string token;
        try
        {
            using var certificate = await certificates.LoadForSignInAsync(null, ct)
                ?? throw new GraphNotReadyException(L["The Microsoft 365 connection has no active certificate."]);
            token = await tokens.GetTokenAsync(settings.TenantId!, settings.ClientId!, certificate, ct);
        }
        catch (Exception ex) when (ex is Azure.Identity.AuthenticationFailedException or CryptographicException
                                       or HttpRequestException)
        {
            logger.LogWarning("Signing in to Microsoft 365 failed: {Error}", ex.GetType().Name);
            throw new GraphNotReadyException(L["The portal could not sign in to Microsoft 365. Run the connection check under Settings > Microsoft 365 for the reason."]);
        }

        var driveId = await settingsStore.GetValueAsync(MicrosoftSettingsStore.DriveIdKey, ct);
        if (requireWrite || requireUploadTier)
        {
            if (driveId is null)
                throw new GraphNotReadyException(L["The SharePoint library is not known yet. Run the connection check under Settings > Microsoft 365."]);
            if (!GraphClient.ReadRoles(token).Contains("Sites.Selected", StringComparer.OrdinalIgnoreCase))
                throw new GraphNotReadyException(L["The app does not have the Sites.Selected permission with admin consent yet."]);
        }
        return new GraphConnection(new GraphClient(httpFactory.CreateClient("graph"), token), settings, driveId ?? "");
    }

    /// <summary>The write form under its other name.</summary>
    public Task<GraphConnection> ConnectAsync(CancellationToken ct, bool allowWrite)
        => ConnectAsync(ct, requireWrite: allowWrite);
}
