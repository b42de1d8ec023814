/*
 * Configures the Entity Framework Core model for the portal on top of the ASP.NET Core Identity
 * schema, whose users and roles use Guid keys. The constructor can take an optional
 * data-protection provider and turns it into a purpose-bound protector. The DbSet properties
 * expose each entity set. OnModelCreating first lets the Identity base class map its own tables,
 * then sets column lengths, required fields, unique indexes and delete behaviour. This covers
 * mailings, document requests, screening hits, document recognition, person-company roles and
 * customer memberships.
 */
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.EntityFrameworkCore.Query;

namespace CustomerPortal.Data;

public partial class AppDbContext : IdentityDbContext<AppUser, AppRole, Guid>
{
    /// <summary>
    /// Holds null when the context is built without a data-protection provider, so any reader of
    /// this field has to handle the null case.
    /// </summary>
    private readonly IDataProtector? protector;
    public AppDbContext(
        DbContextOptions<AppDbContext> options,
        IDataProtectionProvider? dataProtection = null) : base(options)
    {
        // The null-conditional call leaves the protector null when no provider is passed. A fixed
        // purpose string isolates payloads: data protected under another purpose cannot be
        // unprotected by this protector, and the reverse also holds.
        protector = dataProtection?.CreateProtector(Protection.Purpose);
    }

    /// <summary>
    /// Each property calls Set&lt;T&gt;() on every access instead of storing a field. Listing the
    /// type here also puts it into the model, so it gets a table even without its own configuration
    /// block below.
    /// </summary>
    public DbSet<AccountManager> AccountManagers => Set<AccountManager>();
    public DbSet<Customer> Customers => Set<Customer>();
    public DbSet<CostCenter> CostCenters => Set<CostCenter>();
    public DbSet<Person> People => Set<Person>();
    public DbSet<PersonAccountRejection> PersonAccountRejections => Set<PersonAccountRejection>();
    public DbSet<PersonAsset> PersonAssets => Set<PersonAsset>();
    public DbSet<PersonLiability> PersonLiabilities => Set<PersonLiability>();
    public DbSet<PersonInvestmentPreferences> PersonInvestmentPreferences => Set<PersonInvestmentPreferences>();
    public DbSet<Address> Addresses => Set<Address>();
    public DbSet<PortfolioSummary> PortfolioSummaries => Set<PortfolioSummary>();
    public DbSet<PortfolioHolding> PortfolioHoldings => Set<PortfolioHolding>();
    public DbSet<BankBalance> BankBalances => Set<BankBalance>();
    public DbSet<Consent> Consents => Set<Consent>();
    public DbSet<Folder> Folders => Set<Folder>();
    public DbSet<Document> Documents => Set<Document>();
    public DbSet<DocumentType> DocumentTypes => Set<DocumentType>();
    public DbSet<DocumentTypeAllowedCategory> DocumentTypeAllowedCategories => Set<DocumentTypeAllowedCategory>();
    public DbSet<DocumentRead> DocumentReads => Set<DocumentRead>();
    public DbSet<Upload> Uploads => Set<Upload>();
    public DbSet<Import> Imports => Set<Import>();
    public DbSet<AuditEvent> AuditEvents => Set<AuditEvent>();
    public DbSet<PersonInteraction> PersonInteractions => Set<PersonInteraction>();
    public DbSet<CustomerShieldAdvisor> CustomerShieldAdvisors => Set<CustomerShieldAdvisor>();
    public DbSet<WwftSanctionsHit> WwftSanctionsHits => Set<WwftSanctionsHit>();
    public DbSet<DocumentRecognition> DocumentRecognitions => Set<DocumentRecognition>();

