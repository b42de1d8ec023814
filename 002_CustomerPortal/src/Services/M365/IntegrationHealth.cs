using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using CustomerPortal.Data;
using CustomerPortal.Services.Backup;
using CustomerPortal.Services.Expiry;
using CustomerPortal.Services.Kvk;
using CustomerPortal.Services.Licensing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;

namespace CustomerPortal.Services.M365;

/// <summary>
/// Everything the portal uses to reach the outside, and whether each of it is
/// still allowed to. A certificate or a login token that expires stops the portal's work silently, so
/// the daily health check puts it here and warns the administrator before that happens.
///
/// The storing, deciding and sending off are separate from the probing: reading a certificate off the
/// network, a record or a server needs an operating system or a network, the rest does not.
/// </summary>
public class IntegrationHealth(
	AppDbContext db,
	MicrosoftSettingsStore settingsStore,
	GraphCertificateStore certificates,
	IGraphTokenSource tokens,
	IHttpClientFactory httpFactory,
	LicenseService licenses,
	BackupSettingsStore backups,
	KvkSettingsStore kvk,
	IPublicCertificateProbe tlsProbe,
	Signing.SigningCertificateStore signing,
	IOptions<PortalOptions> portal,
	Notifier notifier,
	AuditLog audit,
	TimeProvider clock,
	ILogger<IntegrationHealth> logger,
	VirusScan.IFileScanner scanner,
	VirusScan.ScannerStatus scannerStatus
)
{
	/// <summary>The report the check keeps; the administration page and the alert both read it here.</summary>
	public const string ReportKey = "Health:LastReport";

	const string NotifiedPrefix = "Health:Notified:";

	/// <summary>The one permission that shows the portal the dates of its own certificates.</summary>
	public const string ApplicationReadPermission = "Application.Read.All";

	/// <summary>The key the findings of the virus scanner are filed under in <see cref="ReportKey"/>.</summary>
	public const string VirusScanKey = "virusscan";

	/// <summary>When a finding gets worse, in calendar time, whatever the TLS certificate's lifetime.</summary>
	public static readonly int[] Thresholds = ExpiryRule.Steps;

	/// <summary>The level a deadline puts on a finding; the deadlines mean the same everywhere they are used.</summary>
	public static HealthLevel LevelFor(DateTimeOffset expires, DateTimeOffset now, int warnDays = 60) =>
		ExpiryRule.Level(expires, now, warnDays) switch
		{
			ExpiryLevel.Ok => HealthLevel.Ok,
			ExpiryLevel.Warning => HealthLevel.Warning,
			_ => HealthLevel.Critical,
		};

	/// <summary>The deadline a certificate is down to, on its calendar rather than on the lifetime in its own copy.</summary>
	public static int? ThresholdFor(DateTimeOffset expires, DateTimeOffset now) =>
		ExpiryRule.StepFor(expires, now, 60);

	static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

	/// <summary>Reads a stored report; <c>null</c> when there is none or it cannot be read.</summary>
	public static HealthReport? ReadReport(string? json)
	{
		if (string.IsNullOrEmpty(json))
			return null;
		try
		{
			return JsonSerializer.Deserialize<HealthReport>(json, Json);
		}
		catch (JsonException)
		{
			// An unreadable stored report is treated the same as none, so the page falls back to
			// no report.
			return null;
		}
	}

	/// <summary>The last report, or <c>null</c> when there is none.</summary>
	public async Task<HealthReport?> LastReportAsync(CancellationToken ct = default)
	{
		var json = await db.Settings
			.AsNoTracking()
			.Where(s => s.Key == ReportKey)
			.Select(s => s.Value)
			.SingleOrDefaultAsync(ct);
		var report = ReadReport(json);

		// The back-up state changes without a save in this process, so it is read again now rather than
		// shown as the check last saw it. Everything else waits for the check.
		if (report is not null && report.Items.Any(i => i.Key == "backup"))
		{
			var live = new List<HealthItem>();
			// The backup finding shown is therefore judged against the current time, not the time
			// of the stored report.
			await CheckBackupAsync(live, clock.GetUtcNow(), ct);
			// live[0] is safe because CheckBackupAsync always adds exactly one item to the empty
			// list.
			report = report with { Items = report.Items.Select(i => i.Key == "backup" ? live[0] : i).ToList() };
		}

		// The scanner too: whether Defender is switched on again should not wait for the next daily check.
		// A report without a scanner finding gets one as well.
		if (report is not null && (scannerStatus.LastCleanAt
			?? scannerStatus.LastProblemAt
			?? (report.Items.All(i => i.Key != VirusScanKey) ? (DateTimeOffset?)DateTimeOffset.MinValue : null)) is not null)
		{
			var item = await VirusScannerItemAsync(scanner.Describe(), ct);
			report = report with { Items = report.Items.Where(i => i.Key != VirusScanKey).Append(item).ToList() };
		}

		return report;
	}

	/// <summary>What the virus scanner is: running, absent, or refused. Nothing is scanned; the scanners are asked directly.</summary>
	async Task CheckVirusScannerAsync(List<HealthItem> items, DateTimeOffset now, CancellationToken ct)
	{
		var info = scanner.Describe();
		if (info.Available)
		{
			// A file that nothing reaches stands in for an upload: the scanner is asked about a real
			// file, not only whether it is switched on, so a scan that fails says so before a customer does.
			var path = Path.Combine(Path.GetTempPath(), "portal-scan-check-" + Guid.NewGuid().ToString("N") + ".txt");
			try
			{
				await File.WriteAllTextAsync(path, "Customer portal: virus scanner check.", ct);
				var result = await scanner.ScanAsync(path, TimeSpan.FromMinutes(2), ct);
				// The result is recorded in scannerStatus, which VirusScannerItemAsync reads as
				// LastProblem for an available scanner.
				scannerStatus.Record(result, now);
			}
			catch (Exception e) when (e is IOException or UnauthorizedAccessException)
			{
				logger.LogWarning("Health check: the virus scanner check file could not be written: {Message}", e.Message);
			}
			finally
			{
				// The check file is always deleted, also when the scan throws; a failed delete is
				// ignored.
				try { File.Delete(path); }
				catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
			}
		}

		items.Add(await VirusScannerItemAsync(info, ct));
	}

	async Task<HealthItem> VirusScannerItemAsync(VirusScan.ScannerInfo info, CancellationToken ct)
	{
		var refuse = await db.Settings.AsNoTracking()
			.Where(s => s.Key == "VirusScan:RefuseWhenDown")
			.Select(s => s.Value)
			.SingleOrDefaultAsync(ct) == "true";
		// An unavailable scanner reports its own problem; an available one reports the last
		// problem recorded by a scan.
		var problem = info.Available ? scannerStatus.LastProblem : info.Problem;
		// Case order matters: when refusing is chosen, any problem is Critical before its specific
		// message is considered.
		return problem switch
		{
			null => new HealthItem(VirusScanKey, HealthLevel.Ok,
				"Microsoft Defender checks every upload for viruses.", [], null),

			// An upload refused for virus names stops everything the person is doing, so when no scan
			// could say so, and the administrator chose that, it says so here rather than not at all.
			_ when refuse => new HealthItem(VirusScanKey, HealthLevel.Critical,
				"The virus scanner does not work, so uploads are refused until it does. " +
				"Turn Microsoft Defender on, or accept uploads without a scan under Settings > Security alerts.",
				[], null),

			"not_windows" => new HealthItem(VirusScanKey, HealthLevel.Info,
				"Uploads are not checked for viruses: Microsoft Defender only runs on Windows.",
				[], null),

			"not_found" => new HealthItem(VirusScanKey, HealthLevel.Warning,
				"Microsoft Defender was not found on this server, so uploads are not checked for viruses. " +
				"They are accepted meanwhile.", [], null),

			"timeout" => new HealthItem(VirusScanKey, HealthLevel.Warning,
				"Microsoft Defender took too long to scan an upload, so it was accepted without a scan.",
				[], null),

			_ => new HealthItem(VirusScanKey, HealthLevel.Warning,
				"Microsoft Defender did not scan: it may be switched off, or another virus scanner took its place. " +
				"Uploads are accepted without a scan meanwhile.", [], null),
		};
	}

	/// <summary>
	/// Checks everything and stores the result.
	/// </summary>
	public async Task<HealthReport> RunAsync(CancellationToken ct = default)
	{
		var now = clock.GetUtcNow();
		var items = new List<HealthItem>();

		await CheckMicrosoftAsync(items, now, ct);
		await CheckLicenseAsync(items, now, ct);
		await CheckBackupAsync(items, now, ct);
		await CheckKvkAsync(items, ct);
		await CheckPublicCertificateAsync(items, now, ct);
		await CheckSigningAsync(items, now, ct);
		await CheckVirusScannerAsync(items, now, ct);

		var report = new HealthReport(now, items);
		await SetAsync(ReportKey, JsonSerializer.Serialize(report, Json), now, ct);

		// This must follow the report write: SetAsync looks in the local tracked settings first,
		// so report and markers share one unsaved context until SaveChangesAsync.
		var newly = await NewWarningsAsync(items, now, ct);

		// The email goes before the SaveChanges below, in one outbox: the report, the marker per finding
		// and the email are all saved together, or none is (transactional outbox).
		if (newly.Count > 0)
			await notifier.QueueHealthWarningsAsync(newly, ct);

		audit.Add("integrations.health_checked",
			detail: new
			{
				worst = report.Worst.ToString(),
				items = items.Select(i => new { i.Key, level = i.Level.ToString() }),
				alerted = newly.Select(i => i.Key),
			});
		// Nothing above this line is written to the database; a failure before it leaves the
		// previous report, markers and outbox untouched.
		await db.SaveChangesAsync(ct);
		return report;
	}

	/// <summary>
	/// The access token, the certificate behind it and its expiry date, and that the site is reachable.
	/// A certificate or a registration that does not match stops all paying work.
	/// </summary>
	async Task CheckMicrosoftAsync(List<HealthItem> items, DateTimeOffset now, CancellationToken ct)
	{
		var settings = await settingsStore.GetAsync(ct);

		// The portal's own copy of its certificate's expiry: kept since upload, needing no read permission.
		var credential = await db.GraphCredentials
			.AsNoTracking()
			.SingleOrDefaultAsync(c => c.Status == GraphCredentialStatus.Active, ct);
		if (credential is not null)
		{
			// This finding is added before the setup check, so the certificate's date is reported
			// even when Microsoft 365 is not fully connected.
			items.Add(ExpiryItem("m365.certificate", credential.NotAfter, now,
				"The portal's Microsoft 365 certificate is valid until {0}.",
				"The portal's Microsoft 365 certificate expires on {0}.",
				"The portal's Microsoft 365 certificate expired on {0}."));
		}

		if (!settings.IsComplete)
		{
			items.Add(new HealthItem("m365.setup", HealthLevel.Info,
				"Microsoft 365 is not connected yet, so there is nothing to check."));
			return;
		}

		if (credential is null)
		{
			items.Add(new HealthItem("m365.certificate", HealthLevel.Critical,
				"There is no active Microsoft 365 certificate."));
			// Without an active credential there is nothing to sign in with, so sign-in,
			// registration, site and mail are not checked.
			return;
		}

		// The login: a certificate out of date, or one the registration has already dropped, fails here
		// rather than at the first sent email and not by saying "could not connect".
		string token;
		try
		{
			// The loaded certificate is disposed as soon as the token is obtained.
			using var certificate = await certificates.LoadForSignInAsync(credential.Id, ct);
			token = await tokens.GetTokenAsync(settings.TenantId, settings.ClientId, certificate, ct);
		}
		catch (Exception e) when (e is Azure.Identity.AuthenticationFailedException
			or HttpRequestException or CryptographicException)
		{
			logger.LogWarning("Health check: Microsoft sign-in failed.");
			items.Add(new HealthItem("m365.signin", HealthLevel.Critical,
				"The portal could not sign in to Microsoft 365. Run the connection check under "
				+ "Settings > Microsoft 365 for the reason."));
			return;
		}

		// The roles are read from the token itself; without Sites.Selected the run still goes on
		// to check the registration, site and mail.
		var roles = GraphClient.ReadRoles(token);
		items.Add(roles.Contains("Sites.Selected", StringComparer.OrdinalIgnoreCase)
			? new HealthItem("m365.signin", HealthLevel.Ok,
				"Signing in to Microsoft 365 works and Sites.Selected is granted.")
			: new HealthItem("m365.signin", HealthLevel.Critical,
				"Signing in works, but the Sites.Selected permission is missing. Run the setup script again."));

		// The registration: only when the portal was granted Application.Read.All, which the setup script
		// asks for. The registration's own copy of the certificate is what makes a half replaced certificate
		// visible: the uploaded copy and the activation never have to agree for the dates to be right.
		var graph = new GraphClient(httpFactory.CreateClient("graph"), token);
		await CheckAppRegistrationAsync(items, graph, settings.ClientId, credential.Thumbprint, roles, now, ct);

		await CheckSiteAsync(items, graph, ct);
		await CheckMailAsync(items, now, ct);
	}

	/// <summary>
	/// What the app registration says: whether the active certificate is actually on it, and when its
	/// copies run out.
	/// </summary>
	async Task CheckAppRegistrationAsync(
		List<HealthItem> items,
		GraphClient graph,
		string clientId,
		string thumbprint,
		IReadOnlyList<string> roles,
		DateTimeOffset now,
		CancellationToken ct)
	{
		if (!roles.Contains(ApplicationReadPermission, StringComparer.OrdinalIgnoreCase)
			&& !roles.Contains("Application.ReadWrite.All", StringComparer.OrdinalIgnoreCase))
		{
			items.Add(new HealthItem("m365.app", HealthLevel.Info,
				"The portal may not read its own app registration (Application.Read.All is not granted), so "
				+ "only its own copy of the certificate date is checked. Download and run the setup script "
				+ "again (Microsoft 365 page): it now grants Application.Read.All, read only, so the "
				+ "certificates registered in Entra are checked too."));
			return;
		}

		JsonElement app;
		try
		{
			app = await graph.GetAsync(
				$"applications(appId='{Uri.EscapeDataString(clientId)}')?$select=keyCredentials,passwordCredentials",
				ct);
		}
		catch (GraphException)
		{
			items.Add(new HealthItem("m365.app", HealthLevel.Info,
				"Microsoft did not return the app registration, so its certificates could not be checked."));
			return;
		}

		// Sign-in already worked with this certificate, so a registered key that cannot be matched to it
		// still counts as registered; only a matched key has a date to check.
		var ownKey = ReadCredentials(app, "keyCredentials")
			.FirstOrDefault(k => string.Equals(k.Thumbprint, thumbprint, StringComparison.OrdinalIgnoreCase));

		if (ownKey.NotAfter is null)
		{
			items.Add(new HealthItem("m365.app", HealthLevel.Ok,
				"The portal signs in with its certificate, so it is registered on the app in Microsoft Entra."));
		}
		else
		{
			items.Add(ExpiryItem("m365.app", ownKey.NotAfter.Value, now,
				"The certificate registered in Microsoft Entra is valid until {0}.",
				"The certificate registered in Microsoft Entra expires on {0}.",
				"The certificate registered in Microsoft Entra expired on {0}."));
		}

		// A secret is not used by the portal at all; one about to expire is worth a line, one already gone
		// nothing can use and cluttering the checklist with it helps no one.
		var secretEnds = ReadCredentials(app, "passwordCredentials")
			.Where(s => s.NotAfter > now)
			.OrderBy(s => s.NotAfter)
			.Select(s => s.NotAfter)
			.FirstOrDefault();
		if (secretEnds is not null && secretEnds.Value - now <= TimeSpan.FromDays(60))
		{
			items.Add(new HealthItem("m365.secret", HealthLevel.Info,
				"A client secret on the app registration expires on {0}. The portal does not use it; check "
				+ "whether anything else does.", [Date(secretEnds.Value)], secretEnds.Value));
		}
	}

	static List<(string? Thumbprint, DateTimeOffset? NotAfter)> ReadCredentials(JsonElement app, string property)
	{
		var result = new List<(string?, DateTimeOffset?)>();
		if (app.ValueKind != JsonValueKind.Object || !app.TryGetProperty(property, out var credentials)
			|| credentials.ValueKind != JsonValueKind.Array)
		{
			return result;
		}

		foreach (var credential in credentials.EnumerateArray())
		{
			DateTimeOffset? notAfter =
				credential.TryGetProperty("endDateTime", out var end) && end.ValueKind == JsonValueKind.String
				&& DateTimeOffset.TryParse(end.GetString(), System.Globalization.CultureInfo.InvariantCulture,
					System.Globalization.DateTimeStyles.AssumeUniversal, out var parsed)
					? parsed
					: null;

			// The fingerprint is computed from the key itself; when there is no key, the one carried in
			// "customKeyIdentifier" is used.
			string? thumbprint = null;
			if (credential.TryGetProperty("key", out var raw) && raw.ValueKind == JsonValueKind.String)
			{
				try
				{
					// The thumbprint is the SHA-1 of the raw key bytes in upper-case hex, the same
					// form as a certificate thumbprint, compared case-insensitively against the
					// stored one.
					thumbprint = Convert.ToHexString(System.Security.Cryptography.SHA1.HashData(Convert.FromBase64String(raw.GetString()!)));
				}
				catch (FormatException)
				{
				}
			}
			if (thumbprint is null && credential.TryGetProperty("customKeyIdentifier", out var kid)
				&& kid.ValueKind == JsonValueKind.String)
			{
				try
				{
					// The identifier is decoded from Base64 and compared as hex; an unreadable one
					// leaves the thumbprint null.
					thumbprint = Convert.ToHexString(Convert.FromBase64String(kid.GetString()!));
				}
				catch (FormatException)
				{
				}
			}

			result.Add((thumbprint, notAfter));
		}
		return result;
	}

	/// <summary>That the site the portal opens (Sites.Selected, per site) is still reachable.</summary>
	async Task CheckSiteAsync(List<HealthItem> items, GraphClient graph, CancellationToken ct)
	{
		var siteId = await settingsStore.GetValueAsync("Microsoft:SiteId", ct);
		if (string.IsNullOrEmpty(siteId))
		{
			items.Add(new HealthItem("m365.site", HealthLevel.Warning,
				"The SharePoint site has not been checked yet. Run Check and finish under Settings > Microsoft 365."));
			return;
		}

		try
		{
			await graph.GetAsync($"sites/{Uri.EscapeDataString(siteId)}?$select=id", ct);
			items.Add(new HealthItem("m365.site", HealthLevel.Ok, "The SharePoint site is reachable."));
		}
		catch (GraphException e)
		{
			items.Add(new HealthItem("m365.site", HealthLevel.Critical,
				e.Status is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden
					? "The portal may no longer open the SharePoint site (Sites.Selected access was removed). Run the setup script again."
					: "The SharePoint site could not be reached. Run the connection check under Settings > Microsoft 365."));
		}
	}

	/// <summary>
	/// Whether the email is still going out: a message that failed in the last seven days, or one that
	/// has waited over an hour in the outbox after an error.
	/// </summary>
	async Task CheckMailAsync(List<HealthItem> items, DateTimeOffset now, CancellationToken ct)
	{
		var since = now.AddDays(-7);
		var failed = (await db.EmailOutbox.AsNoTracking()
			.Where(m => m.Status == EmailStatus.Failed)
			.Select(m => m.CreatedAt)
			.ToListAsync(ct)).Count(at => at >= since);

		var stuck = (await db.EmailOutbox.AsNoTracking()
			.Where(m => m.Status == EmailStatus.Pending && m.LastError != null)
			.Select(m => m.CreatedAt)
			.ToListAsync(ct)).Count(at => at <= now.AddHours(-1));

		// A failed message outranks a stuck one, so only one mail finding is ever added.
		items.Add(failed > 0
			? new HealthItem("m365.mail", HealthLevel.Critical,
				"{0} email(s) could not be sent in the last 7 days. See Settings > Email.",
				[failed.ToString(System.Globalization.CultureInfo.InvariantCulture)])
			: stuck > 0
				? new HealthItem("m365.mail", HealthLevel.Warning,
					"{0} email(s) have been waiting for more than an hour. See Settings > Email.",
					[stuck.ToString(System.Globalization.CultureInfo.InvariantCulture)])
				: new HealthItem("m365.mail", HealthLevel.Ok,
					"Emails are being sent from the sender mailbox."));
	}

	/// <summary>The license: not entered, expired, or close to it. A license also says which portal it is for.</summary>
	async Task CheckLicenseAsync(List<HealthItem> items, DateTimeOffset now, CancellationToken ct)
	{
		var state = await licenses.GetAsync(ct);
		items.Add(state.Status switch
		{
			LicenseStatus.Unlicensed => new HealthItem("license", HealthLevel.Warning,
				"No license entered: the portal runs in evaluation mode."),
			LicenseStatus.Expired => new HealthItem("license", HealthLevel.Critical,
				"The license has expired. Enter a new key under Settings > License.", [], state.License?.ExpiresAt),
			LicenseStatus.Valid when state.License?.ExpiresAt is { } expires =>
				ExpiryItem("license", expires, now, "The license is valid until {0}.", "The license expires on {0}.",
					"The license expired on {0}."),
			LicenseStatus.Valid => new HealthItem("license", HealthLevel.Ok, "The license does not expire."),
			_ => new HealthItem("license", HealthLevel.Critical,
				"The license is not valid for this portal. See Settings > License."),
		});
	}

	/// <summary>The off-site back-up: not set up, or the last successful run is too long ago to trust.</summary>
	async Task CheckBackupAsync(List<HealthItem> items, DateTimeOffset now, CancellationToken ct)
	{
		// Null means no backup is switched on and set up; otherwise Warn says whether the last success is too old.
		var backup = await backups.WarningAsync(now, ct);
		items.Add(backup switch
		{
			null => new HealthItem("backup", HealthLevel.Warning,
				"There is no off-site backup yet. Set it up under Settings > Back-up."),
			{ Warn: false } => new HealthItem("backup", HealthLevel.Ok, "The off-site backup succeeded in the last two days."),

			// A timestamp of MinValue or MaxValue is no real date: such a backup counts as not yet succeeded.
			{ LastUtc: { } last } when last != DateTimeOffset.MinValue && last != DateTimeOffset.MaxValue =>
				new HealthItem("backup", HealthLevel.Critical,
					"The last successful off-site backup was on {0}. See Settings > Back-up.", [Date(last)]),
			_ => new HealthItem("backup", HealthLevel.Critical,
				"The off-site backup has not succeeded yet. See Settings > Back-up."),
		});
	}

	/// <summary>The trade register: at the right environment, and a key to run against it.</summary>
	async Task CheckKvkAsync(List<HealthItem> items, CancellationToken ct)
	{
		var settings = await kvk.GetAsync(ct);
		items.Add(!settings.IsConfigured
			? new HealthItem("kvk", HealthLevel.Info,
				"No KVK API key: company data is not looked up in the trade register.")
			: settings.Environment == KvkEnvironment.Test || settings.IsPublicTestKey
				? new HealthItem("kvk", HealthLevel.Info, "The KVK API uses the test environment (fictitious companies).")
				: new HealthItem("kvk", HealthLevel.Ok,
					"A KVK API key for the trade register is set. KVK keys do not expire, but stop working when "
					+ "the subscription ends."));
	}

	/// <summary>
	/// The HTTPS certificate of the portal's own address. When it runs out the portal is unreachable, and
	/// the reverse proxy that renews it is silent about failing, so the deadline is read off here.
	/// Only addresses reachable from outside are checked: on localhost there is no certificate to check.
	/// </summary>
	async Task CheckPublicCertificateAsync(List<HealthItem> items, DateTimeOffset now, CancellationToken ct)
	{
		if (!Uri.TryCreate(portal.Value.PublicBaseUrl, UriKind.Absolute, out var url)
			|| url.Scheme != Uri.UriSchemeHttps || url.IsLoopback)
			return;

		DateTimeOffset? expiresAt;
		try
		{
			expiresAt = await tlsProbe.NotAfterAsync(url, ct);
		}
		catch (Exception e) when (e is System.Net.Sockets.SocketException or IOException
			or OperationCanceledException or System.Security.Authentication.AuthenticationException
			&& !ct.IsCancellationRequested)
		{
			items.Add(new HealthItem("tls", HealthLevel.Info,
				"The HTTPS certificate of {0} could not be read from this server.", [url.Host]));
			return;
		}

		// A probe that returns null adds no "tls" finding at all.
		if (expiresAt is { } notAfter)
			items.Add(ExpiryItem("tls", notAfter, now, "The HTTPS certificate of {1} is valid until {0}.",
				"The HTTPS certificate of {1} expires on {0}.", "The HTTPS certificate of {1} expired on {0}.",
				extra: url.Host, warnDays: 14));
	}

	/// <summary>
	/// The portal's own signing certificate, and the USB token behind it: the token's key disappears from
	/// the store when the token is taken away, which voids sealing, so that is named rather than left to
	/// surprise the next person who signs something.
	/// </summary>
	async Task CheckSigningAsync(List<HealthItem> items, DateTimeOffset now, CancellationToken ct)
	{
		var certificate = await signing.GetActiveAsync(ct);
		if (certificate is null)
			return;

		items.Add(ExpiryItem("signing.certificate", certificate.NotAfter, now,
			"The signing certificate is valid until {0}.", "The signing certificate expires on {0}.",
			"The signing certificate expired on {0}."));

		var token = await signing.CheckTokenAsync(ct);
		if (token is null)
			return; // a software certificate has no token to be missing

		items.Add(token.Failure switch
		{
			Signing.TokenFailure.NotFound => new HealthItem("signing.token", HealthLevel.Critical,
				"The USB token's certificate is not found on this PC. Signed documents are not sealed until "
				+ "it is back."),
			{ } => new HealthItem("signing.token", HealthLevel.Warning,
				"The USB token's certificate is found, but Windows could not open its key. Check the token "
				+ "software."),
			null when !token.HasPin => new HealthItem("signing.token", HealthLevel.Warning,
				"The USB token's certificate is found, but no PIN is saved. Enter it under Settings > Signing."),
			_ => new HealthItem("signing.token", HealthLevel.Ok,
				"The USB token's certificate is found and a PIN is saved. Test signature shows whether the "
				+ "token signs."),
		});
	}

	static HealthItem ExpiryItem(
		string key,
		DateTimeOffset expires,
		DateTimeOffset now,
		string valid,
		string expiring,
		string expired,
		string? extra = null,
		int warnDays = 60) =>
		expires <= now
			? new HealthItem(key, HealthLevel.Critical, expired, extra is null ? [Date(expires)] : [Date(expires), extra], expires)
			: new HealthItem(key, LevelFor(expires, now, warnDays),
				LevelFor(expires, now, warnDays) == HealthLevel.Ok ? valid : expiring,
				extra is null ? [Date(expires)] : [Date(expires), extra], expires);

	/// <summary>
	/// Dates are printed in UTC as yyyy-MM-dd, so a time near midnight can show as a different day
	/// than local time.
	/// </summary>
	static string Date(DateTimeOffset at) => at.UtcDateTime.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);

	/// <summary>
	/// The warnings worth sending a person, each one a single time. Dated findings and the signing
	/// findings do not come through here at all.
	/// </summary>
	async Task<List<HealthItem>> NewWarningsAsync(List<HealthItem> items, DateTimeOffset now, CancellationToken ct)
	{
		var newly = new List<HealthItem>();

		// Findings with an expiry date and all "signing." findings never get a marker, so they are
		// never queued for mail here whatever their level.
		foreach (var item in items.Where(i => i.ExpiresAt is null && !i.Key.StartsWith("signing.", StringComparison.Ordinal)))
		{
			var key = NotifiedPrefix + item.Key;
			var marker = await db.Settings.SingleOrDefaultAsync(s => s.Key == key, ct);
			// Only a Critical finding counts as failing; Warning and Info findings are never
			// mailed and clear a standing marker just as Ok does.
			var now2 = item.Level == HealthLevel.Critical ? "failing" : null;

			if (now2 is null)
			{
				// Only a "failing" marker is removed; a marker holding any other value stays as it
				// is.
				if (marker is not null && marker.Value == "failing")
					db.Settings.Remove(marker);
				continue;
			}

			// A check that will not be fixed: reported once, until someone deals with it or it gets better.
			if (marker?.Value == now2)
				continue;

			newly.Add(item);
			// The marker goes through SetAsync, so it is only added to the context here and saved
			// by the single SaveChangesAsync in RunAsync, together with the report and the queued
			// email.
			await SetAsync(key, now2, now, ct);
		}

		return newly;
	}

	/// <summary>Saves one setting, overwriting it when there is one.</summary>
	async Task SetAsync(string key, string value, DateTimeOffset now, CancellationToken ct)
	{
		// EF Core keeps a tracked local entity over a store value (by default), and the stores track theirs:
		// read the store's copy only when none is tracked here, or this health report and the store's
		// marker would quietly be one and the same copy.
		var setting = db.Settings.Local.FirstOrDefault(s => s.Key == key)
			?? await db.Settings.SingleOrDefaultAsync(s => s.Key == key, ct);
		if (setting is null)
		{
			setting = new Setting { Key = key };
			db.Settings.Add(setting);
		}

		setting.Value = value;
		setting.UpdatedAt = now;
	}

	/// <summary>
	/// What each warning means and how to deal with it, for the administration page: a warning that only
	/// names the component is not one the person can act on. The link points at the vendor's own
	/// documentation where renewing is not something the portal does for them.
	/// </summary>
	public static (string HowToFix, string? HelpUrl) HowToFix(string key) => key switch
	{
		"m365.certificate" or "m365.app" =>
			("Renew: 1. Settings > Microsoft 365 > Create a new certificate. 2. Download the setup script (step 2) and run it as a Global or Application Administrator; it uploads the new .cer to the app registration. Or upload the .cer yourself in the Microsoft Entra admin center: App registrations > the portal app > Certificates & secrets > Certificates > Upload certificate. 3. Select Test, then Activate. The old certificate keeps working until then.",
				"https://learn.microsoft.com/en-us/entra/identity-platform/how-to-add-credentials?tabs=certificate"),
		"m365.secret" =>
			("In the Microsoft Entra admin center: App registrations > the portal app > Certificates & secrets > Client secrets. Remove the secret if nothing uses it; the portal signs in with its certificate only.",
				"https://learn.microsoft.com/en-us/entra/identity-platform/how-to-add-credentials?tabs=client-secret"),
		"m365.signin" or "m365.site" =>
			("Open Settings > Microsoft 365 and select Check and finish: it names the exact problem. Missing permissions are granted again by running the setup script (step 2) as an administrator.",
				"https://learn.microsoft.com/en-us/graph/permissions-selected-overview"),
		"m365.mail" =>
			("Open Settings > Email for the error. Then use Send test email under Settings > Microsoft 365. If sending is refused, run the setup script (step 2) again; Exchange can take up to two hours.",
				"https://learn.microsoft.com/en-us/graph/api/user-sendmail"),
		"license" => ("Ask your supplier for a new license key and enter it under Settings > License.", null),
		"backup" => ("Open Settings > Back-up, check the destination and select Back up now.", null),
		"signing.certificate" or "signing.token" =>
			("Open Settings > Signing. For a USB token: check that it is plugged into the portal's PC and that the token software sees it; a renewed certificate is chosen again there. Then select Test signature. The explanation page on that screen has the steps.",
				"https://learn.microsoft.com/en-us/windows/security/identity-protection/smart-cards/smart-card-debugging-information"),
		VirusScanKey =>
			("On the portal's server open Windows Security > Virus & threat protection and turn real-time protection on. When another virus scanner is installed, Microsoft Defender stays off: then choose under Settings > Security alerts whether uploads are accepted without a scan.",
				"https://learn.microsoft.com/defender-endpoint/command-line-arguments-microsoft-defender-antivirus"),
		"tls" =>
			("The reverse proxy (Caddy) renews the certificate automatically. If it is close to expiring, check that ports 80 and 443 reach the server and that the DNS record still points to it, then restart Caddy.",
				"https://caddyserver.com/docs/automatic-https"),
		_ => ("", null),
	};
}
