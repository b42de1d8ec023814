namespace CustomerPortal.Services.M365;

/// <summary>
/// Looks at the portal's own certificate from <i>outside</i>.
/// </summary>
/// <remarks>
/// <para>
/// Connecting is what a browser does, so this sees the certificate that is
/// actually being served.
/// </para>
/// <para>
/// Validation is switched off for this connection <i>only</i>: this is the
/// one caller that must be able to look at a certificate that has already
/// gone bad, and a trusted connection would refuse to hand it over.
/// </para>
/// </remarks>
public sealed class TlsCertificateProbe : IPublicCertificateProbe
	{
	public async Task<DateTimeOffset?> NotAfterAsync(Uri address, CancellationToken ct)
		{
		// Linked so either host shutdown or ten seconds ends connect and handshake together.
		using var timeout=CancellationTokenSource.CreateLinkedTokenSource(ct);
		timeout.CancelAfter(TimeSpan.FromSeconds(10));

		using var tcp=new System.Net.Sockets.TcpClient();

		await tcp.ConnectAsync(address.Host, address.Port, timeout.Token);

		// Accepting every certificate here lets an expired or mismatched one still be read.
		await using var ssl=new System.Net.Security.SslStream(tcp.GetStream(), leaveInnerStreamOpen: false,
			(_, _, _, _) => true);

		// TargetHost sends the host name, so the server picks the certificate browsers get.
		await ssl.AuthenticateAsClientAsync(
			new System.Net.Security.SslClientAuthenticationOptions { TargetHost=address.Host },
			timeout.Token);

		// NotAfter is local time; converting keeps the offset zero.
		return ssl.RemoteCertificate is System.Security.Cryptography.X509Certificates.X509Certificate2 c
			? new DateTimeOffset(c.NotAfter.ToUniversalTime(), TimeSpan.Zero)
			: null;
		}
	}
