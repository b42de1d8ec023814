/*
 * Builds and runs the portal's web host, unless the arguments name a helper command, which runs
 * first and returns its exit code. Before the host is built it resolves and creates the data
 * folder, which holds the SQLite database, the data-protection keys, the setup token and learned
 * knowledge. It then registers Identity with lockout and a Microsoft sign-in, and the services,
 * named HTTP clients and hosted workers of each feature area. Several static base addresses are
 * taken from configuration, falling back to their built-in values. The request pipeline is ordered
 * so that the connection-address gate, authentication, localization, the staff gates, routing,
 * rate limits, the move gate and authorization each see what the next step needs.
 */
using System.Threading.RateLimiting;
using CustomerPortal.Data;
using CustomerPortal.Services;
using CustomerPortal.Services.Backup;
using CustomerPortal.Services.Bag;
using CustomerPortal.Services.Branding;
using CustomerPortal.Services.BulkIntake;
using CustomerPortal.Services.Companies;
using CustomerPortal.Services.DnsCheck;
using CustomerPortal.Services.Imports;
using CustomerPortal.Services.Integrations;
using CustomerPortal.Services.Kvk;
using CustomerPortal.Services.Kvk.Dataservice;
using CustomerPortal.Services.LawWatch;
using CustomerPortal.Services.Licensing;
using CustomerPortal.Services.Localization;
using CustomerPortal.Services.Mailings;
using CustomerPortal.Services.M365;
using CustomerPortal.Services.Manual;
using CustomerPortal.Services.Persons;
using CustomerPortal.Services.Recognition;
using CustomerPortal.Services.Recognition.Training;
using CustomerPortal.Services.Rvo;
using CustomerPortal.Services.SecureMessages;
using CustomerPortal.Services.Security;
using CustomerPortal.Services.Security.Checks;
using CustomerPortal.Services.SecurityAlerts;
using CustomerPortal.Services.ServerStatus;
using CustomerPortal.Services.Signing;
using CustomerPortal.Services.Updates;
using CustomerPortal.Services.Uploads;
using CustomerPortal.Services.Woz;
using CustomerPortal.Services.Wwft;
using Microsoft.AspNetCore.Authentication.OpenIdConnect;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc.DataAnnotations;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Options;

// Commands that run with the portal stopped, before any host.
if (RestoreHelperCommand.IsCommand(args))
    return await RestoreHelperCommand.RunAsync(args, Console.Out);
// Like the restore helper command, the read-helper command returns before any configuration,
// services or web host exist.
if (ReadHelperHost.IsCommand(args))
    return await ReadHelperHost.RunAsync(args);
// Writes the manual embedded in the program to a folder and exits; it needs only that folder as
// its second argument.
if (ManualExport.IsCommand(args))
{
    // Without a folder argument it prints the usage line and exits with code 1.
    if (args.Length < 2) { Console.Error.WriteLine("manual-export <folder>"); return 1; }
    // ManualExport.Write returns the count printed here; the folder is shown as a full path, so a
    // relative argument resolves against the current directory.
    Console.WriteLine($"{ManualExport.Write(ManualLibrary.Embedded, args[1])} files written to {Path.GetFullPath(args[1])}.");
    return 0;
}

// From here on the process is the web host; CreateBuilder reads appsettings, environment variables
// and the command line.
var builder = WebApplication.CreateBuilder(args);
// Runs as the Windows service "CustomerPortal" that the restore helper stops and starts; nothing off Windows.
builder.Services.AddWindowsService();

// ── Options and the data folder ──────────────────────────────────────────────
builder.Services.Configure<PortalOptions>(builder.Configuration.GetSection(PortalOptions.Section));
// Read once at startup as well as bound as options, because the data folder must be known before
// the services that use it are registered. A missing section gives default PortalOptions.
var portal = builder.Configuration.GetSection(PortalOptions.Section).Get<PortalOptions>() ?? new PortalOptions();
var dataDirectory = portal.ResolveDataDirectory(builder.Environment.ContentRootPath);
// Created up front so SQLite, the key ring and the setup token all find an existing folder.
Directory.CreateDirectory(dataDirectory);
builder.Services.AddSingleton(new DataPaths(dataDirectory));
// A factory registration, so SetupToken is built on first use with the data folder captured here
// and its own logger.
builder.Services.AddSingleton(sp => new SetupToken(dataDirectory, sp.GetRequiredService<ILogger<SetupToken>>()));
// Registered as an instance, so code that takes TimeProvider, like the setup page's CreatedAt, can
// be given a fake clock in place of the system one.
builder.Services.AddSingleton(TimeProvider.System);
builder.Services.AddHttpContextAccessor();
builder.Services.AddMemoryCache();

