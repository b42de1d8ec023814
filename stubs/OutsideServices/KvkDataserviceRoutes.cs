// Stand-in for the KVK Dataservice (SOAP over mutual TLS: ophalenInschrijving and the UBO extract).
// It listens on its own port, https://127.0.0.1:<KvkDataservicePort, default 5092>, with a server
// certificate and its own root made at start and written to <data>/kvk-dataservice/certificates.pem:
// a try or test drops that file on /Admin/KvkDataservice as KVK's certificates, which is how the
// portal trusts KVK's server. A client certificate is required (any; the portal's own check is the point).
// The answer is computed from <data>/kvk-dataservice/<kvkNummer>.xml (inschrijving) or
// <kvkNummer>.ubo.xml (UBO extract): the contents of the "product" element as KVK delivers them
// (maatschappelijkeActiviteit …). An unknown number gets a notice "fout" IPD0004. Not signed.
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Linq;
using Microsoft.AspNetCore.Server.Kestrel.Https;

public static class KvkDataserviceRoutes
{
    private static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";

    public static void Map(WebApplication app, string dataDirectory)
    {
        var port = int.Parse(app.Configuration["KvkDataservicePort"] ?? "5092");
        var directory = Path.Combine(dataDirectory, "kvk-dataservice");
        Directory.CreateDirectory(directory);
        var (certificate, root) = ServerCertificate();
        File.WriteAllText(Path.Combine(directory, "certificates.pem"), certificate.ExportCertificatePem() + "\n" + root.ExportCertificatePem() + "\n");

        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, port, listen => listen.UseHttps(new HttpsConnectionAdapterOptions
        {
            ServerCertificate = certificate,
            ClientCertificateMode = ClientCertificateMode.RequireCertificate,
            ClientCertificateValidation = (_, _, _) => true,
        })));
        var service = builder.Build();
        service.MapPost("/", async (HttpRequest request) =>
        {
            var envelope = XDocument.Parse(await new StreamReader(request.Body).ReadToEndAsync());
            var body = envelope.Root?.Element(Soap + "Body")?.Elements().FirstOrDefault();
            if (body is null) return Results.BadRequest();
            var number = body.Descendants().FirstOrDefault(e => e.Name.LocalName == "kvkNummer")?.Value.Trim() ?? "";
            var ubo = body.Name.LocalName.StartsWith("opvragenKvkUittrekselUboRegister", StringComparison.Ordinal);
            var file = Path.Combine(directory, number + (ubo ? ".ubo.xml" : ".xml"));
            XNamespace ns = body.Name.Namespace;
            var response = new XElement(ns + body.Name.LocalName.Replace("Request", "Response"),
                File.Exists(file) && number.All(char.IsAsciiDigit)
                    ? [new XElement(ns + "meldingen"), new XElement(ns + "peilmoment", DateTime.UtcNow.ToString("yyyyMMddHHmmssfff")),
                       new XElement(ns + "product", XElement.Parse("<product>" + File.ReadAllText(file) + "</product>").Elements())]
                    : [new XElement(ns + "meldingen", new XElement(ns + "fout",
                        new XElement(ns + "code", "IPD0004"), new XElement(ns + "omschrijving", "Het KvK-nummer is niet gevonden.")))]);
            return Results.Text(new XDocument(new XElement(Soap + "Envelope", new XElement(Soap + "Body", response))).ToString(),
                "text/xml");
        });
        _ = service.StartAsync();
    }

    /// <summary>A server certificate for 127.0.0.1 (and localhost), issued by a root made with it; both good for a year.</summary>
    private static (X509Certificate2 Server, X509Certificate2 Root) ServerCertificate()
    {
        var from = DateTimeOffset.UtcNow.AddDays(-1);
        using var rootKey = RSA.Create(2048);
        var rootRequest = new CertificateRequest("CN=KVK stand-in root", rootKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        rootRequest.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        rootRequest.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
        using var root = rootRequest.CreateSelfSigned(from, from.AddYears(1).AddDays(1));

        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddIpAddress(IPAddress.Loopback);
        names.AddDnsName("127.0.0.1");
        names.AddDnsName("localhost");
        request.CertificateExtensions.Add(names.Build());
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new("1.3.6.1.5.5.7.3.1")], false));
        using var issued = request.Create(root, from, from.AddYears(1), [1, 2, 3, 4, 5, 6, 7, 8]);
        using var withKey = issued.CopyWithPrivateKey(key);
        return (X509CertificateLoader.LoadPkcs12(withKey.Export(X509ContentType.Pfx), null),
            X509CertificateLoader.LoadCertificate(root.Export(X509ContentType.Cert)));
    }
}
