using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using System.Linq;
using System.Linq.Expressions;

namespace CustomerPortal.Data;

public partial class AppDbContext : IdentityDbContext<AppUser, AppRole, Guid>
{
    public DbSet<CustomerMembership> CustomerMemberships => Set<CustomerMembership>();

    /// <summary>
    /// All accounts registered for a customer (organization).
    /// </summary>
    public IQueryable<AppUser> CompanyUsers(Guid customerId)
    {
        var members = CustomerMemberships.Where(m => m.CustomerId == customerId);
        // This returns a composed query and runs nothing. The membership filter becomes a
        // correlated subquery, so a user with several memberships for the same customer still
        // appears once, and a customer with no memberships yields an empty result.
        return Users.Where(u => members.Any(m => m.UserId == u.Id));
    }

    /// <summary>
    /// The contacts of a customer, as of the given date.
    /// </summary>
    public IQueryable<AppUser> ContactUsers(Guid customerId, DateOnly today)
    {
        // Which memberships count on the given date is decided by ContactMemberships. This method
        // only narrows that set to one customer.
        var members = ContactMemberships(today).Where(m => m.CustomerId == customerId);
        // Only users of type Contact are returned. An account with a current membership but
        // another UserType is left out.
        return Users
            .Where(u => u.UserType == (int)AppUserType.Contact
                && members.Any(m => m.UserId == u.Id));
    }

    // ── Bulk intake ──────────────────────────────────────────────────────────
    public DbSet<BulkIntake> BulkIntakes => Set<BulkIntake>();
    public DbSet<BulkIntakeItem> BulkIntakeItems => Set<BulkIntakeItem>();
    public DbSet<BulkIntakeRule> BulkIntakeRules => Set<BulkIntakeRule>();
    public DbSet<BulkIntakePerson> BulkIntakePersons => Set<BulkIntakePerson>();
    public DbSet<BulkIntakeChange> BulkIntakeChanges => Set<BulkIntakeChange>();

    // ── Shield: control mode (not persisted) ────────────────────────────────
    /// <summary>
    /// Whether Shield operates in open mode. Not a mapped entity.
    /// </summary>
    public bool ShieldOpen { get; set; } = true;

    public AppDbContext(DbContextOptions<AppDbContext> options) : base(options) { }

    public DbSet<Customer> Customers => Set<Customer>();
    public DbSet<CompanyProfile> CompanyProfiles => Set<CompanyProfile>();
    public DbSet<CompanyLogo> CompanyLogos => Set<CompanyLogo>();
    public DbSet<AccountManager> AccountManagers => Set<AccountManager>();
    public DbSet<Invitation> Invitations => Set<Invitation>();
    public DbSet<UploadPolicy> UploadPolicies => Set<UploadPolicy>();
    public DbSet<UploadSession> UploadSessions => Set<UploadSession>();
    public DbSet<Upload> Uploads => Set<Upload>();
    public DbSet<UploadNote> UploadNotes => Set<UploadNote>();
    public DbSet<AuditEvent> AuditEvents => Set<AuditEvent>();
    public DbSet<EmailOutboxMessage> EmailOutbox => Set<EmailOutboxMessage>();
    public DbSet<Setting> Settings => Set<Setting>();
    public DbSet<GraphCredential> GraphCredentials => Set<GraphCredential>();
    public DbSet<SigningRequest> SigningRequests => Set<SigningRequest>();
    public DbSet<SigningDocument> SigningDocuments => Set<SigningDocument>();
    public DbSet<SigningSigner> SigningSigners => Set<SigningSigner>();
    public DbSet<SigningCertificate> SigningCertificates => Set<SigningCertificate>();
    public DbSet<EmailOutboxAttachment> EmailOutboxAttachments => Set<EmailOutboxAttachment>();
    public DbSet<Mailing> Mailings => Set<Mailing>();
    public DbSet<MailingRun> MailingRuns => Set<MailingRun>();
    public DbSet<MailingRecipient> MailingRecipients => Set<MailingRecipient>();
    public DbSet<MailingOptOut> MailingOptOuts => Set<MailingOptOut>();
    public DbSet<MailingVariant> MailingVariants => Set<MailingVariant>();
    public DbSet<MailingTextTemplate> MailingTextTemplates => Set<MailingTextTemplate>();
    public DbSet<MailingFile> MailingFiles => Set<MailingFile>();
    public DbSet<BirthdayMailOptOut> BirthdayMailOptOuts => Set<BirthdayMailOptOut>();
    public DbSet<BirthdayMailSent> BirthdayMailsSent => Set<BirthdayMailSent>();