// ── Storage: SQLite and the data-protection keys ─────────────────────────────
builder.Services.AddDataProtection()
    .SetApplicationName("CustomerPortal")
    .PersistKeysToFileSystem(new DirectoryInfo(Path.Combine(dataDirectory, "keys")));
// One SQLite file, portal.db, in the data folder; moving or restoring that folder moves the whole
// database.
builder.Services.AddDbContext<AppDbContext>(o => o.UseSqlite($"Data Source={Path.Combine(dataDirectory, "portal.db")}"));

// ── Identity and access ──────────────────────────────────────────────────────
builder.Services.AddIdentity<AppUser, AppRole>(o =>
    {
        // No two accounts may share an email, which also blocks a second setup with the same
        // address.
        o.User.RequireUniqueEmail = true;
        // Also read by the setup page's MinLength.
        o.Password.RequiredLength = 12;
        // Five wrong passwords lock an account for 15 minutes, and this also holds for accounts
        // just created.
        o.Lockout.MaxFailedAccessAttempts = 5;
        o.Lockout.DefaultLockoutTimeSpan = TimeSpan.FromMinutes(15);
        o.Lockout.AllowedForNewUsers = true;
    })
    .AddEntityFrameworkStores<AppDbContext>()
    .AddUserStore<ProtectedUserStore>()
    .AddSignInManager<PortalSignInManager>()
    .AddDefaultTokenProviders();
// Where the cookie handler sends users who are not signed in, are signing out or lack access.
builder.Services.ConfigureApplicationCookie(o =>
{
    o.LoginPath = "/Account/Login";
    o.LogoutPath = "/Account/Logout";
    o.AccessDeniedPath = "/Account/AccessDenied";
});
// A changed security stamp (deactivation, two-factor reset) signs the user out everywhere within a minute.
builder.Services.Configure<SecurityStampValidatorOptions>(o =>
{
    // Each signed-in cookie is checked against the stored security stamp at most once a minute, so
    // a change takes effect within that time.
    o.ValidationInterval = TimeSpan.FromMinutes(1);
    // The renewed sign-in keeps how the user signed in (the second factor, Microsoft), as RefreshSignInAsync does.
    o.OnRefreshingPrincipal = c =>
    {
        // Copies every AMR and authentication-method claim from the old principal onto the first
        // identity of the new one; without this the refreshed cookie would lose them.
        c.NewPrincipal?.Identities.First().AddClaims(c.CurrentPrincipal!.FindAll(x => x.Type is Policies.AmrClaim or System.Security.Claims.ClaimTypes.AuthenticationMethod));
        return Task.CompletedTask;
    };
});
// Policies.Configure defines the named policies, including Staff and Customer, which the page
// conventions below use.
builder.Services.AddAuthorization(Policies.Configure);
// Replaces the framework's default handler for authorization results; a single service resolution
// returns the last registration.
builder.Services.AddSingleton<IAuthorizationMiddlewareResultHandler, MfaEnrollmentResultHandler>();
builder.Services.AddScoped<UserTokenProtection>();
builder.Services.AddScoped<AuditLog>();
builder.Services.AddScoped<PortalLinks>();
builder.Services.AddScoped<AuthenticatorEnrolment>();
builder.Services.AddScoped<HomeDashboard>();
// A hosted service, so it starts with the host after all services are built.
builder.Services.AddHostedService<StartupTasks>();

// ── access ───────────────────────────────────────────────────────────────────
MicrosoftSignIn.LoginBase = builder.Configuration["Microsoft365:Authority"] ?? MicrosoftSignIn.LoginBase;
// The Microsoft scheme is added with empty options; the registered IConfigureOptions below fills
// them in when the options are first resolved.
builder.Services.AddAuthentication().AddOpenIdConnect("Microsoft", "Microsoft", _ => { });
builder.Services.AddSingleton<IConfigureOptions<OpenIdConnectOptions>, MicrosoftSignInOptionsSetup>();
builder.Services.AddScoped<MicrosoftSignIn>();
builder.Services.AddSingleton<StaffAccessCache>();
builder.Services.AddScoped<StaffAccess>();
builder.Services.AddScoped<StaffScopes>();
builder.Services.AddScoped<RememberedDevices>();
builder.Services.AddScoped<TwoFactorReset>();
builder.Services.AddScoped<InvitationService>();
builder.Services.AddScoped<ManagerInvitations>();
builder.Services.AddScoped<AccountManagerRemoval>();
builder.Services.AddScoped<CustomerRemoval>();
builder.Services.AddScoped<CustomerShield>();
builder.Services.AddScoped<CompanyGroups>();
builder.Services.AddScoped<CurrentCustomer>();
builder.Services.AddSingleton<SecurityReportCache>();
builder.Services.AddSingleton<WindowsFactsSource>();
builder.Services.AddSingleton<IWindowsFactsCollector, PowerShellFactsCollector>();
builder.Services.AddSingleton<IHostFactsReader, HostFactsReader>();
builder.Services.AddScoped<SecurityDecisions>();
builder.Services.AddScoped<SecurityReportBuilder>();
builder.Services.AddScoped<StaffMembers>();
builder.Services.AddScoped<BackupFactsReader>();
builder.Services.AddScoped<IBackupHardeningStatus, BackupHardeningStatus>();
builder.Services.AddScoped<IAdvisorScopeStatus, AdvisorScopeStatus>();
builder.Services.AddScoped<IIncomingMailSenderCheckStatus, IncomingMailSenderCheckStatus>();
// Every concrete class in this assembly that implements ISecurityCheck is registered as scoped, so
// taking IEnumerable<ISecurityCheck> yields one of each. A new check class is picked up without
// any change here.
foreach (var check in typeof(ISecurityCheck).Assembly.GetTypes()
             .Where(t => t is { IsClass: true, IsAbstract: false } && typeof(ISecurityCheck).IsAssignableFrom(t)))
    builder.Services.AddScoped(typeof(ISecurityCheck), check);
