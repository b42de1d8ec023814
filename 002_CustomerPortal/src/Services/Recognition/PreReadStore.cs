using System;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.DataProtection;

namespace CustomerPortal.Services.Recognition;

/// <summary>
/// Holds a picture's read in a protected file beside the picture, so it can be picked up again later.
/// </summary>
public class PreReadStore
{
    /// <remarks>A file that can no longer be unprotected is treated the same as a missing one.</remarks>
    private readonly IDataProtector _protector;

    public PreReadStore(IDataProtectionProvider protection)
    {
        // The purpose string ties protected files to this use. Changing it makes every existing
        // file fail to unprotect, and those files then load as null.
        _protector = protection.CreateProtector("CustomerPortal.PreRead.v1");
    }
    public void Save(string filePath, PreRead read)
    {
        var plain = JsonSerializer.SerializeToUtf8Bytes(read);
        // The file sits beside the picture at its path plus Extension and overwrites any earlier
        // read.
        File.WriteAllBytes(filePath + Extension, _protector.Protect(plain));
    }

    public PreRead? Load(string filePath)
    {
        var path = filePath + Extension;
        // A missing file means nothing has been read before. Unreadable, unprotectable or
        // malformed files are also treated as absent.
        if (!File.Exists(path)) return null;
        try
        {
            return JsonSerializer.Deserialize<PreRead>(_protector.Unprotect(File.ReadAllBytes(path)));
        }
        catch (Exception ex) when (ex is JsonException or CryptographicException or IOException or NotSupportedException)
        {
            return null;
        }
    }

    public const string Extension = ".read";

    public static void Delete(string filePath)
    {
        var path = filePath + Extension;
        if (File.Exists(path)) File.Delete(path);
    }
}
