using System.Security.Cryptography.X509Certificates;

namespace CustomerPortal.Services.Kvk.Dataservice;

// The certificates of the dropped files, sorted by environment, or the error that stopped the sorting.
public sealed record KvkCertificateDropResult(
    IReadOnlyDictionary<KvkDataserviceEnvironment, KvkCertificateSet> Sets,
    IReadOnlyDictionary<KvkDataserviceEnvironment, IReadOnlyList<string>> Files,
    string? Error,
    IReadOnlyList<string> ErrorArgs,
    int Ignored)
{
    public bool Ok => Error is null;
}

// Certificates belong to an environment by their KVK server certificate: a loose file holding none
// is added to every environment that was found.
public static class KvkCertificateDrop
{
    public const string NoKvkServer =
        "{0} has no server certificate of KVK, so the portal cannot tell which environment it is for. " +
        "Drop the ZIP files from KVK's page as you downloaded them.";

    public const string NotKvkServer =
        "{0} holds a server certificate that is not KVK's ({1}). Drop only KVK's certificates.";

    public const string ServerMissing =
        "Also drop KVK's server certificate (dataservice.kvk.nl or dataservice.preprod.kvk.nl): from " +
        "these files alone the portal cannot tell which environment they are for.";

    private static string Host(KvkDataserviceEnvironment environment) =>
        new Uri(KvkDataserviceClient.Endpoint(environment)).Host.ToLowerInvariant();

    // Every name a server certificate answers to: its SAN DNS names and its CN.
    public static IReadOnlyList<string> HostNames(X509Certificate2 certificate) =>
        certificate.Extensions.OfType<X509SubjectAlternativeNameExtension>()
            .SelectMany(extension => extension.EnumerateDnsNames())
            .Append(KvkCertificateSet.CommonName(certificate.SubjectName))
            .Select(name => name.Trim().TrimEnd('.').ToLowerInvariant())
            .Where(name => name.Length > 0)
            .Distinct()
            .ToList();

    // Null when it is not KVK's server certificate at all.
    public static KvkDataserviceEnvironment? EnvironmentOf(X509Certificate2 server)
    {
        var names = HostNames(server);
        // The test host is checked first, so a certificate naming both hosts counts as Test.
        if (names.Contains(Host(KvkDataserviceEnvironment.Test)))
        {
            return KvkDataserviceEnvironment.Test;
        }
        if (names.Contains(Host(KvkDataserviceEnvironment.Production)))
        {
            return KvkDataserviceEnvironment.Production;
        }

        // Ordinal suffix matching on the lower-cased names; the leading dot keeps names like
        // "notkvk.nl" from matching.
        var kvk = names.Where(name => name == "kvk.nl" || name.EndsWith(".kvk.nl", StringComparison.Ordinal)).ToList();
        if (kvk.Count == 0)
        {
            return null;
        }

        // A KVK name that is neither environment's host: "preprod" in it means test, anything else production.
        return kvk.Any(name => name.Contains("preprod", StringComparison.Ordinal))
            ? KvkDataserviceEnvironment.Test
            : KvkDataserviceEnvironment.Production;
    }

    /// <summary>
    /// Fails on the first unreadable file, foreign server certificate, ZIP without a KVK server
    /// certificate, missing server certificate overall, or a set of more than 50 certificates.
    /// </summary>
    public static KvkCertificateDropResult Sort(IReadOnlyList<(string Name, byte[] Bytes)> files)
    {
        var read = KvkCertificateReader.ReadEach(files);
        if (!read.Ok)
        {
            return Fail(read.Error!, read.ErrorArg is null ? [] : [read.ErrorArg]);
        }

        var sets = new Dictionary<KvkDataserviceEnvironment, List<X509Certificate2>>();
        var sources = new Dictionary<KvkDataserviceEnvironment, List<string>>();

        // Creates the certificate list and the file list for an environment together, so both
        // dictionaries always hold the same keys; a file name is listed once per environment.
        void Add(KvkDataserviceEnvironment environment, string file, IEnumerable<X509Certificate2> certificates)
        {
            if (!sets.TryGetValue(environment, out var into))
            {
                sets[environment] = into = [];
                sources[environment] = [];
            }
            into.AddRange(certificates);
            if (!sources[environment].Contains(file))
            {
                sources[environment].Add(file);
            }
        }

        var looseFiles = new List<(string Name, X509Certificate2 Certificate)>();
        foreach (var file in read.Files)
        {
            // A file may hold server certificates of both environments; its other certificates
            // then go into each of them.
            var servers = file.Certificates.Where(c => KvkCertificateSet.KindOf(c) == KvkCertificateKind.Server).ToList();
            var rest = file.Certificates.Where(c => KvkCertificateSet.KindOf(c) != KvkCertificateKind.Server).ToList();

            var here = new HashSet<KvkDataserviceEnvironment>();
            foreach (var server in servers)
            {
                var environment = EnvironmentOf(server);
                if (environment is null)
                {
                    // A server certificate that is not KVK's fails the whole drop, not just this file.
                    return Fail(NotKvkServer, file.Name, KvkCertificateSet.CommonName(server.SubjectName));
                }
                here.Add(environment.Value);
                Add(environment.Value, file.Name, [server]);
            }

            if (here.Count > 0)
            {
                foreach (var environment in here)
                {
                    Add(environment, file.Name, rest);
                }
            }
            else if (file.IsZip)
            {
                // A ZIP must hold KVK's server certificate; loose files without one are placed below.
                return Fail(NoKvkServer, file.Name);
            }
            else
            {
                looseFiles.AddRange(rest.Select(c => (file.Name, c)));
            }
        }

        // Reached when no file held a KVK server certificate, for example only loose intermediate
        // certificates were dropped.
        if (sets.Count == 0)
        {
            return Fail(ServerMissing);
        }

        // Loose certificates carry no environment of their own, so they go into every environment found.
        foreach (var (name, certificate) in looseFiles)
        {
            // ToList copies the keys because Add writes to sets while they are being walked.
            foreach (var environment in sets.Keys.ToList())
            {
                Add(environment, name, [certificate]);
            }
        }

        var result = sets.ToDictionary(p => p.Key, p => new KvkCertificateSet(p.Value));

        // The limit applies per environment after loose certificates were copied into each, so
        // loose files count once for every environment found.
        if (result.Values.Any(s => s.Certificates.Count > 50))
        {
            return Fail("There are more than 50 certificates in the files. Upload only KVK's certificates.");
        }

        return new KvkCertificateDropResult(
            result,
            sources.ToDictionary(p => p.Key, p => (IReadOnlyList<string>)p.Value),
            null,
            [],
            read.Ignored);
    }

    /// <summary>
    /// A failed result always has empty sets and file lists and an Ignored count of zero.
    /// </summary>
    private static KvkCertificateDropResult Fail(string error, params string[] args) => new(
        new Dictionary<KvkDataserviceEnvironment, KvkCertificateSet>(),
        new Dictionary<KvkDataserviceEnvironment, IReadOnlyList<string>>(),
        error,
        args,
        0);
}