builder.Services.AddHostedService<SecurityReportService>();
builder.Services.AddSingleton<IpCountries>();
builder.Services.AddScoped<SecurityAlerts>();
builder.Services.AddHostedService<SecurityAlertWatcher>();
// Registered as a ready instance, built once at startup.
builder.Services.AddSingleton(LicenseVerifier.FromEmbeddedKey());
builder.Services.AddScoped<LicenseService>();
builder.Services.AddStatusFile(builder.Configuration);
builder.Services.Configure<PriceFileOptions>(builder.Configuration.GetSection(PriceFileOptions.Section));
builder.Services.Configure<UsageReportOptions>(builder.Configuration.GetSection(UsageReportOptions.Section));
builder.Services.AddScoped<PriceFileCheck>();
builder.Services.AddScoped<UsageReporting>();
builder.Services.AddHostedService<UsageReportingService>();
builder.Services.AddSingleton<TranslationTable>();
// Registered before AddLocalization below, which adds its default factory with TryAdd only, so
// this JSON-based factory is the one used.
builder.Services.AddSingleton<IStringLocalizerFactory, JsonStringLocalizerFactory>();
builder.Services.AddScoped<LanguageSettings>();
// Replaces the adapter provider that turns validation attributes into client-side rules and
// messages.
builder.Services.AddSingleton<IValidationAttributeAdapterProvider, LocalizedValidationAttributeAdapterProvider>();
// The portal's default language comes from the same PortalOptions read at startup.
builder.Services.Configure<RequestLocalizationOptions>(o => RequestLanguage.Configure(o, portal.DefaultLanguage));
builder.Services.AddSingleton<BrandingCache>();
builder.Services.AddScoped<BrandingStore>();

// ── Microsoft 365 ────────────────────────────────────────────────────────────
builder.Services.Configure<Microsoft365Defaults>(
    builder.Configuration.GetSection(Microsoft365Defaults.Section));
// The base address is read from Microsoft365Defaults each time a "graph" client is created,
// through the options at that moment.
builder.Services.AddHttpClient("graph", (sp, c) => c.BaseAddress = new Uri(sp.GetRequiredService<
    IOptions<Microsoft365Defaults>>().Value.GraphBaseAddress));
// No base address, so requests on this client must use absolute URIs.
builder.Services.AddHttpClient("graph-upload");
builder.Services.AddSingleton<IGraphTokenSource, GraphTokenSource>();
builder.Services.AddSingleton<M365SetupSessions>();
builder.Services.AddSingleton<IPublicCertificateProbe, TlsCertificateProbe>();
builder.Services.AddScoped<MicrosoftSettingsStore>();
builder.Services.AddScoped<GraphCertificateStore>();
builder.Services.AddScoped<GraphConnector>();
builder.Services.AddScoped<SharePointFolders>();
builder.Services.AddScoped<SharePointFiles>();
builder.Services.AddScoped<TenantUsers>();
builder.Services.AddScoped<ProfilePhotos>();
builder.Services.AddScoped<DeviceCodeSignIn>();
builder.Services.AddScoped<ITenantLookup, EntraTenantLookup>();
builder.Services.AddScoped<M365AutoSetup>();
builder.Services.AddScoped<MicrosoftConnectionCheck>();
builder.Services.AddScoped<Microsoft365SetupScript>();
builder.Services.AddScoped<IntegrationHealth>();
builder.Services.AddScoped<RecentEmails>();
builder.Services.AddScoped<AdvisorMail>();
builder.Services.AddScoped<EmailSender>();
builder.Services.AddScoped<IncomingMailReader>();
builder.Services.AddHostedService<EmailSenderService>();
builder.Services.AddHostedService<IncomingMailService>();

