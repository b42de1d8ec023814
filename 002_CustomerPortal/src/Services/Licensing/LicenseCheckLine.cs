namespace CustomerPortal.Services.Licensing;

/// <summary>
/// The last licence check that went well, if there was one yet.
/// </summary>
/// <param name="LastGoodCheckUtc">When the last check went well.</param>
public sealed record LicenseCheckLine(DateTimeOffset? LastGoodCheckUtc);