    public DbSet<DocumentRequest> DocumentRequests => Set<DocumentRequest>();
    public DbSet<DocumentRequestUpload> DocumentRequestUploads => Set<DocumentRequestUpload>();
    public DbSet<Person> Persons => Set<Person>();
    public DbSet<PersonPhoto> PersonPhotos => Set<PersonPhoto>();
    public DbSet<PersonCompanyRole> PersonCompanyRoles => Set<PersonCompanyRole>();
    public DbSet<CompanyCertificateHolding> CompanyCertificateHoldings => Set<CompanyCertificateHolding>();
    public DbSet<CompanyRelation> CompanyRelations => Set<CompanyRelation>();
    public DbSet<Family> Families => Set<Family>();
    public DbSet<FamilyMember> FamilyMembers => Set<FamilyMember>();
    public DbSet<PersonRelation> PersonRelations => Set<PersonRelation>();

    protected override void ConfigureConventions(ModelConfigurationBuilder builder)
    {
        // Every DateTimeOffset is stored as a 64-bit number that packs ticks and offset together,
        // so comparisons and ordering can run in the database on any provider. The indexes on At,
        // ExpiresAt and CreatedAt below index this converted number, not a date type.
        builder.Properties<DateTimeOffset>()
               .HaveConversion<DateTimeOffsetToBinaryConverter>();
    }