// ── companies ────────────────────────────────────────────────────────────────
builder.Services.AddScoped<CompanyDataService>();
builder.Services.AddScoped<CompanyCreation>();
builder.Services.AddScoped<CompanyProfiles>();
builder.Services.AddScoped<CompanyLocations>();
builder.Services.AddScoped<CompanyCompleteness>();
builder.Services.AddScoped<SbiActivities>();
builder.Services.AddScoped<StructureEditor>();
builder.Services.AddScoped<StructureBoxes>();
builder.Services.AddScoped<StructureGuard>();
builder.Services.AddScoped<StructureValidation>();
builder.Services.AddScoped<CorporateDocumentProposals>();
builder.Services.AddScoped<PortalStructure>();
// Two handlers under one interface: code that asks for IEnumerable<ILegalFormChangeHandler> gets
// both, check first and audit second, in registration order.
builder.Services.AddScoped<ILegalFormChangeHandler, LegalFormChangeCheck>();
builder.Services.AddScoped<ILegalFormChangeHandler, LegalFormChangeAudit>();
builder.Services.AddScoped<IVatRegistry, ViesVatRegistry>();
builder.Services.AddScoped<PdokAddressLookup>();
// Address lookups resolve to the BAG implementation; the PDOK lookup above is registered under its
// own type only.
builder.Services.AddScoped<IAddressLookup, BagAddressLookup>();
builder.Services.AddScoped<BagApi>();
builder.Services.AddScoped<BagSettingsStore>();
builder.Services.AddScoped<CompanyImporter>();
builder.Services.AddScoped<ImportStore>();
builder.Services.AddWoz();
builder.Services.AddRvo();
// Static base addresses like this one are set before the host is built, so they are fixed before
// the first request. A missing setting keeps the built-in value.
WozClient.BaseUrl = builder.Configuration["Woz:BaseUrl"] ?? WozClient.BaseUrl;
// Each named client gets its base address from configuration, or from the class's own constant
// when the key is absent.
builder.Services.AddHttpClient(BagApi.HttpClientName, c => c.BaseAddress = new Uri(builder.Configuration["Bag:BaseAddress"] ?? BagApi.BaseAddress));
builder.Services.AddHttpClient(PdokAddressLookup.HttpClientName, c => c.BaseAddress = new Uri(builder.Configuration["Pdok:BaseAddress"] ?? PdokAddressLookup.BaseAddress));
builder.Services.AddHttpClient(ViesVatRegistry.HttpClientName, c => c.BaseAddress = new Uri(builder.Configuration["Vies:BaseAddress"] ?? ViesVatRegistry.BaseAddress));
RvoOpenData.BaseAddress = builder.Configuration["Rvo:OpenDataUrl"] ?? RvoOpenData.BaseAddress;

// ── KVK and onboarding ───────────────────────────────────────────────────────
builder.Services.AddKvk();
builder.Services.AddKvkDataservice();
// The KVK production and test bases, and the dataservice endpoints below, can each be redirected
// by configuration.
KvkApi.ProductionBase = builder.Configuration["Kvk:ProductionBase"] ?? KvkApi.ProductionBase;
KvkApi.TestBase = builder.Configuration["Kvk:TestBase"] ?? KvkApi.TestBase;
KvkDataserviceClient.ProductionEndpoint = builder.Configuration["KvkDataservice:ProductionEndpoint"] ?? KvkDataserviceClient.ProductionEndpoint;
KvkDataserviceClient.PreprodEndpoint = builder.Configuration["KvkDataservice:PreprodEndpoint"] ?? KvkDataserviceClient.PreprodEndpoint;
builder.Services.AddScoped<CustomerPortal.Services.Onboarding.OnboardingService>();
builder.Services.AddScoped<CustomerPortal.Services.Onboarding.KnownAcross>();
builder.Services.AddScoped<CustomerPortal.Services.Onboarding.NewCompanyWizard>();
builder.Services.AddHostedService<CustomerPortal.Services.Onboarding.OnboardingReminderService>();

// ── persons ──────────────────────────────────────────────────────────────────
builder.Services.AddScoped<PersonService>();
builder.Services.AddScoped<KvkExtractImport>();
builder.Services.AddScoped<KvkExtractDetails>();
builder.Services.AddScoped<FiscalPartnerService>();
builder.Services.AddScoped<ChildNationality>();
builder.Services.AddScoped<FamilyService>();
builder.Services.AddScoped<MinorChildren>();
builder.Services.AddScoped<PersonPhotos>();
builder.Services.AddScoped<PersonAccounts>();
builder.Services.AddScoped<PortalAccess>();
builder.Services.AddScoped<AutoInvitations>();
builder.Services.AddScoped<StakeholderIds>();
builder.Services.AddScoped<CustomerPortal.Services.SelfService.PersonProposals>();
builder.Services.AddHostedService<StakeholderReminderService>();
// Only on Windows 10 build 19041 or later; on other systems no IPhotoCodec is registered.
if (OperatingSystem.IsWindowsVersionAtLeast(10, 0, 19041))
    builder.Services.AddSingleton<IPhotoCodec, WindowsPhotoCodec>();

