/*
 * Builds the Entity Framework Core model for the portal on top of ASP.NET Core Identity, with
 * users and roles keyed by Guid. The class exposes one set per table, and OnModelCreating sets
 * keys, relationships, delete behaviour, column lengths and indexes with the fluent API. Many
 * tables hang off Customer in different ways: profile and logo share its key and are deleted with
 * it, upload notes cascade from it, and invitations and signing requests block its deletion.
 * Signing requests own their document and signers, and outbox messages own their attachments, so
 * deleting the parent removes them.
 */
using Microsoft.AspNetCore.DataProtection.EntityFrameworkCore;
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;

namespace CustomerPortal.Data;

/// <summary>
/// Identity supplies the user, role, claim and login tables, and the Guid argument makes their keys
/// Guid columns.
/// </summary>
public class AppDbContext : IdentityDbContext<AppUser, AppRole, Guid>
{
    public AppDbContext(DbContextOptions<AppDbContext> options)
        : base(options) { }

    /// <summary>
    /// Each set is expression-bodied over Set&lt;T&gt;(), so there is no backing field, and listing
    /// a type here includes it in the model.
    /// </summary>
    public DbSet<Invitation> Invitations => Set<Invitation>();
    public DbSet<UploadPolicy> UploadPolicies => Set<UploadPolicy>();
    public DbSet<UploadSession> UploadSessions => Set<UploadSession>();
    public DbSet<Upload> Uploads => Set<Upload>();
    public DbSet<UploadNote> UploadNotes => Set<UploadNote>();
    public DbSet<AuditEvent> AuditEvents => Set<AuditEvent>();
    public DbSet<EmailOutboxMessage> EmailOutboxMessages => Set<EmailOutboxMessage>();
    public DbSet<EmailOutboxAttachment> EmailOutboxAttachments => Set<EmailOutboxAttachment>();
    public DbSet<GraphCredential> GraphCredentials => Set<GraphCredential>();
    public DbSet<Setting> Settings => Set<Setting>();
    public DbSet<SigningRequest> SigningRequests => Set<SigningRequest>();
    public DbSet<SigningDocument> SigningDocuments => Set<SigningDocument>();
    public DbSet<SigningSigner> SigningSigners => Set<SigningSigner>();
    public DbSet<SigningCertificate> SigningCertificates => Set<SigningCertificate>();
    public DbSet<CompanyProfile> CompanyProfiles => Set<CompanyProfile>();
    public DbSet<CompanyLogo> CompanyLogos => Set<CompanyLogo>();

    // Sleutelmateriaal van de DataProtection, opgeslagen in de database.
    public DbSet<DataProtectionKey> DataProtectionKeys => Set<DataProtectionKey>();
    public DbSet<CompanyRepresentative> CompanyRepresentatives => Set<CompanyRepresentative>();
    public DbSet<PrivatePersonProfile> PrivatePersonProfiles => Set<PrivatePersonProfile>();
    public DbSet<QuestionnaireListItem> QuestionnaireListItems => Set<QuestionnaireListItem>();
    public DbSet<QuestionnaireInvitation> QuestionnaireInvitations => Set<QuestionnaireInvitation>();
    public DbSet<CustomerQuestionnaire> CustomerQuestionnaires => Set<CustomerQuestionnaire>();
    public DbSet<QuestionnaireResponse> QuestionnaireResponses => Set<QuestionnaireResponse>();
    public DbSet<QuestionnaireAnswer> QuestionnaireAnswers => Set<QuestionnaireAnswer>();
    public DbSet<SignalEntry> SignalEntries => Set<SignalEntry>();
    public DbSet<SanctionListMetadata> SanctionListMetadata => Set<SanctionListMetadata>();
    public DbSet<SanctionListItem> SanctionListItems => Set<SanctionListItem>();
    public DbSet<SanctionMatchFinding> SanctionMatchFindings => Set<SanctionMatchFinding>();
    public DbSet<SanctionMatchAlert> SanctionMatchAlerts => Set<SanctionMatchAlert>();
    public DbSet<PortalReminder> PortalReminders => Set<PortalReminder>();
    public DbSet<RaidarBalance> RaidarBalances => Set<RaidarBalance>();
    public DbSet<RaidarTransparencyReport> RaidarTransparencyReports => Set<RaidarTransparencyReport>();
    public DbSet<RaidarIndicatorAssessment> RaidarIndicatorAssessments => Set<RaidarIndicatorAssessment>();
    public DbSet<RaidarCustomerDetails> RaidarCustomerDetails => Set<RaidarCustomerDetails>();
    public DbSet<RaidarStakeholder> RaidarStakeholders => Set<RaidarStakeholder>();
    public DbSet<RaidarControllerUboDetail> RaidarControllerUboDetails => Set<RaidarControllerUboDetail>();
    public DbSet<RaidarPenaltySanctionRecord> RaidarPenaltySanctionRecords => Set<RaidarPenaltySanctionRecord>();
    public DbSet<RaidarFncFitAssessment> RaidarFncFitAssessments => Set<RaidarFncFitAssessment>();
    public DbSet<RaidarSourceOfFunds> RaidarSourcesOfFunds => Set<RaidarSourceOfFunds>();
    public DbSet<RaidarRiskIndicatorDetail> RaidarRiskIndicatorDetails => Set<RaidarRiskIndicatorDetail>();
    public DbSet<PortalMenuMessage> PortalMenuMessages => Set<PortalMenuMessage>();
    public DbSet<Customer> Customers => Set<Customer>();