    protected override void OnModelCreating(ModelBuilder b)
    {
        // This must run first. It maps the Identity tables for AppUser and AppRole, and the
        // AppUser relation below adds to that mapping.
        base.OnModelCreating(b);

        // Restrict means a customer that still has user accounts cannot be deleted. Those accounts
        // must be moved or removed first.
        b.Entity<AppUser>(e => e.HasOne<Customer>().WithMany()
            .HasForeignKey(u => u.CustomerId).OnDelete(DeleteBehavior.Restrict));

        // Account managers go with their customer, unlike accounts, which block the delete.
        b.Entity<AccountManager>(e => e.HasOne<Customer>().WithMany()
            .HasForeignKey(a => a.CustomerId).OnDelete(DeleteBehavior.Cascade));

        b.Entity<Customer>(e =>
        {
            // Deleting a person clears the legal representative on the customer instead of
            // blocking the delete.
            e.HasOne<Person>().WithMany()
             .HasForeignKey(c => c.LegalRepPersonId)
             .OnDelete(DeleteBehavior.SetNull);
            e.Property(c => c.Name).HasMaxLength(200).IsRequired();
            e.Property(c => c.Kvk).HasMaxLength(20).IsRequired();
            e.HasIndex(c => c.Name);
            // The Kvk number identifies a customer, so a second customer with the same number
            // fails on save. Names may repeat, and that index only speeds up lookup.
            e.HasIndex(c => c.Kvk).IsUnique();
        });

        b.Entity<CompanyCertificateHolding>(e =>
        {
            // Restrict keeps a person from being deleted while any holding still refers to them.
            e.HasOne<Person>().WithMany()
             .HasForeignKey(h => h.PersonId).OnDelete(DeleteBehavior.Restrict);
            // Sharing a position hides the other owners' names — those persons
            // must not be deleted.
            e.HasOne<CompanyCertificateHolding>().WithMany()
             .HasForeignKey(h => h.SharedWithHoldingId).OnDelete(DeleteBehavior.SetNull);
            // A person holds at most one position per customer. A second holding for the same pair
            // fails on save.
            e.HasIndex(h => new { h.CustomerId, h.PersonId }).IsUnique();
        });

        b.Entity<CompanyRelation>(e =>
        {
            // An officer who is still named in a company relation cannot be deleted.
            e.HasOne<Person>().WithMany()
             .HasForeignKey(r => r.OfficerPersonId).OnDelete(DeleteBehavior.Restrict);
            e.HasIndex(r => r.CustomerId);
        });

        // This is one-to-one. Each customer has at most one profile, and it is removed together
        // with the customer.
        b.Entity<CompanyProfile>(e => e.HasOne<Customer>()
            .WithOne().HasForeignKey<CompanyProfile>(p => p.CustomerId)
            .OnDelete(DeleteBehavior.Cascade));

        b.Entity<CompanyLogo>(e => e.HasOne<Customer>()
            .WithOne().HasForeignKey<CompanyLogo>(l => l.CustomerId)
            .OnDelete(DeleteBehavior.Cascade));

        b.Entity<Invitation>(e =>
        {
            e.Property(i => i.Email).HasMaxLength(320).IsRequired();
            e.Property(i => i.Name).HasMaxLength(200).IsRequired();
            // The token hash is fixed at 64 characters. The unique index makes a lookup by hash
            // return at most one invitation.
            e.Property(i => i.TokenHash).IsFixedLength().HasMaxLength(64);
            e.HasIndex(i => i.TokenHash).IsUnique();
            // This supports finding existing invitations for an address within one customer. It is
            // not unique, so repeated invitations to the same address are allowed.
            e.HasIndex(i => new { i.CustomerId, i.Email });
        });

        b.Entity<UploadPolicy>(e => e.HasOne<Customer>().WithMany()
            .HasForeignKey(p => p.CustomerId).OnDelete(DeleteBehavior.Restrict));

        b.Entity<UploadSession>(e =>
        {
            e.HasOne<Customer>().WithMany()
             .HasForeignKey(s => s.CustomerId).OnDelete(DeleteBehavior.Restrict);
            // A session is found by its token hash. The unique index guarantees one match at most.
            e.HasIndex(s => s.TokenHash).IsUnique();
            e.HasIndex(s => s.CustomerId);
            // This serves range scans for sessions past their expiry time.
            e.HasIndex(s => s.ExpiresAt);
        });

        b.Entity<Upload>(e =>
        {
            e.HasOne<Customer>().WithMany()
             .HasForeignKey(u => u.CustomerId).OnDelete(DeleteBehavior.Restrict);
            // Removing the link must not remove the paper (ADR-001).
            // SetNull also covers a session being deleted — removal is unlink:
            // the files were signed off, so they stay.
            e.HasOne<UploadSession>().WithMany()
             .HasForeignKey(u => u.UploadSessionId).OnDelete(DeleteBehavior.SetNull);
            // An upload policy that is still used by any upload cannot be deleted.
            e.HasOne<UploadPolicy>().WithMany()
             .HasForeignKey(u => u.UploadPolicyId).OnDelete(DeleteBehavior.Restrict);
            e.HasIndex(u => new { u.CustomerId, u.CreatedAt });
            e.HasIndex(u => u.UploadSessionId);
            e.HasIndex(u => u.IntakeId);
        });

        b.Entity<UploadNote>(e => e.HasOne<Customer>().WithMany()
            .HasForeignKey(n => n.CustomerId).OnDelete(DeleteBehavior.Restrict));

        b.Entity<AuditEvent>(e =>
        {
            e.HasIndex(a => a.CustomerId);
            e.HasIndex(a => a.At);
            e.Property(a => a.Action).HasMaxLength(120);
        });

        b.Entity<EmailOutboxMessage>(e =>
        {
            e.HasIndex(m => m.Status);
            // This serves finding outbox messages of one kind about a given upload.
            e.HasIndex(m => new { m.Kind, m.SubjectUploadId });
        });

        b.Entity<GraphCredential>(e =>
        {
            e.Property(g => g.Label).HasMaxLength(120).IsRequired();
            e.Property(g => g.Cipher);
            // The IV is stored as exactly 12 bytes, next to the cipher text it belongs to.
            e.Property(g => g.Iv).IsFixedLength().HasMaxLength(12);
        });

        b.Entity<Setting>(e =>
        {
            // Setting keys are unique, so writing a key that already exists must update the
            // existing row rather than insert a new one.
            e.HasIndex(s => s.Key).IsUnique();
            e.Property(s => s.Key).HasMaxLength(120);
        });

        b.Entity<SigningRequest>(e =>
        {
            e.HasOne<Customer>().WithMany()
             .HasForeignKey(r => r.CustomerId).OnDelete(DeleteBehavior.Restrict);
            e.HasOne<AppUser>().WithMany()
             .HasForeignKey(r => r.CreatedByUserId).OnDelete(DeleteBehavior.Restrict);
            e.HasIndex(r => r.TokenHash).IsUnique();
            e.HasIndex(r => new { r.CustomerId, r.CreatedAt });
            // This serves scans for requests in a given status past their expiry time.
            e.HasIndex(r => new { r.Status, r.ExpiresAt });
        });

        b.Entity<SigningDocument>(e =>
        {
            // Deleting a signing request removes its documents and signers. A signed file stays in
            // Uploads because of the SetNull below.
            e.HasOne<SigningRequest>().WithMany()
             .HasForeignKey(d => d.RequestId).OnDelete(DeleteBehavior.Cascade);
            // A signed document is paper in the signing library too. Removing
            // the request releases the sign-off; it must not remove the paper.
            e.HasOne<Upload>().WithMany()
             .HasForeignKey(d => d.UploadId).OnDelete(DeleteBehavior.SetNull);
            e.HasIndex(d => d.UploadId);
            e.HasIndex(d => new { d.RequestId, d.SortOrder });
            // A document that a newer one points to as its replacement cannot be deleted while
            // that link exists.
            e.HasOne(d => d.SupersededBy).WithMany()
             .HasForeignKey(d => d.SupersededById)
             .OnDelete(DeleteBehavior.Restrict);
        });

        b.Entity<SigningSigner>(e =>
        {
            e.HasOne<SigningRequest>().WithMany()
             .HasForeignKey(s => s.RequestId).OnDelete(DeleteBehavior.Cascade);
            // A person who is a signer on any request cannot be deleted.
            e.HasOne<Person>().WithMany()
             .HasForeignKey(s => s.PersonId).OnDelete(DeleteBehavior.Restrict);
            // Each signer has its own token. The unique index makes a token resolve to one signer
            // at most.
            e.HasIndex(s => s.TokenHash).IsUnique();
            e.HasIndex(s => new { s.RequestId, s.SortOrder });
        });

        b.Entity<SigningCertificate>(e =>
        {
            e.HasOne<SigningSigner>().WithMany()
             .HasForeignKey(c => c.SigningSignerId).OnDelete(DeleteBehavior.Cascade);
            // Per signer and owner, each certificate index is used once. Storing the same
            // certificate position twice fails on save.
            e.HasIndex(c => new { c.SigningSignerId, c.OwnerId, c.CertIndex }).IsUnique();
            e.HasIndex(c => c.Thumbprint);
        });

        b.Entity<EmailOutboxAttachment>(e => e.HasOne<EmailOutboxMessage>()
            .WithMany().HasForeignKey(a => a.OutboxMessageId)
            .OnDelete(DeleteBehavior.Cascade));

        b.Entity<Mailing>(e =>
        {
            e.HasOne<Customer>().WithMany()
             .HasForeignKey(m => m.CustomerId).OnDelete(DeleteBehavior.Restrict);
            // Deleting a mailing clears the back-reference from any mailing that superseded it.
            e.HasOne<Mailing>().WithMany()
             .HasForeignKey(m => m.SupersedesId).OnDelete(DeleteBehavior.SetNull);
            e.HasIndex(m => m.CustomerId);
            e.HasIndex(m => m.Status);
        });

        b.Entity<MailingFile>(e => e.HasOne<Mailing>().WithMany()
            .HasForeignKey(f => f.MailingId).OnDelete(DeleteBehavior.Cascade));

        b.Entity<BirthdayMailOptOut>(e =>
        {
            e.HasOne<Customer>().WithMany()
             .HasForeignKey(o => o.CustomerId).OnDelete(DeleteBehavior.Restrict);
            // There is at most one birthday-mail opt-out row per customer. Its Scope holds what
            // the opt-out covers, up to 16 characters.
            e.HasIndex(o => o.CustomerId).IsUnique();
            e.Property(o => o.Scope).HasMaxLength(16).IsRequired();
        });

        b.Entity<BirthdayMailSent>(e =>
        {
            // Sent-birthday records are removed with their customer or their recipient. Deleting
            // the mailing only clears the link.
            e.HasOne<Customer>().WithMany()
             .HasForeignKey(s => s.CustomerId).OnDelete(DeleteBehavior.Cascade);
            e.HasOne<AppUser>().WithMany()
             .HasForeignKey(s => s.RecipientUserId).OnDelete(DeleteBehavior.Cascade);
            e.HasOne<Mailing>().WithMany()
             .HasForeignKey(s => s.MailingId).OnDelete(DeleteBehavior.SetNull);
            e.Property(s => s.OccasionLabel).HasMaxLength(80);
        });

        b.Entity<MailingVariant>(e => e.HasOne<Mailing>().WithMany()
            .HasForeignKey(v => v.MailingId).OnDelete(DeleteBehavior.Cascade));

        b.Entity<MailingTextTemplate>(e => e.HasOne<Mailing>().WithMany()
            .HasForeignKey(t => t.MailingId).OnDelete(DeleteBehavior.Cascade));

        b.Entity<MailingRun>(e =>
        {
            // Runs, their recipients and the mailing's files, variants and templates all go with
            // the mailing.
            e.HasOne<Mailing>().WithMany()
             .HasForeignKey(r => r.MailingId).OnDelete(DeleteBehavior.Cascade);
            e.HasIndex(r => new { r.MailingId, r.Status });
        });

        b.Entity<MailingRecipient>(e =>
        {
            // Deleting a run removes its recipient rows. Deleting the outbox message only clears
            // the link.
            e.HasOne<MailingRun>().WithMany()
             .HasForeignKey(r => r.RunId).OnDelete(DeleteBehavior.Cascade);
            e.HasOne<AppUser>().WithMany()
             .HasForeignKey(r => r.UserId).OnDelete(DeleteBehavior.Cascade);
            e.HasOne<EmailOutboxMessage>().WithMany()
             .HasForeignKey(r => r.OutboxMessageId).OnDelete(DeleteBehavior.SetNull);
            e.HasIndex(r => r.RunId);
            e.HasIndex(r => r.HumanId);
            e.HasIndex(r => r.OutboxMessageId);
        });

        b.Entity<MailingOptOut>(e =>
        {
            e.HasOne<Customer>().WithMany()
             .HasForeignKey(o => o.CustomerId).OnDelete(DeleteBehavior.Cascade);
            e.HasOne<AppUser>().WithMany()
             .HasForeignKey(o => o.UserId).OnDelete(DeleteBehavior.Cascade);
            // A user opts out of a customer's mailings once. A duplicate insert fails on save.
            e.HasIndex(o => new { o.CustomerId, o.UserId }).IsUnique();
        });

        // ── Document requests ─────────────────────────────────────────────
        b.Entity<DocumentRequest>(e =>
        {
            e.HasOne<Customer>().WithMany()
             .HasForeignKey(r => r.CustomerId)
             .OnDelete(DeleteBehavior.Restrict);
            // A user who requested documents cannot be deleted while those requests exist.
            e.HasOne<AppUser>().WithMany()
             .HasForeignKey(r => r.RequestedByUserId)
             .OnDelete(DeleteBehavior.Restrict);
            // Deleting an upload session leaves the request in place with no session.
            e.HasOne<UploadSession>().WithMany()
             .HasForeignKey(r => r.UploadSessionId)
             .OnDelete(DeleteBehavior.SetNull);
        });

        b.Entity<DocumentRequestUpload>(e =>
        {
            e.HasOne<DocumentRequest>().WithMany()
             .HasForeignKey(l => l.DocumentRequestId)
             .OnDelete(DeleteBehavior.Cascade);
            // Removing a request must not remove the paper (ADR-001).
            e.HasOne<Upload>().WithMany()
             .HasForeignKey(l => l.UploadId)
             .OnDelete(DeleteBehavior.Restrict);
            // Removing the user who handled a link keeps the link and clears the handler.
            e.HasOne<AppUser>().WithMany()
             .HasForeignKey(l => l.HandledByUserId)
             .OnDelete(DeleteBehavior.SetNull);
        });

        ConfigurePersons(b);
        ConfigureWwft(b);
        ConfigureImports(b);
        ConfigureRequests(b);
        ConfigurePersonUsers(b);
        ConfigureKvk(b);
        ConfigureRecognition(b);
        ConfigureLocations(b);
        ConfigureTax(b);
        ConfigureLawWatch(b);
        ConfigureRvo(b);
        ConfigureSelfService(b);
        ConfigureBulkIntake(b);
        ConfigureOnboarding(b);
        ConfigureAccess(b);
        ConfigureIncomingMail(b);
        ConfigureSecurityAlerts(b);
        ConfigureShield(b);
        ConfigureSecureMessages(b);
    }

    private void ConfigureSecurityAlerts(ModelBuilder b)
    {
        b.Entity<SecurityAlert>(e =>
        {
            e.Property(x => x.Kind).HasMaxLength(40).IsRequired();
            e.Property(x => x.Subject).HasMaxLength(320).IsRequired();
            e.Property(x => x.Text).HasMaxLength(500).IsRequired();
            e.Property(x => x.ArgsJson).HasMaxLength(4000);
            // This serves looking up earlier alerts of the same kind for the same subject, ordered
            // by time.
            e.HasIndex(x => new { x.Kind, x.Subject, x.At });
            e.HasIndex(x => x.At);
        });
    }
}