// ── documents ────────────────────────────────────────────────────────────────
builder.Services.AddSingleton<UploadLocks>();
builder.Services.AddSingleton<DuplicateCleanupSignal>();
builder.Services.AddSingleton<CustomerPortal.Services.VirusScan.ScannerStatus>();
// Every IFileScanner request gets the Defender scanner, and there is one instance for the process.
builder.Services.AddSingleton<CustomerPortal.Services.VirusScan.IFileScanner, CustomerPortal.Services.VirusScan.DefenderFileScanner>();
builder.Services.AddScoped<CustomerPortal.Services.VirusScan.UploadScan>();
builder.Services.AddScoped<UploadService>();
builder.Services.AddScoped<UploadNotes>();
builder.Services.AddScoped<UploadDuplicates>();
builder.Services.AddScoped<StaffUploadService>();
builder.Services.AddScoped<DuplicateUploadCleanup>();
builder.Services.AddScoped<CustomerPortal.Services.Documents.CompanyDocuments>();
builder.Services.AddScoped<CustomerPortal.Services.Documents.DocumentFiling>();
builder.Services.AddScoped<CustomerPortal.Services.Documents.DocumentDeletion>();
builder.Services.AddScoped<CustomerPortal.Services.Documents.DocumentNumbering>();
builder.Services.AddScoped<CustomerPortal.Services.Documents.DocumentProposals>();
builder.Services.AddSingleton<CustomerPortal.Services.Documents.FileDeletionJobs>();
builder.Services.AddScoped<CustomerPortal.Services.DocumentRequests.DocumentRequestService>();
builder.Services.AddScoped<CustomerPortal.Services.DocumentRequests.DocumentRequestRemoval>();
builder.Services.AddHostedService<UploadCleanupService>();
builder.Services.AddScoped<CustomerPortal.Services.DocumentRequests.DocumentRequestEmails>();
builder.Services.AddScoped<CustomerPortal.Services.DocumentRequests.DocumentRequestStaffEmails>();
builder.Services.AddScoped<CustomerPortal.Services.DocumentRequests.RequestCampaigns>();
builder.Services.AddScoped<CustomerPortal.Services.DocumentRequests.RequestScheduler>();
builder.Services.AddScoped<CustomerPortal.Services.Expiry.ExpiryWatch>();
builder.Services.AddHostedService<CustomerPortal.Services.DocumentRequests.RequestSchedulerService>();
// A plain named client with no base address.
builder.Services.AddHttpClient(UploadService.UploadHttpClientName);

// ── recognition ──────────────────────────────────────────────────────────────
builder.Services.Configure<ReadHelperOptions>(builder.Configuration.GetSection(ReadHelperOptions.Section));
builder.Services.AddSingleton<ReadHelperPool>();
builder.Services.AddSingleton<RecognitionSignal>();
builder.Services.AddSingleton<RecognitionHealth>();
builder.Services.AddSingleton<PreReadStore>();
builder.Services.AddSingleton<PaddleOcrInstall>();
builder.Services.AddHttpClient(PaddleOcrInstall.HttpClientName,
    c => c.BaseAddress = new Uri(builder.Configuration["Portal:PaddleOcrSource"] ?? PaddleOcrInstall.Source));
builder.Services.AddSingleton<PaddleMrzEngine>();
// Forwards the interface to the same singleton, so PaddleMrzEngine and IMrzLineEngine resolve to
// one object.
builder.Services.AddSingleton<IMrzLineEngine>(sp => sp.GetRequiredService<PaddleMrzEngine>());
if (OperatingSystem.IsWindowsVersionAtLeast(10, 0, 19041))
{
    // A second IMrzLineEngine on Windows: a single resolution returns Tesseract, the last
    // registered, while IEnumerable<IMrzLineEngine> returns Paddle and then Tesseract.
    builder.Services.AddSingleton<IMrzLineEngine>(_ => new TesseractMrzEngine());
    builder.Services.AddSingleton<IOcrEngine, WindowsOcrEngine>();
}
else
{
    // Off Windows the OCR interface is still registered, so services that need it can be built.
    builder.Services.AddSingleton<IOcrEngine, UnavailableOcrEngine>();
}
// Built by hand from the registered OCR engine and read-helper pool, with one instance per scope.
builder.Services.AddScoped(sp => new TextExtractor(sp.GetRequiredService<IOcrEngine>(), sp.GetRequiredService<ReadHelperPool>()));
builder.Services.AddScoped<RecognitionSettingsStore>();
builder.Services.AddScoped<RecognitionQueue>();
builder.Services.AddScoped<RecognitionAnalyzer>();
builder.Services.AddScoped<RecognitionWorker>();
builder.Services.AddScoped<RecognitionSetupCheck>();
builder.Services.AddScoped<LearnedLayoutService>();
builder.Services.AddSingleton<TrainingSignal>();
builder.Services.AddSingleton<TrainingUploadSignal>();
builder.Services.AddSingleton<TrainingStorage>();
builder.Services.AddScoped<TrainingService>();
builder.Services.AddScoped<TrainingUploads>();
builder.Services.AddScoped<DoubtQueueService>();
builder.Services.AddScoped<CustomerPortal.Services.Recognition.KnowledgePacks.KnowledgePackService>();
// Packs shipped with the program live under the content root, and learned knowledge lives in the
// data folder.
builder.Services.AddSingleton(new CustomerPortal.Services.Recognition.KnowledgePacks.KnowledgePackFolders(
    Path.Combine(builder.Environment.ContentRootPath, "KnowledgePacks"), Path.Combine(dataDirectory, "knowledge")));
