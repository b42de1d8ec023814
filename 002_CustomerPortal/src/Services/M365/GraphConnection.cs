namespace CustomerPortal.Services.M365;

/// <summary>
/// One signed-in connection to Microsoft Graph: the client, the settings it was made from and the
/// document library (drive) of the customer folders.
/// </summary>
public sealed record GraphConnection(GraphClient Graph, MicrosoftSettings Settings, string DriveId);
