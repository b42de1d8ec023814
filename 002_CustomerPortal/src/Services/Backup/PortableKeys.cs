namespace CustomerPortal.Services.Backup;

using System.IO;
using System.Xml.Linq;
using Microsoft.AspNetCore.DataProtection.XmlEncryption;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;

/// <summary>
/// Data Protection keys as they travel in a backup: the elements marked as needing encryption are
/// wrapped, together with the type of the decryptor that can open them again, and unwrapped when
/// the keyring is read back.
/// </summary>
public static class PortableKeys
{
    /// <summary>The namespace of the Data Protection key files, so the wrapped secret names it consistently.</summary>
    public static readonly XNamespace DataProtectionNamespace = "http://schemas.asp.net/2015/03/dataProtection";

    /// <summary>The element whose child is an encrypted secret.</summary>
    public static readonly XName EncryptedSecret = DataProtectionNamespace + "encryptedSecret";

    /// <summary>Set on the element holding a secret; the protection pass looks for it.</summary>
    public static readonly XName RequiresEncryption = DataProtectionNamespace + "requiresEncryption";

    /// <summary>The attribute that names the decryptor of a wrapped secret.</summary>
    private const string DecryptorTypeAttribute = "decryptorType";

    /// <summary>True when a key's secrets travel wrapped rather than in the clear.</summary>
    public static bool IsWrapped(XElement key) => key.DescendantsAndSelf(EncryptedSecret).Any();

    /// <summary>True when the key carries a secret that should travel encrypted.</summary>
    public static bool NeedsProtection(XElement key) =>
        key.DescendantsAndSelf().Any(IsMarked);

    /// <summary>
    /// A copy of the key with its wrapped secrets decrypted, so the ordinary readers can take it.
    /// </summary>
    public static XElement Unwrap(XElement key, IServiceProvider services)
    {
        // Working on a copy leaves the caller's key untouched even when a decryption fails partway
        // through.
        XElement copy = new(key);
        // The matches are gathered into a list first because replacing elements while enumerating
        // the live query would break the enumeration.
        foreach (XElement wrapped in copy.DescendantsAndSelf(EncryptedSecret).ToList())
        {
            string? typeName = (string?)wrapped.Attribute(DecryptorTypeAttribute)
                ?? throw new InvalidDataException("A Data Protection key names no decryptor.");
            IXmlDecryptor decryptor = CreateDecryptor(typeName, services);
            // Single throws unless the wrapper holds exactly one child element, so a damaged
            // wrapper fails here instead of decrypting the wrong element.
            XElement encrypted = new(wrapped.Elements().Single());
            wrapped.ReplaceWith(decryptor.Decrypt(encrypted));
        }
        return copy;
    }

    /// <summary>
    /// A copy of the key with each marked element wrapped by <paramref name="encryptor" />. Without
    /// one the key is copied exactly as it is.
    /// </summary>
    public static XElement Protect(XElement key, IXmlEncryptor? encryptor)
    {
        // Nothing to encrypt with: leave the key exactly as it is.
        if (encryptor is null) return new(key);

        // Wrap the marked elements one by one, searching the document again after every change:
        // ReplaceWith detaches the element that was wrapped.
        XDocument document = new(new XElement(key));
        // The query runs again from the root on every pass because the previous replacement
        // changed the tree; the loop ends once no element still carries a true marker.
        while (document.Root!.DescendantsAndSelf().FirstOrDefault(IsMarked) is { } marked)
        {
            // The encryptor works on an element that is a document of its own.
            XElement element = new(marked);
            // Creating the document gives the copied element a parent document, so the encryptor
            // sees it as a document root rather than a loose fragment.
            _ = new XDocument(element);
            EncryptedXmlInfo wrapped = encryptor.Encrypt(element);
            // The replacement no longer carries the marker, which is what lets the loop finish.
            // Recording the decryptor's assembly-qualified name is what lets Unwrap find it again.
            marked.ReplaceWith(new XElement(EncryptedSecret,
                new XAttribute(DecryptorTypeAttribute, wrapped.DecryptorType.AssemblyQualifiedName!),
                wrapped.EncryptedElement));
        }
        return document.Root;
    }

    /// <summary>
    /// The encryptor of THIS machine (DPAPI, machine-wide) on Windows; none elsewhere.
    /// </summary>
    public static IXmlEncryptor? ThisPcEncryptor() =>
        OperatingSystem.IsWindows()
            ? new DpapiXmlEncryptor(protectToLocalMachine: true, NullLoggerFactory.Instance)
            : null;

    /// <summary>
    /// A missing attribute counts as false; a value that is not a valid boolean makes the cast
    /// throw.
    /// </summary>
    private static bool IsMarked(XElement element) =>
        (bool?)element.Attribute(RequiresEncryption) ?? false;

    private static IXmlDecryptor CreateDecryptor(string typeName, IServiceProvider services)
    {
        // When the full name does not resolve, try the type and assembly name alone.
        Type type = Type.GetType(typeName, throwOnError: false)
            ?? Type.GetType(string.Join(",", typeName.Split(',').Take(2)), throwOnError: false)
            ?? throw new InvalidDataException($"The Data Protection decryptor {typeName} is not available.");
        // The type name comes from the key file, so only types implementing IXmlDecryptor are ever
        // instantiated.
        if (!typeof(IXmlDecryptor).IsAssignableFrom(type))
        {
            throw new InvalidDataException($"{type.FullName} is not a Data Protection decryptor.");
        }

        // Decryptors that take a service provider get one; anything else is created without.
        if (type.GetConstructor([typeof(IServiceProvider)]) is { } takesServices)
        {
            // When no service provider is passed in, an empty one is used so the constructor still
            // gets a non-null argument.
            return (IXmlDecryptor)takesServices.Invoke([services ?? EmptyServices.Instance]);
        }
        return (IXmlDecryptor)Activator.CreateInstance(type)!;
    }

    private sealed class EmptyServices : IServiceProvider
    {
        public static readonly EmptyServices Instance = new();

        public object? GetService(Type serviceType) => null;
    }
}