builder.Services.AddHostedService<TrainingReaderService>();
builder.Services.AddHostedService<TrainingUploadJob>();
builder.Services.AddScoped<LearnedOverviewService>();
builder.Services.AddScoped<StoredReadings>();
builder.Services.AddHostedService<RecognitionService>();

// ── bulk intake ──────────────────────────────────────────────────────────────
builder.Services.AddSingleton<BulkIntakeSignal>();
builder.Services.AddSingleton<IDiskSpace, DriveDiskSpace>();
builder.Services.AddScoped<BulkIntakeStorage>();
builder.Services.AddScoped<BulkIntakeSettingsStore>();
builder.Services.AddScoped<BulkIntakeService>();
builder.Services.AddScoped<BulkIntakeRuleService>();
builder.Services.AddScoped<BulkIntakeQuestions>();
builder.Services.AddScoped<BulkIntakeWizard>();
builder.Services.AddScoped<BulkIntakeProcessor>();
builder.Services.AddScoped<BulkAddDocuments>();
builder.Services.AddScoped<BulkHoldings>();
builder.Services.AddScoped<BulkIntakeUndo>();
builder.Services.AddScoped<BulkIntakeRecognitionProgress>();
builder.Services.AddHostedService<BulkIntakeWorker>();

// ── WWFT ─────────────────────────────────────────────────────────────────────
builder.Services.AddScoped<WwftService>();
builder.Services.AddScoped<WwftDossiers>();
builder.Services.AddScoped<WwftDaily>();
builder.Services.AddHostedService<WwftDailyService>();
builder.Services.AddScoped<WwftSettingsStore>();
builder.Services.AddScoped<ComplianceOptions>();
builder.Services.AddScoped<WwftQuestionnaires>();
builder.Services.AddScoped<WwftEmails>();
builder.Services.AddScoped<WwftOrganograms>();
builder.Services.AddScoped<WwftIdAutoVerify>();
builder.Services.AddScoped<WwftIdDocuments>();
builder.Services.AddScoped<MrzLearning>();
builder.Services.AddScoped<WwftReviewTriggers>();
builder.Services.AddScoped<WwftReviewPlanning>();
builder.Services.AddScoped<SanctionsScreening>();
builder.Services.AddScoped<ISanctionsListSource, HttpSanctionsListSource>();
builder.Services.AddScoped<IdinIdentification>();
builder.Services.AddScoped<IdentityVerificationService>();
builder.Services.AddScoped<SimulatedIdentityProvider>();
builder.Services.AddScoped<OidcIdentityProvider>();
builder.Services.AddScoped<CmIdinProvider>();
// Bound once at startup into a singleton, so later changes to the CmIdin section are not seen
// until restart.
builder.Services.AddSingleton(builder.Configuration.GetSection("CmIdin").Get<CmIdinOptions>() ?? new CmIdinOptions());
builder.Services.AddScoped<IdDocumentSides>();
builder.Services.AddScoped<IdHandover>();
builder.Services.AddScoped<IdPhotoIntake>();
builder.Services.AddScoped<IdRedaction>();
builder.Services.AddHttpClient(CmIdinProvider.HttpClientName, c =>
{
    // The base address is set only when the setting is a non-empty string; null and "" both leave
    // the client without one.
    if (builder.Configuration["CmIdin:BaseUrl"] is { Length: > 0 } cmBase) c.BaseAddress = new Uri(cmBase);
});
builder.Services.AddHttpClient(HttpSanctionsListSource.HttpClientName);
builder.Services.AddHttpClient(OidcIdentityProvider.HttpClientName);
builder.Services.AddHostedService<IdRedactionService>();

