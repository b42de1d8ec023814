using System.Formats.Asn1;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace CustomerPortal.Services.Signing;

/// <summary>
/// What a certificate's qcStatements say: whether it is qualified, of which type, and whether its key is on a
/// qualified signature creation device.
/// </summary>
public sealed record QualifiedInfo(bool Qualified, QualifiedType? Type, bool KeyOnQscd)
{
	public static readonly QualifiedInfo None = new(false, null, false);
}

/// <summary>.NET does not surface qcStatements, so this reads the extension itself.</summary>
public static class QualifiedCertificate
{
	/// <summary>The qcStatements extension.</summary>
	public const string QcStatementsOid = "1.3.6.1.5.5.7.1.3";

	/// <summary>The compliance statement: this certificate is qualified.</summary>
	public const string QcComplianceOid = "0.4.0.1862.1.1";

	/// <summary>The key is on a qualified signature creation device.</summary>
	public const string QcSscdOid = "0.4.0.1862.1.4";

	/// <summary>The signer's type. The value names the purpose: a seal is for legal persons.</summary>
	public const string QcTypeOid = "0.4.0.1862.1.6";
	public const string QcTypeSignatureOid = "0.4.0.1862.1.6.1";
	public const string QcTypeSealOid = "0.4.0.1862.1.6.2";
	public const string QcTypeWebOid = "0.4.0.1862.1.6.3";

	// ETSI EN 319 411-2 policies. When qcStatements names no type, the type is read off the policy instead.
	private const string PolicyNaturalPerson = "0.4.0.194112.1.0";
	private const string PolicyNaturalPersonQscd = "0.4.0.194112.1.2";
	private const string PolicyLegalPerson = "0.4.0.194112.1.1";
	private const string PolicyLegalPersonQscd = "0.4.0.194112.1.3";
	private const string PolicyWebsite = "0.4.0.194112.1.4";
	private const string CertificatePoliciesOid = "2.5.29.32";

	/// <summary>
	/// Returns None unless the qcStatements extension parses and contains the compliance statement.
	/// The type and QSCD flag are only reported for qualified certificates.
	/// </summary>
	public static QualifiedInfo Read(X509Certificate2 certificate)
	{
		var extension = certificate.Extensions[QcStatementsOid];
		if (extension is null)
		{
			return QualifiedInfo.None;
		}

		var statements = ReadStatements(extension.RawData);
		// A qcStatements extension that cannot be parsed counts the same as a missing compliance
		// statement: the certificate is not qualified.
		if (statements is null || !statements.ContainsKey(QcComplianceOid))
		{
			return QualifiedInfo.None;
		}

		var type = statements.TryGetValue(QcTypeOid, out var types) && types is not null
			? TypeFrom(types)
			: null;
		// The type is taken from the QcType statement first, then from the certificate policies.
		// If neither names one, it falls back to the enum's default value, so a qualified result
		// always carries a type.
		return new QualifiedInfo(true, type ?? TypeFromPolicies(certificate) ?? default(QualifiedType), statements.ContainsKey(QcSscdOid));
	}

	/// <summary>statement id to the OIDs in its statementInfo; a statement's info is null when it had none.</summary>
	private static Dictionary<string, List<string>?>? ReadStatements(byte[] raw)
	{
		try
		{
			var result = new Dictionary<string, List<string>?>(StringComparer.Ordinal);
			var outer = new AsnReader(raw, AsnEncodingRules.DER).ReadSequence();
			while (outer.HasData)
			{
				var statement = outer.ReadSequence();
				var id = statement.ReadObjectIdentifier();
				List<string>? info = null;
				// Only the QcType statement's info is read. Every other statement is recorded with
				// null info, and its contents are skipped.
				if (id == QcTypeOid && statement.HasData)
				{
					info = [];
					var types = statement.ReadSequence();
					while (types.HasData)
					{
						info.Add(types.ReadObjectIdentifier());
					}
				}

				// If a statement id occurs twice, the later one overwrites the earlier one.
				result[id] = info;
			}

			return result;
		}
		catch (Exception ex) when (ex is AsnContentException or CryptographicException)
		{
			// Null tells Read the extension could not be parsed. Only ASN.1 and cryptographic
			// exceptions are turned into null; any others propagate.
			return null;
		}
	}

	private static QualifiedType? TypeFrom(List<string> types)
	{
		// The order of these checks sets the precedence when several types are listed: seal, then
		// signature, then website.
		if (types.Contains(QcTypeSealOid)) return QualifiedType.Seal;
		if (types.Contains(QcTypeSignatureOid)) return QualifiedType.Signature;
		if (types.Contains(QcTypeWebOid)) return QualifiedType.Website;
		return null;
	}

	/// <summary>The type, from the certificate policies, when qcStatements names none.</summary>
	private static QualifiedType? TypeFromPolicies(X509Certificate2 certificate)
	{
		var extension = certificate.Extensions[CertificatePoliciesOid];
		if (extension is null)
		{
			return null;
		}

		var ids = new List<string>();
		try
		{
			var policies = new AsnReader(extension.RawData, AsnEncodingRules.DER).ReadSequence();
			while (policies.HasData)
			{
				// Only the policy identifier is read. Policy qualifiers are not read.
				ids.Add(policies.ReadSequence().ReadObjectIdentifier());
			}
		}
		catch (AsnContentException)
		{
			// Only AsnContentException is caught here, unlike ReadStatements. A policies extension
			// that cannot be parsed yields no type, not a failure.
			return null;
		}

		// As with qcStatements, a legal-person policy wins over a natural-person one when both are
		// present.
		if (ids.Any(p => p is PolicyLegalPerson or PolicyLegalPersonQscd)) return QualifiedType.Seal;
		if (ids.Any(p => p is PolicyNaturalPerson or PolicyNaturalPersonQscd)) return QualifiedType.Signature;
		if (ids.Contains(PolicyWebsite)) return QualifiedType.Website;
		return null;
	}
}
