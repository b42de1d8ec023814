using System.ComponentModel.DataAnnotations;

namespace CustomerPortal.Services.Licensing;

/// <summary>Options for the usage reports: the address they go to.</summary>
public sealed class UsageReportOptions
{
    /// <summary>
    /// The same section the status file options are bound from.
    /// </summary>
    public const string Section = "Licensing";

    /// <summary>The default address of the portal owner.</summary>
    public const string DefaultTo = "info@portal-owner.example";

    /// <summary>
    /// The address the usage reports go to. Somebody who wants them somewhere else just
    /// sets another address.
    /// </summary>
    [EmailAddress]
    public string UsageReportTo { get; set; } = DefaultTo;
}