    /// <summary>
    /// base.OnModelCreating has to run first, because it maps the Identity tables; configuring
    /// after it lets the calls below refine the model instead of being overwritten.
    /// </summary>
    protected override void OnModelCreating(ModelBuilder builder)
    {
        base.OnModelCreating(builder);
        // Applies the named model builder extension after the Identity mapping and before the
        // portal entities are configured.
        builder.ToTormeraPortableDataProtectionKeyStore();

        builder.Entity<CompanyProfile>(e =>
        {
            // The profile reuses CustomerId as its primary key, so each customer has at most one
            // profile. Deleting the customer deletes the profile in the same operation.
            e.HasKey(p => p.CustomerId);
            e.HasOne(p => p.Customer)
                .WithOne(c => c.Profile)
                .HasForeignKey<CompanyProfile>(p => p.CustomerId)
                .OnDelete(DeleteBehavior.Cascade);

            // HasMaxLength sets the column size on relational providers. EF Core does not check
            // the length before saving, so callers must trim or validate input beforehand.
            e.Property(p => p.LegalName).HasMaxLength(200);
            e.Property(p => p.StatutorySeat).HasMaxLength(100);
            e.Property(p => p.KvkNumber).HasMaxLength(8);
            e.Property(p => p.Rsin).HasMaxLength(9);
            e.Property(p => p.TradeNames).HasMaxLength(1000);
            e.Property(p => p.VatNumber).HasMaxLength(20);
            e.Property(p => p.VatCheckName).HasMaxLength(300);
            e.Property(p => p.Street).HasMaxLength(200);
            e.Property(p => p.HouseNumber).HasMaxLength(20);
            e.Property(p => p.Postcode).HasMaxLength(20);
            e.Property(p => p.City).HasMaxLength(100);
            // Country is the only required profile column configured here, and it is limited to
            // two characters. The invoice address below mirrors the main address lengths, but its
            // country may be null.
            e.Property(p => p.Country).IsRequired().HasMaxLength(2);
            e.Property(p => p.InvoiceStreet).HasMaxLength(200);
            e.Property(p => p.InvoiceHouseNumber).HasMaxLength(20);
            e.Property(p => p.InvoicePostcode).HasMaxLength(20);
            e.Property(p => p.InvoiceCity).HasMaxLength(100);
            e.Property(p => p.InvoiceCountry).HasMaxLength(2);
            e.Property(p => p.Phone).HasMaxLength(40);
            e.Property(p => p.Phone2).HasMaxLength(40);
            e.Property(p => p.Email).HasMaxLength(320);
            e.Property(p => p.InvoiceEmail).HasMaxLength(320);
            e.Property(p => p.MailConfirmedEmail).HasMaxLength(320);
            e.Property(p => p.MailConfirmedInvoiceEmail).HasMaxLength(320);
            e.Property(p => p.Website).HasMaxLength(200);
            // Iban and PendingIban share the 34-character limit, and IbanHolder and
            // PendingIbanHolder share 200, so a pending value always fits when copied into the
            // current one.
            e.Property(p => p.Iban).HasMaxLength(34);
            e.Property(p => p.IbanHolder).HasMaxLength(200);
            e.Property(p => p.PendingIban).HasMaxLength(34);
            e.Property(p => p.PendingIbanHolder).HasMaxLength(200);
            e.Property(p => p.Lei).HasMaxLength(20);
            e.Property(p => p.PrincipalPlaceOfBusiness).HasMaxLength(300);
            e.Property(p => p.NomineeNote).HasMaxLength(1000);
            e.Property(p => p.SourceOfFunds).HasMaxLength(2000);
            e.Property(p => p.UpdatedByName).HasMaxLength(200);
        });

        // Logo's apart per klant, 1:1 over CustomerId, cascade op verwijderen
        // van de klant, net als het profiel.
        builder.Entity<CompanyLogo>(e =>
        {
            // Keying the logo by CustomerId limits each customer to one logo. Neither side has a
            // navigation property, so a logo is loaded by querying CompanyLogos with the
            // customer's id.
            e.HasKey(l => l.CustomerId);
            e.HasOne<Customer>()
                .WithOne()
                .HasForeignKey<CompanyLogo>(l => l.CustomerId)
                .OnDelete(DeleteBehavior.Cascade);
            // Content sits in its own table, so loading a Customer or CompanyProfile never reads
            // the logo bytes unless CompanyLogos is queried.
            e.Property(l => l.ContentType).HasMaxLength(50).IsRequired();
            e.Property(l => l.Version).HasMaxLength(32).IsRequired();
            e.Property(l => l.Content).IsRequired();
        });

        builder.Entity<Invitation>(e =>
        {
            e.Property(i => i.Email).HasMaxLength(320).IsRequired();
            e.Property(i => i.DisplayName).HasMaxLength(200);
            // Five characters fits a tag such as "nl-NL".
            e.Property(i => i.Language).HasMaxLength(5);
            e.Property(i => i.TokenHash).HasMaxLength(64).IsRequired();
            // The unique index means a lookup by TokenHash matches at most one invitation, and
            // inserting a second row with the same value fails.
            e.HasIndex(i => i.TokenHash).IsUnique();
            // Restrict blocks deleting a customer that still has invitations until those
            // invitations are removed.
            e.HasOne(i => i.Customer)
                .WithMany()
                .HasForeignKey(i => i.CustomerId)
                .OnDelete(DeleteBehavior.Restrict);
        });

        builder.Entity<UploadPolicy>(e =>
        {
            // The unique index allows at most one upload policy per customer.
            e.HasIndex(p => p.CustomerId).IsUnique();
            e.Property(p => p.AllowedExtensions).HasMaxLength(2000);
        });

        builder.Entity<UploadSession>(e =>
        {
            e.Property(u => u.FileName).HasMaxLength(260).IsRequired();
            e.Property(u => u.ErrorCode).HasMaxLength(100);
            // Composite indexes serve filters on their leading columns, so this one also covers
            // queries on CustomerId alone or on CustomerId with UserId.
            e.HasIndex(u => new { u.CustomerId, u.UserId, u.Status });
            // Serves queries that filter on Status and then compare or sort by LastActivityAt.
            e.HasIndex(u => new { u.Status, u.LastActivityAt });
            // SetNull means deleting a note clears UploadNoteId on the session and keeps the
            // session. This requires UploadNoteId to be nullable.
            e.HasOne<UploadNote>().WithMany().HasForeignKey(u => u.UploadNoteId).OnDelete(DeleteBehavior.SetNull);
            e.HasIndex(u => u.UploadNoteId);
            e.Property(u => u.ContentSha256).HasMaxLength(64);
        });

        builder.Entity<Upload>(e =>
        {
            e.Property(u => u.FileName).HasMaxLength(260).IsRequired();
            e.Property(u => u.SharePointItemId).HasMaxLength(200).IsRequired();
            e.HasIndex(u => new { u.CustomerId, u.CompletedAt });
            // The unique index on UploadSessionId allows at most one Upload row per session.
            e.HasIndex(u => u.UploadSessionId).IsUnique();
            // Same rule as for sessions: deleting a note clears the link on uploads and keeps the
            // files' records.
            e.HasOne<UploadNote>().WithMany().HasForeignKey(u => u.UploadNoteId).OnDelete(DeleteBehavior.SetNull);
            e.HasIndex(u => u.UploadNoteId);
            e.Property(u => u.Category).HasMaxLength(40);
            e.Property(u => u.ClientCategory).HasMaxLength(40);
            e.Property(u => u.ClientCategoryNote).HasMaxLength(500);
            e.Property(u => u.SharePointPath).HasMaxLength(600);
            // Together with the index on CustomerId and CompletedAt, this lets per-customer
            // listings filter by category or order by completion time without a table scan.
            e.HasIndex(u => new { u.CustomerId, u.Category });
            e.Property(u => u.IdSide).HasMaxLength(8);
            e.Property(u => u.IdSideBy).HasMaxLength(8);
            e.Property(u => u.IdPairBy).HasMaxLength(8);
            // IdFrontUploadId is indexed so that rows pointing at a given front-side upload can be
            // found directly.
            e.HasIndex(u => u.IdFrontUploadId);
            e.Property(u => u.BsnState).HasMaxLength(20);
            e.Property(u => u.ContentSha256).HasMaxLength(64);
            e.HasIndex(u => new { u.CustomerId, u.ContentSha256 });
            // Zoeken op inhoud per privépersoon, zonder klantfilter.
            e.HasIndex(u => new { u.PrivatePersonId, u.ContentSha256 });
        });

        builder.Entity<UploadNote>(e =>
        {
            e.Property(n => n.Text).HasMaxLength(1000).IsRequired();
            // Deleting a customer deletes its notes, and the SetNull rules above then clear
            // UploadNoteId on the related sessions and uploads. Because of the Restrict rules on
            // invitations and signing requests, this chain only runs for customers that have
            // neither.
            e.HasOne<Customer>().WithMany().HasForeignKey(n => n.CustomerId).OnDelete(DeleteBehavior.Cascade);
            e.HasIndex(n => new { n.CustomerId, n.CreatedAt });
        });

        builder.Entity<AuditEvent>(e =>
        {
            e.Property(a => a.EventType).HasMaxLength(100).IsRequired();
            e.Property(a => a.ActorName).HasMaxLength(320);
            e.Property(a => a.TargetType).HasMaxLength(100);
            e.Property(a => a.TargetId).HasMaxLength(100);
            e.Property(a => a.Ip).HasMaxLength(64);
            // Three single-column indexes let the audit log be filtered by time, by customer or by
            // event type independently.
            e.HasIndex(a => a.At);
            e.HasIndex(a => a.CustomerId);
            e.HasIndex(a => a.EventType);
        });

        builder.Entity<EmailOutboxMessage>(e =>
        {
            e.Property(m => m.To).HasMaxLength(320).IsRequired();
            e.Property(m => m.Subject).HasMaxLength(300).IsRequired();
            e.Property(m => m.LastError).HasMaxLength(1000);
            e.Property(m => m.Language).HasMaxLength(5);
            e.Property(m => m.SentFrom).HasMaxLength(320);
            e.Property(m => m.IntendedFrom).HasMaxLength(320);
            e.Property(m => m.FallbackReason).HasMaxLength(40);
            // Serves queries that pick messages by Status and then compare or sort by
            // NextAttemptAt.
            e.HasIndex(m => new { m.Status, m.NextAttemptAt });
            e.HasIndex(m => m.RelatedRequestBatchId);
        });

        builder.Entity<GraphCredential>(e =>
        {
            e.Property(c => c.Thumbprint).HasMaxLength(64).IsRequired();
            // The unique index allows each thumbprint to be stored only once.
            e.HasIndex(c => c.Thumbprint).IsUnique();
            e.Property(c => c.Subject).HasMaxLength(200);
            e.Property(c => c.ProtectedPfx).IsRequired();
        });

        builder.Entity<Setting>(e =>
        {
            // The setting's string key is its primary key, so each key has one row and is limited
            // to 200 characters.
            e.HasKey(s => s.Key);
            e.Property(s => s.Key).HasMaxLength(200);
        });

        builder.Entity<SigningRequest>(e =>
        {
            e.Property(r => r.Title).HasMaxLength(200).IsRequired();
            e.Property(r => r.Message).HasMaxLength(2000);
            e.Property(r => r.FileName).HasMaxLength(260).IsRequired();
            e.Property(r => r.OriginalSha256).HasMaxLength(64).IsRequired();
            e.Property(r => r.CreatedByName).HasMaxLength(200);
            e.Property(r => r.CreatedByEmail).HasMaxLength(320);
            e.Property(r => r.WithdrawnByName).HasMaxLength(200);
            e.Property(r => r.WithdrawReason).HasMaxLength(1000);
            e.Property(r => r.SignedFileName).HasMaxLength(260);
            e.Property(r => r.SignedSha256).HasMaxLength(64);
            e.Property(r => r.SealCertificateSubject).HasMaxLength(500);
            e.Property(r => r.SealCertificateThumbprint).HasMaxLength(64);
            e.Property(r => r.SealNote).HasMaxLength(500);
            e.Property(r => r.SealError).HasMaxLength(500);
            e.Property(r => r.SharePointItemId).HasMaxLength(200);
            e.Property(r => r.SharePointError).HasMaxLength(500);
            // As with invitations, Restrict blocks deleting a customer that still has signing
            // requests.
            e.HasOne(r => r.Customer)
                .WithMany()
                .HasForeignKey(r => r.CustomerId)
                .OnDelete(DeleteBehavior.Restrict);
            e.HasIndex(r => new { r.CustomerId, r.CreatedAt });
            e.HasIndex(r => new { r.Status, r.CreatedAt });
        });

        builder.Entity<SigningDocument>(e =>
        {
            // The document shares its request's key, giving one document per request, and it is
            // removed when the request is deleted. Keeping Original in this table means queries on
            // SigningRequests never read it.
            e.HasKey(d => d.RequestId);
            e.HasOne<SigningRequest>()
                .WithOne()
                .HasForeignKey<SigningDocument>(d => d.RequestId)
                .OnDelete(DeleteBehavior.Cascade);
            e.Property(d => d.Original).IsRequired();
        });

        builder.Entity<SigningSigner>(e =>
        {
            e.Property(s => s.Name).HasMaxLength(200).IsRequired();
            e.Property(s => s.Email).HasMaxLength(320).IsRequired();
            e.Property(s => s.TypedName).HasMaxLength(200);
            e.Property(s => s.SignedEmail).HasMaxLength(320);
            e.Property(s => s.Ip).HasMaxLength(64);
            e.Property(s => s.UserAgent).HasMaxLength(500);
            e.Property(s => s.DocumentSha256).HasMaxLength(64);
            e.Property(s => s.CodeFingerprint).HasMaxLength(64);
            e.Property(s => s.DeclineReason).HasMaxLength(1000);
            // Signers are reached through the request's Signers collection and are deleted
            // together with the request.
            e.HasOne(s => s.Request)
                .WithMany(r => r.Signers)
                .HasForeignKey(s => s.RequestId)
                .OnDelete(DeleteBehavior.Cascade);
            // Deleting an AppUser keeps the signer row and clears UserId, so the signing record
            // stays attached to its request.
            e.HasOne<AppUser>()
                .WithMany()
                .HasForeignKey(s => s.UserId)
                .OnDelete(DeleteBehavior.SetNull);
            e.HasIndex(s => new { s.UserId, s.Status });
            // The unique pair allows a linked user to appear once per request. Adding the same
            // user twice to one request fails on save.
            e.HasIndex(s => new { s.RequestId, s.UserId }).IsUnique();
        });

        builder.Entity<SigningCertificate>(e =>
        {
            e.Property(c => c.Thumbprint).HasMaxLength(64).IsRequired();
            e.Property(c => c.Subject).HasMaxLength(500);
            e.Property(c => c.Issuer).HasMaxLength(500);
            e.Property(c => c.ProtectedPfx).IsRequired();
            e.Property(c => c.StoreLocation).HasMaxLength(20);
            // IsActive is indexed but not unique, so the model itself does not limit how many
            // certificates are active at once.
            e.HasIndex(c => c.IsActive);
        });

        builder.Entity<EmailOutboxAttachment>(e =>
        {
            e.Property(a => a.FileName).HasMaxLength(260).IsRequired();
            e.Property(a => a.ContentType).HasMaxLength(100).IsRequired();
            e.Property(a => a.Content).IsRequired();
            // Attachments have no navigation from the message side, so they are queried by
            // MessageId. They are deleted when their message is deleted.
            e.HasOne<EmailOutboxMessage>()
                .WithMany()
                .HasForeignKey(a => a.MessageId)
                .OnDelete(DeleteBehavior.Cascade);
            e.HasIndex(a => a.MessageId);
        });
    }
}