    // MasterData.CompensationPlan* zijn gepromoveerd naar de StrategicDocument-tabellen:
    // de CompensationPlanComponent-ontology intern (product, kostencomponent, methode,
    // uitzondering-op-component, aanvulling, escalatiebasis, escalatie-regime) en de
    // plan-niveau-catalogi (uitwerking-methodiek, verdelingswijze, peildatum).
    public DbSet<StrategicDocumentType> StrategicDocumentTypes => Set<StrategicDocumentType>();
    public DbSet<StrategicDocumentKind> StrategicDocumentKinds => Set<StrategicDocumentKind>();
    public DbSet<StrategicElementType> StrategicElementTypes => Set<StrategicElementType>();
    public DbSet<StrategicStatus> StrategicStatuses => Set<StrategicStatus>();
    public DbSet<StrategicTerm> StrategicTerms => Set<StrategicTerm>();
    public DbSet<StrategicDocument> StrategicDocuments => Set<StrategicDocument>();
    public DbSet<StrategicDocumentElement> StrategicDocumentElements => Set<StrategicDocumentElement>();
    public DbSet<CapitalGoalType> CapitalGoalTypes => Set<CapitalGoalType>();
    public DbSet<LoanProduct> LoanProducts => Set<LoanProduct>();
    public DbSet<RedemptionSchedule> RedemptionSchedules => Set<RedemptionSchedule>();
    public DbSet<OptionType> OptionTypes => Set<OptionType>();
    public DbSet<ReminderCategory> ReminderCategories => Set<ReminderCategory>();
    public DbSet<DocumentRequest> DocumentRequests => Set<DocumentRequest>();
    public DbSet<DocumentRequestUpload> DocumentRequestUploads => Set<DocumentRequestUpload>();

    // Mailings — server-rendered e-mails verstuurd via §7.3 via de outbox.
    public DbSet<MailingTextTemplate> MailingTextTemplates => Set<MailingTextTemplate>();
    public DbSet<Mailing> Mailings => Set<Mailing>();
    public DbSet<MailingVariant> MailingVariants => Set<MailingVariant>();
    public DbSet<MailingFile> MailingFiles => Set<MailingFile>();
    public DbSet<BirthdayMailOptOut> BirthdayMailOptOuts => Set<BirthdayMailOptOut>();
    public DbSet<BirthdayMailSent> BirthdayMailSents => Set<BirthdayMailSent>();
    public DbSet<MailingRun> MailingRuns => Set<MailingRun>();
    public DbSet<MailingRecipient> MailingRecipients => Set<MailingRecipient>();
    public DbSet<MailingOptOut> MailingOptOuts => Set<MailingOptOut>();
    public DbSet<MailingUnsubscribe> MailingUnsubscribes => Set<MailingUnsubscribe>();
    public DbSet<CustomerMembership> CustomerMemberships => Set<CustomerMembership>();
    public DbSet<PersonCompanyRole> PersonCompanyRoles => Set<PersonCompanyRole>();
    public DbSet<MailingWebEvent> MailingWebEvents => Set<MailingWebEvent>();
    public DbSet<MailingWebCounters> MailingWebCounters => Set<MailingWebCounters>();
    public DbSet<DataProcessingAccessLog> DataProcessingAccessLogs => Set<DataProcessingAccessLog>();

