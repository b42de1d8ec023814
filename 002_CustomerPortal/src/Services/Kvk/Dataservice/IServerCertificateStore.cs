using System.Security.Cryptography.X509Certificates;

namespace CustomerPortal.Services.Kvk.Dataservice;

/// <summary>
/// The Windows certificate store, behind a seam — so the UI and the resolver can be
/// tested without a certificate installed on the machine.
/// </summary>
public interface IServerCertificateStore
{
    /// <summary>Every certificate a key is on, for choosing between several on offer.</summary>
    IReadOnlyList<X509Certificate2> List();
    /// <summary>Null is a real answer — the thumbprint is not installed here.</summary>
    X509Certificate2? Find(string thumbprint);
}
