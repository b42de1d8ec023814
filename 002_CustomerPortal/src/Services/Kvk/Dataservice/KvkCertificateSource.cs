/*
 * Where the certificate comes from; None is zero, so an unset value means none.
 */
namespace CustomerPortal.Services.Kvk.Dataservice;

public enum KvkCertificateSource
{
    None,
    WindowsStore,
    Upload,
}
