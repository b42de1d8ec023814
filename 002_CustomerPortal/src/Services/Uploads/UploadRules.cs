namespace CustomerPortal.Services.Uploads;

/// <summary>
/// What no upload rule can allow: file types that run as a program or carry macros.
/// </summary>
public static class UploadRules
{
    /// <summary>Blocked extensions, lower case with their dot.</summary>
    public static readonly IReadOnlySet<string> Blocked = new HashSet<string>
    {
        ".exe", ".com", ".bat", ".cmd", ".scr", ".pif", ".cpl", ".msi", ".msp", ".dll", ".sys",
        ".ps1", ".psm1", ".vbs", ".vbe", ".js", ".jse", ".wsf", ".wsh", ".hta", ".jar", ".lnk",
        ".reg", ".sh", ".docm", ".dotm", ".xlsm", ".xltm", ".xlam", ".pptm", ".potm", ".ppam",
        ".iso", ".img", ".vhd", ".vhdx", ".appx", ".msix",
    };
}