// ── tax and law watch ────────────────────────────────────────────────────────
builder.Services.AddLawWatch();
builder.Services.AddScoped<CustomerPortal.Services.Tax.TaxOverviewService>();
builder.Services.AddScoped<CustomerPortal.Services.Tax.TaxRulesService>();
builder.Services.AddScoped<CustomerPortal.Services.Tax.OtherEmployers>();
builder.Services.AddScoped<CustomerPortal.Services.Tax.DocumentDuplicates>();
builder.Services.AddScoped<CustomerPortal.Services.Tax.AllowanceDigestSection>();
// The SRU base address for law watch, overridable like the other statics.
BwbSru.BaseUrl = builder.Configuration["LawWatch:SruBaseUrl"] ?? BwbSru.BaseUrl;

// ── messages ─────────────────────────────────────────────────────────────────
builder.Services.AddScoped<Notifier>();
builder.Services.AddScoped<NotificationSettings>();
builder.Services.AddScoped<MailingAccess>();
builder.Services.AddScoped<MailingAudience>();
builder.Services.AddScoped<MailingValues>();
builder.Services.AddScoped<MailingRunner>();
builder.Services.AddScoped<MailingFiles>();
builder.Services.AddScoped<MailingOptOuts>();
builder.Services.AddScoped<BirthdayMail>();
builder.Services.AddScoped<DeepLSettingsStore>();
builder.Services.AddScoped<DeepLTranslator>();
builder.Services.AddHostedService<MailingRunnerService>();
builder.Services.AddHttpClient(DeepLTranslator.HttpClientName, c =>
{
    // As with CM iDIN, DeepL's base address is set only when configured.
    if (builder.Configuration["DeepL:BaseUrl"] is { Length: > 0 } url) c.BaseAddress = new Uri(url);
});
builder.Services.AddScoped<SecureMessageService>();
builder.Services.AddScoped<SecureMessageSettings>();
builder.Services.AddScoped<OneOffAccess>();
builder.Services.AddScoped<OwnDomains>();
builder.Services.AddScoped<CustomerPortal.Services.SecureMessages.ExternalContacts>();
builder.Services.AddScoped<CmSettingsStore>();
builder.Services.AddScoped<ISmsSender, CmSms>();
builder.Services.AddHttpClient(CmSms.HttpClientName, c =>
{
    if (builder.Configuration["CmCom:BaseUrl"] is { Length: > 0 } url) c.BaseAddress = new Uri(url);
});
builder.Services.AddSingleton<IDnsLookup, PublicDnsLookup>();
builder.Services.AddScoped<EmailDnsCheck>();

// ── operations ───────────────────────────────────────────────────────────────
builder.Services.AddSingleton(builder.Configuration.GetSection("Backup").Get<BackupTuning>() ?? new BackupTuning());
builder.Services.AddSingleton<MaintenanceState>();
builder.Services.AddSingleton<BackupJobs>();
builder.Services.AddSingleton<IBackupHost, BackupHost>();
builder.Services.AddSingleton<ISftpConnector, SshNetSftpConnector>();
builder.Services.AddScoped<BackupSettingsStore>();
builder.Services.AddScoped<OffsiteBackup>();
builder.Services.AddScoped<MoveService>();
builder.Services.AddScoped<OneClickRestore>();
builder.Services.AddScoped<BackupMail>();
builder.Services.AddScoped<BackupPasswordReveal>();
// Three backup destinations under one interface; taking IEnumerable<IBackupDestination> gives
// local, SharePoint and SFTP, in that order.
builder.Services.AddScoped<IBackupDestination, LocalBackupDestination>();
builder.Services.AddScoped<IBackupDestination, SharePointBackupDestination>();
builder.Services.AddScoped<IBackupDestination, SftpBackupDestination>();
builder.Services.AddScoped<NightlyBackup>();
builder.Services.AddScoped<Retention>();
builder.Services.AddHostedService<RetentionService>();
builder.Services.AddHostedService<BackupScheduleService>();
builder.Services.AddScoped<SigningService>();
builder.Services.AddScoped<SigningNotifier>();
builder.Services.AddScoped<SigningCertificateStore>();
builder.Services.AddScoped<SigningCertificateWatch>();
builder.Services.AddScoped<IDocumentSealer, PortalDocumentSealer>();
builder.Services.AddSingleton<IWindowsCertificateStore, WindowsCertificateStore>();
builder.Services.AddSingleton<ITokenPinApplier, CngTokenPinApplier>();
builder.Services.AddHttpClient(PortalDocumentSealer.TimestampHttpClientName);
// Called with the configured URL, which is null when Signing:TimestampUrl is not set.
TimestampAuthority.Configure(builder.Configuration["Signing:TimestampUrl"]);
builder.Services.AddScoped<StatusDashboardBuilder>();
builder.Services.AddSingleton<IServiceStatusProbe, WindowsServiceStatusProbe>();
builder.Services.AddSingleton<ILiveHealthProbe, HttpLiveHealthProbe>();
builder.Services.AddSingleton<IStatusActions, ProcessStatusActions>();
builder.Services.Configure<UpdateOptions>(builder.Configuration.GetSection("Updates"));
builder.Services.AddHttpClient(nameof(UpdateCheck));
builder.Services.AddSingleton<UpdateCheck>();
// The hosted service is resolved from the singleton above, so the running checker and any injected
// UpdateCheck are the same object. AddHostedService<UpdateCheck> would create a second instance.
builder.Services.AddHostedService(sp => sp.GetRequiredService<UpdateCheck>());
builder.Services.AddSingleton<IntegrationActivityMemory>();
builder.Services.AddScoped<IntegrationActivity>();
builder.Services.AddScoped<IntegrationOverview>();