    /// <summary>
    /// Runs once when the model is first built. Every rule below ends up in migrations and database
    /// constraints, not just in in-memory validation.
    /// </summary>
    protected override void OnModelCreating(ModelBuilder b)
    {
        // Must run first: the Identity base class maps its user, role, claim and login tables with
        // their keys. Without this call those entities lose their mapping and building the model
        // fails.
        base.OnModelCreating(b);

        b.Entity<MailingTextTemplate>(e =>
        {
            // The template name is required and limited to 200 characters. The unique index on the
            // next line rejects a second template with the same name when changes are saved.
            e.Property(t => t.Name).HasMaxLength(200).IsRequired();
            e.HasIndex(t => t.Name).IsUnique();
            e.Property(t => t.SubjectNl).HasMaxLength(200);
            e.Property(t => t.SubjectEn).HasMaxLength(200);
            // Both language bodies allow up to 100,000 characters. The subjects are capped at 200.
            e.Property(t => t.BodyNl).HasMaxLength(100_000);
            e.Property(t => t.BodyEn).HasMaxLength(100_000);
            e.Property(t => t.CreatedByName).HasMaxLength(320);
            e.Property(t => t.UpdatedByName).HasMaxLength(320);
        });

        b.Entity<Mailing>(e =>
        {
            e.Property(m => m.Name).HasMaxLength(200).IsRequired();
            // Variants have no back-navigation to the mailing. They are tied to it only through
            // MailingId, and deleting a mailing deletes all of its variants.
            e.HasMany(m => m.Variants).WithOne()
                .HasForeignKey(v => v.MailingId).OnDelete(DeleteBehavior.Cascade);
            e.Property(m => m.ConditionsJson).HasMaxLength(8000).IsRequired();
            e.Property(m => m.BaseUrl).HasMaxLength(300);
            e.Property(m => m.CreatedByName).HasMaxLength(320);
            e.Property(m => m.UpdatedByName).HasMaxLength(320);
            // The composite index leads with Status. It helps queries that filter on status and
            // then on NextRunAt, but a filter on NextRunAt alone cannot seek on it.
            e.HasIndex(m => new { m.Status, m.NextRunAt });
            // Stabiele sleutel zodat een reseed idempotent het eigenaarsveld kan
            // vernieuwen zonder duplicaten te maken.
            e.Property(m => m.SystemKey).HasMaxLength(40);
            // The unique index makes a second mailing with the same SystemKey fail when saved.
            // That is what lets a reseed find and update the existing row.
            e.HasIndex(m => m.SystemKey).IsUnique();
            e.Property(m => m.ApprovedByName).HasMaxLength(320);
        });

        b.Entity<MailingFile>(e =>
        {
            e.Property(f => f.FileName).HasMaxLength(255).IsRequired();
            e.Property(f => f.ContentType).HasMaxLength(100).IsRequired();
            e.Property(f => f.Content).IsRequired();
            // The relationship is declared without navigation properties on either side. Files are
            // reached only through MailingId and disappear with their mailing.
            e.HasOne<Mailing>().WithMany()
                .HasForeignKey(f => f.MailingId).OnDelete(DeleteBehavior.Cascade);
            e.HasIndex(f => f.MailingId);
        });

        b.Entity<BirthdayMailOptOut>(e =>
        {
            // Using CustomerId as the primary key allows at most one opt-out row per customer.
            // Inserting again for the same customer fails, and deleting the customer removes the
            // row.
            e.HasKey(o => o.CustomerId);
            e.HasOne<Customer>().WithMany()
                .HasForeignKey(o => o.CustomerId).OnDelete(DeleteBehavior.Cascade);
            e.Property(o => o.CreatedByName).HasMaxLength(320);
        });
        // At most one sent-record per person and year. A second insert for the same pair fails at
        // save, so the row also works as a guard against sending twice.
        b.Entity<BirthdayMailSent>(e =>
            e.HasIndex(s => new { s.PersonId, s.Year }).IsUnique());
        b.Entity<MailingVariant>(e =>
        {
            e.Property(v => v.Key).HasMaxLength(20).IsRequired();
            // Keys are unique only within one mailing. Two mailings may both have a variant with
            // the same key, but one mailing cannot have the same key twice.
            e.HasIndex(v => new { v.MailingId, v.Key }).IsUnique();
            e.Property(v => v.SubjectNl).HasMaxLength(200);
            e.Property(v => v.SubjectEn).HasMaxLength(200);
            e.Property(v => v.BodyNl).HasMaxLength(100_000);
            e.Property(v => v.BodyEn).HasMaxLength(100_000);
        });

        b.Entity<MailingRun>(e =>
        {
            // Runs are deleted with their mailing. Together with the recipient cascade below,
            // deleting a mailing removes its runs and all their recipients.
            e.HasOne(r => r.Mailing).WithMany()
                .HasForeignKey(r => r.MailingId).OnDelete(DeleteBehavior.Cascade);
            // A second run for the same mailing and the same ScheduledAt fails at save. This
            // blocks duplicate runs when scheduling happens more than once for the same moment.
            e.HasIndex(r => new { r.MailingId, r.ScheduledAt }).IsUnique();
            e.HasIndex(r => r.Status);
            e.Property(r => r.RefusedReason).HasMaxLength(100);
        });

        b.Entity<MailingRecipient>(e =>
        {
            // Recipients belong to one run and are deleted with it.
            e.HasOne(r => r.Run).WithMany()
                .HasForeignKey(r => r.RunId).OnDelete(DeleteBehavior.Cascade);
            e.Property(r => r.Email).HasMaxLength(320).IsRequired();
            // The same address can appear only once per run, though it may appear again in a later
            // run of the same mailing.
            e.HasIndex(r => new { r.RunId, r.Email }).IsUnique();
            e.HasIndex(r => r.OutboxMessageId);
            e.Property(r => r.CompanyName).HasMaxLength(200);
            e.Property(r => r.ContactName).HasMaxLength(200);
            e.Property(r => r.AccountManagerName).HasMaxLength(200);
            e.Property(r => r.Language).HasMaxLength(5);
            e.Property(r => r.VariantKey).HasMaxLength(20);
            e.Property(r => r.ValuesJson).HasMaxLength(4000);
            // The 64-character limit matches a hex-encoded 32-byte digest. The unique index means
            // a token hash resolves to at most one recipient row.
            e.Property(r => r.UnsubscribeTokenHash).HasMaxLength(64);
            e.HasIndex(r => r.UnsubscribeTokenHash).IsUnique();
        });

        b.Entity<MailingOptOut>(e =>
        {
            e.Property(o => o.Email).HasMaxLength(320).IsRequired();
            // The opt-out address is unique across all mailings, so each address has a single
            // opt-out row, with Source required.
            e.HasIndex(o => o.Email).IsUnique();
            e.Property(o => o.Source).HasMaxLength(20).IsRequired();
        });

        b.Entity<DocumentRequest>(e =>
        {
            e.Property(r => r.Title).HasMaxLength(200).IsRequired();
            e.Property(r => r.Description).HasMaxLength(1000);
            e.Property(r => r.CreatedByName).HasMaxLength(320);
            e.Property(r => r.ReceivedByName).HasMaxLength(320);
            e.Property(r => r.ReceivedNote).HasMaxLength(500);
            e.Property(r => r.BaseUrl).HasMaxLength(300);
            // FK naar Customer met Cascade: bij verwijderen van de klant worden
            // de verzoeken mee verwijderd.
            e.HasOne(r => r.Customer).WithMany()
                .HasForeignKey(r => r.CustomerId).OnDelete(DeleteBehavior.Cascade);
            // This index serves lookups of a customer's requests by status. The index on the next
            // line serves lookups by status and due date, and the BatchId index groups requests
            // created together.
            e.HasIndex(r => new { r.CustomerId, r.Status });
            e.HasIndex(r => new { r.Status, r.DueDate });
            e.HasIndex(r => r.BatchId);
            // §3.3.17 — persoonsniveau-verzoek. FK naar Person met SetNull; bij
            // verwijderen van de persoon blijft het verzoek op klantniveau bestaan.
            e.HasOne(r => r.Person).WithMany()
                .HasForeignKey(r => r.PersonId).OnDelete(DeleteBehavior.SetNull);
            // PersonId is the nullable side of the SetNull relationship. Deleting the person
            // clears this column instead of deleting the request.
            e.HasIndex(r => r.PersonId);
        });

        b.Entity<DocumentRequestUpload>(e =>
        {
            e.Property(u => u.FileName).HasMaxLength(260).IsRequired();
            // Uploads are deleted with their request, so deleting a customer removes customer,
            // requests and uploads in that order.
            e.HasOne(u => u.Request).WithMany()
                .HasForeignKey(u => u.RequestId).OnDelete(DeleteBehavior.Cascade);
            // Each upload session links to at most one request upload. A second row with the same
            // UploadSessionId fails at save.
            e.HasIndex(u => u.UploadSessionId).IsUnique();
            e.HasIndex(u => u.RequestId);
        });

        b.Entity<CustomerShieldAdvisor>(e =>
        {
            // The composite key allows each customer and account-manager pair only once. Because
            // the key leads with CustomerId, lookups by account manager alone need the separate
            // index on the next line.
            e.HasKey(a => new { a.CustomerId, a.AccountManagerId });
            e.HasIndex(a => a.AccountManagerId);
            // The link is exposed on the customer as the ShieldAdvisors collection. Deleting
            // either the customer or the account manager removes the link row.
            e.HasOne<Customer>().WithMany(c => c.ShieldAdvisors)
                .HasForeignKey(a => a.CustomerId).OnDelete(DeleteBehavior.Cascade);
            e.HasOne<AccountManager>().WithMany()
                .HasForeignKey(a => a.AccountManagerId).OnDelete(DeleteBehavior.Cascade);
        });

        // — WWFT-toetsing (feature-katalog §4.10): screeningshits. Dedup op
        // (klant, persoon, lijst-id) via een unieke index.
        b.Entity<WwftSanctionsHit>(e =>
        {
            // A hit depends on both its customer and its person, and deleting either one deletes
            // the hit.
            e.HasOne<Customer>().WithMany()
                .HasForeignKey(h => h.CustomerId).OnDelete(DeleteBehavior.Cascade);
            e.HasOne<Person>().WithMany()
                .HasForeignKey(h => h.PersonId).OnDelete(DeleteBehavior.Cascade);
            e.Property(h => h.SubjectName).HasMaxLength(250).IsRequired();
            e.Property(h => h.ListLogicalId).HasMaxLength(50).IsRequired();
            e.Property(h => h.ListName).HasMaxLength(500).IsRequired();
            e.Property(h => h.ListBirthDates).HasMaxLength(500);
            e.Property(h => h.ListProgramme).HasMaxLength(100);
            // EF omits the property from the insert when it holds its default value, and the
            // database then fills in "eu".
            e.Property(h => h.ListSource).HasMaxLength(20).IsRequired().HasDefaultValue("eu");
            e.Property(h => h.ListListedOn).HasMaxLength(20);
            e.Property(h => h.MatchReasons).HasMaxLength(2000);
            e.Property(h => h.ReviewedByName).HasMaxLength(320);
            e.Property(h => h.ReviewNote).HasMaxLength(1000);
            // Inserting a hit that already exists for the same customer, person and ListLogicalId
            // fails at save instead of creating a second row.
            e.HasIndex(h => new { h.CustomerId, h.PersonId, h.ListLogicalId }).IsUnique();
            e.HasIndex(h => h.Status);
        });

        // Documentherkenning — instellingen + score-samenvatting (11-14).
        // CustomerId is een logische verwijzing (hard delete) — geen FK,
        // conform het BatchId-patroon. UploadId heeft een echte FK met
        // cascade-verwijdering via de Upload.
        b.Entity<DocumentRecognition>(e =>
        {
            // Verwerking leunt volledig op de Upload; een document dat weg
            // is moet zijn recognitie meenemen (cascade) — geen wees-rijen.
            e.HasOne<Upload>().WithOne()
                .HasForeignKey<DocumentRecognition>(r => r.UploadId)
                .OnDelete(DeleteBehavior.Cascade);
            // FileName is required and allows 260 characters, the same limit used for
            // DocumentRequestUpload file names.
            e.Property(r => r.FileName).HasMaxLength(260).IsRequired();
            e.Property(r => r.ReasonCode).HasMaxLength(40);
            e.Property(r => r.ErrorDetail).HasMaxLength(500);
            e.Property(r => r.Method).HasMaxLength(20);
            e.Property(r => r.DetectedPeriod).HasMaxLength(10);
            e.Property(r => r.SuggestedTitle).HasMaxLength(200);
            e.Property(r => r.CandidatesJson).HasMaxLength(2000);
            e.Property(r => r.DocumentType).HasMaxLength(40);
            e.Property(r => r.TypeReasonsJson).HasMaxLength(1000);
            e.Property(r => r.FactsJson).HasMaxLength(8000);
            // 64 characters holds the hex form of a SHA-256 digest: 32 bytes at two hex characters
            // each.
            e.Property(r => r.ContentSha256).HasMaxLength(64);
            e.Property(r => r.PagesJson).HasMaxLength(4000);
            e.Property(r => r.ConfirmedByName).HasMaxLength(320);
            // The unique index enforces the one-to-one relationship at database level, allowing at
            // most one recognition row per upload.
            e.HasIndex(r => r.UploadId).IsUnique();
            // Status comes first, then NextAttemptAt, which suits queries for rows in a given
            // status whose next attempt time has passed.
            e.HasIndex(r => new { r.Status, r.NextAttemptAt });
            // With no foreign key on CustomerId, this index is the only structure on that column
            // apart from the composite cache index below.
            e.HasIndex(r => r.CustomerId);
            // Vroege-afwijzing-cache (verwerking.md §6): dezelfde invulling
            // van dezelfde klant hoeft maar één keer ingelezen te worden.
            e.HasIndex(r => new { r.CustomerId, r.ContentSha256 });
            // Score data is stored as JSON text limited to 1000 characters.
            e.Property(r => r.ScoresJson).HasMaxLength(1000);
        });

        // — pycustomerportal-migratie ronde 2.
        // Rol-specifieke gegevens van een Person bij een bedrijf (plan §1.3 / §2.4).
        // Eén rij per (persoon, bedrijf, rol); de per-relatie velden zijn optioneel
        // per rol. Cascade bij verwijderen persoon of bedrijf.
        b.Entity<PersonCompanyRole>(e =>
        {
            // Roles are reachable from a person through the CompanyRoles collection and deleted
            // with that person or with the company.
            e.HasOne(r => r.Person).WithMany(p => p.CompanyRoles)
                .HasForeignKey(r => r.PersonId).OnDelete(DeleteBehavior.Cascade);
            e.HasOne(r => r.Customer).WithMany()
                .HasForeignKey(r => r.CustomerId).OnDelete(DeleteBehavior.Cascade);
            // Precision 5 with scale 2 stores values up to 999.99 with two decimals. For example,
            // 33.33 and 100.00 fit, while 33.333 is rounded or rejected depending on the database.
            e.Property(r => r.SharePercent).HasPrecision(5, 2);
            e.Property(r => r.Title).HasMaxLength(100);
            e.HasIndex(r => new { r.CustomerId, r.Role });
            // One row per person, company and role: the same person may hold several roles at one
            // company, but each role only once. The index above serves lookups that start from the
            // company.
            e.HasIndex(r => new { r.PersonId, r.CustomerId, r.Role }).IsUnique();
        });

        // — portaal-toegang per klant (CustomerMembership). PK = (UserId, CustomerId);
        // Cascade bij verwijderen van het account of van de klant.
        b.Entity<CustomerMembership>(e =>
        {
            // The key leads with UserId, so lookups by customer alone use the CustomerId index on
            // the next line.
            e.HasKey(m => new { m.UserId, m.CustomerId });
            e.HasIndex(m => m.CustomerId);
            // Memberships point at the Identity user and are removed when that account is deleted.
            e.HasOne(m => m.User).WithMany()
                .HasForeignKey(m => m.UserId).OnDelete(DeleteBehavior.Cascade);
            // Memberships are exposed on the customer as the Memberships collection and removed
            // when the customer is deleted.
            e.HasOne(m => m.Customer).WithMany(c => c.Memberships)
                .HasForeignKey(m => m.CustomerId).OnDelete(DeleteBehavior.Cascade);
            // CreatedByName uses the 320-character limit that every other *ByName column in this
            // model also uses.
            e.Property(m => m.CreatedByName).HasMaxLength(320);
        });
    }
}
