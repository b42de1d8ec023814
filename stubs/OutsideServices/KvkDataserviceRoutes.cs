// Stand-in for the KVK Dataservice (SOAP over mutual TLS: ophalenInschrijving and the UBO extract).
// It listens on its own port, https://127.0.0.1:<KvkDataservicePort, default 5092>, with a server
// certificate and its own root made at start and written to <data>/kvk-dataservice/certificates.pem:
// a try or test drops that file on /Admin/KvkDataservice as KVK's certificates, which is how the
// portal trusts KVK's server. A client certificate is required (any; the portal's own check is the point).
// The answer is computed from <data>/kvk-dataservice/<kvkNummer>.xml (inschrijving) or
// <kvkNummer>.ubo.xml (UBO extract): the contents of the "product" element as KVK delivers them
// (maatschappelijkeActiviteit …). An unknown number gets a notice "fout" IPD0004. Each answer is signed
// as KVK signs its answers: with the server certificate that certificates.pem publishes, in a WS-Security
// header (the certificate as BinarySecurityToken, an exc-c14n/RSA-SHA256 signature over the Body by its wsu:Id).
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
using System.Xml.Linq;
using Microsoft.AspNetCore.Server.Kestrel.Https;

public static class KvkDataserviceRoutes
{
    private static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
    private static readonly XNamespace Wsse = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd";
    private static readonly XNamespace Wsu = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd";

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
            return Results.Text(Signed(response, certificate), "text/xml");
        });
        _ = service.StartAsync();
    }

    /// <summary>The envelope around <paramref name="response"/>, signed with <paramref name="certificate"/>.</summary>
    private static string Signed(XElement response, X509Certificate2 certificate)
    {
        var envelope = new XElement(Soap + "Envelope",
            new XAttribute(XNamespace.Xmlns + "soap", Soap), new XAttribute(XNamespace.Xmlns + "wsse", Wsse), new XAttribute(XNamespace.Xmlns + "wsu", Wsu),
            new XElement(Soap + "Header", new XElement(Wsse + "Security",
                new XElement(Wsse + "BinarySecurityToken", Convert.ToBase64String(certificate.RawData)))),
            new XElement(Soap + "Body", new XAttribute(Wsu + "Id", "Body"), response));
        var doc = new XmlDocument { PreserveWhitespace = true };
        doc.LoadXml(envelope.ToString(SaveOptions.DisableFormatting));

        using var key = certificate.GetRSAPrivateKey();
        var signed = new WsuIdSignedXml(doc) { SigningKey = key };
        signed.SignedInfo.CanonicalizationMethod = SignedXml.XmlDsigExcC14NTransformUrl;
        signed.SignedInfo.SignatureMethod = SignedXml.XmlDsigRSASHA256Url;
        var reference = new Reference("#Body") { DigestMethod = SignedXml.XmlDsigSHA256Url };
        reference.AddTransform(new XmlDsigExcC14NTransform());
        signed.AddReference(reference);
        signed.ComputeSignature();
        doc.GetElementsByTagName("Security", Wsse.NamespaceName)[0]!.AppendChild(doc.ImportNode(signed.GetXml(), true));
        return doc.OuterXml;
    }

    /// <summary>Finds a referenced element by its wsu:Id, which SignedXml does not know.</summary>
    private sealed class WsuIdSignedXml(XmlDocument doc) : SignedXml(doc)
    {
        public override XmlElement? GetIdElement(XmlDocument? document, string idValue) =>
            document?.SelectSingleNode($"//*[@*[local-name()='Id' and namespace-uri()='{Wsu.NamespaceName}']='{idValue}']") as XmlElement;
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