// ── Pages, localization and limits ───────────────────────────────────────────
builder.Services.AddLocalization();
// Every page under /Admin needs the Staff policy, and every page under /Portal needs the Customer
// policy plus the stakeholder filter. Pages outside both, like Setup and Unsubscribe, set their
// own access.
builder.Services.AddRazorPages(o =>
{
    o.Conventions.AuthorizeFolder("/Admin", Policies.Staff);
    o.Conventions.AuthorizeFolder("/Portal", Policies.Customer);
    o.Conventions.AddFolderApplicationModelConvention("/Portal", m => m.Filters.Add(new StakeholderPortalFilter()));
    RecognitionRoutes.Configure(o.Conventions);
}).AddViewLocalization();
builder.Services.AddRateLimiter(o =>
{
    o.RejectionStatusCode = StatusCodes.Status429TooManyRequests;
    // Each policy gives every remote IP its own fixed one-minute window. For example, with "auth"
    // (used by Setup and Unsubscribe) the 21st request from one IP within a minute gets 429.
    // Requests without a known address all share the partition "unknown".
    foreach (var (name, permits) in new[] { ("auth", 20), ("AuthForms", 20), ("signing", 20), ("lookups", 60), ("uploads", 120) })
    {
        o.AddPolicy(name, http => RateLimitPartition.GetFixedWindowLimiter(
            http.Connection.RemoteIpAddress?.ToString() ?? "unknown",
            _ => new FixedWindowRateLimiterOptions { PermitLimit = permits, Window = TimeSpan.FromMinutes(1) }));
    }
});

// Building the host locks the service collection; nothing can be registered after this.
var app = builder.Build();

// The server commands need the services but neither the hosted services nor the web server.
if (ServerCommands.IsCommand(args))
    return await ServerCommands.RunAsync(app.Services, args);

// Outside development, unhandled exceptions go to the /Error page and not to the detailed error
// page.
if (!app.Environment.IsDevelopment())
{
    app.UseExceptionHandler("/Error");
}
// Runs before UseForwardedHeaders, so it sees the connection's own address before a forwarded
// header can replace RemoteIpAddress.
app.Use(StaffAccessGate.RememberConnectionAddressAsync);
app.UseForwardedHeaders();
// Static files are served before authentication and the gates, so they need no sign-in.
app.UseStaticFiles();
app.Use(RecognitionRoutes.RedirectOldAsync);
// Authentication must come before request localization and the gates, so each can see the
// signed-in user.
app.UseAuthentication();
// After authentication: the signed-in user's own language comes first (UserLanguageProvider).
app.UseRequestLocalization();
// The staff gates run after authentication, so they know the user, and before routing and
// authorization.
app.Use(StaffAccessGate.NetworkPathGateAsync);
app.Use(StaffAccessGate.SessionGateAsync);
app.UseRouting();
// After UseRouting, so the endpoint's metadata, such as [EnableRateLimiting("auth")] on a page, is
// known to the limiter.
app.UseRateLimiter();
// Placed after the rate limiter and before authorization, so requests reach it already limited but
// not yet authorized.
app.Use(CustomerPortal.Middleware.MoveGate.RefuseChangesAsync);
// Between routing and the mapped endpoints, so the folder conventions and page attributes are
// enforced.
app.UseAuthorization();
app.MapRazorPages();
app.MapBrandingEndpoints();
app.MapM365PhotoEndpoints();
app.MapCompanyEndpoints();
app.MapPersonEndpoints();
app.MapUploadEndpoints();
app.MapRecognitionEndpoints();
app.MapTrainingUploadEndpoints();
app.MapBulkIntakeEndpoints();
app.MapManualEndpoints();
app.MapGet("/health", () => "ok");   // the health probe: the restore helper and the `status` command expect "ok"

// Runs the web server and every hosted service registered above until the host is stopped.
await app.RunAsync();
// The exit code after a normal shutdown.
return 0;

public partial class Program;
