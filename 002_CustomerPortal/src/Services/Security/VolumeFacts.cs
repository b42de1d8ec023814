namespace CustomerPortal.Services.Security;

/// <summary>
/// Any Source other than exactly "wmi" (case-sensitive) is decoded through ShellValue.
/// </summary>
public sealed record VolumeFacts(
    string Drive, string Source, int? ProtectionStatus = null, int? ConversionStatus = null,
    double? Percent = null, int? ShellValue = null)
{
    /// <summary>
    /// BitLocker state from whichever of the two wire shapes this volume came in. A row with
    /// neither WMI nor shell values is <see cref="BitLockerState.Unknown"/>, not off.
    /// </summary>
    public BitLockerState State => Source == "wmi"
        ? FromWmi(ProtectionStatus, ConversionStatus)
        : FromShell(ShellValue);

    /// <summary>The drive letter with its colon ('C:'). '' if the drive is empty.</summary>
    public string Letter => Drive.Length > 0 ? char.ToUpperInvariant(Drive[0]) + ":" : "";

    /// <summary>
    /// State from the WMI protection status (0 off, 1 on) and conversion status. Without a
    /// recognised conversion status the protection status alone decides.
    /// </summary>
    public static BitLockerState FromWmi(int? protection, int? conversion)
    {
        // Conversion codes outside 0–5 fall through, and protection alone then decides the state.
        if (conversion != null)
        {
            switch (conversion)
            {
                case 0:
                    return BitLockerState.Off;
                case 1:
                    // When the volume is fully encrypted but protection is 0, it is reported as
                    // Suspended. Any other protection value, including null, is reported as
                    // Locked.
                    return protection == 1 ? BitLockerState.On : protection == 0 ? BitLockerState.Suspended : BitLockerState.Locked;
                case 2 or 4:
                    return BitLockerState.Encrypting;
                case 3 or 5:
                    return BitLockerState.Decrypting;
            }
        }
        // With no usable conversion status and a null or unrecognised protection value, the result
        // is Unknown rather than Off.
        return protection switch
        {
            0 => BitLockerState.Off,
            1 => BitLockerState.On,
            _ => BitLockerState.Unknown,
        };
    }

    /// <summary>
    /// State from the value the probe script emits for a volume read from the shell.
    /// </summary>
    public static BitLockerState FromShell(int? value) => value switch
    {
        1 or 6 => BitLockerState.On,
        2 or 8 => BitLockerState.Off,
        3 => BitLockerState.Encrypting,
        4 => BitLockerState.Decrypting,
        5 => BitLockerState.Suspended,
        _ => BitLockerState.Unknown,
    };
}
