/*
 * Defines the Entity Framework Core database context for the portal, built on ASP.NET Core
 * Identity with Guid keys for users and roles. It exposes one set per stored entity and several
 * composable queries that find a customer's users through membership rows, optionally narrowed by
 * dated person roles. Model setup runs in OnModelCreating: Identity's own mapping is applied
 * first, then per-entity keys, relationships, delete rules, lengths and indexes, then a fixed
 * sequence of area-specific Configure methods on the same builder. A convention stores every
 * DateTimeOffset property through a binary converter.
 */
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using System.Linq;
using System.Linq.Expressions;

namespace CustomerPortal.Data;

public partial class AppDbContext : IdentityDbContext<AppUser, AppRole, Guid>
{
    /// <summary>
    /// Each row links one user to one customer; the pair is the key, so a user can belong to many
    /// customers but only once to each.
    /// </summary>
    public DbSet<CustomerMembership> CustomerMemberships => Set<CustomerMembership>();

    /// <summary>
    /// All accounts registered for a customer (organization).
    /// </summary>
    public IQueryable<AppUser> CompanyUsers(Guid customerId)
    {
        // members is only a query, not yet run; it is composed into the Users query below and sent
        // as a single SQL statement with an EXISTS-style subquery. A user therefore appears at
        // most once, and a customer with no memberships yields an empty result.
        var members = CustomerMemberships.Where(m => m.CustomerId == customerId);
        return Users.Where(u => members.Any(m => m.UserId == u.Id));
    }

    /// <summary>
    /// The contacts of a customer, as of the given date.
    /// </summary>
    public IQueryable<AppUser> ContactUsers(Guid customerId, DateOnly today)
    {
        // Unlike CompanyUsers, only memberships backed by a currently valid access role count, and
        // the user must also be of type Customer. A member whose person's role has already ended
        // is left out.
        var members = ContactMemberships(today).Where(m => m.CustomerId == customerId);
        return Users
            .Where(u => u.UserType == UserType.Customer
                && members.Any(m => m.UserId == u.Id));
    }

    // ── Bulk intake ──────────────────────────────────────────────────────────
    public DbSet<BulkIntake> BulkIntakes => Set<BulkIntake>();
    /// <summary>
    /// Entities given only an index here are configured in ConfigureBulkIntake; the rest of their
    /// mapping comes from conventions.
    /// </summary>
    public DbSet<BulkIntakeItem> BulkIntakeItems => Set<BulkIntakeItem>();
    public DbSet<BulkIntakeRule> BulkIntakeRules => Set<BulkIntakeRule>();
    public DbSet<BulkIntakePerson> BulkIntakePersons => Set<BulkIntakePerson>();
    public DbSet<BulkIntakeChange> BulkIntakeChanges => Set<BulkIntakeChange>();

    // ── Shield: control mode (not persisted) ────────────────────────────────
    /// <summary>
    /// Whether Shield operates in open mode. Not a mapped entity.
    /// </summary>
    public bool ShieldOpen { get; set; } = true;

    /// <summary>
    /// Options, such as the provider and connection, are supplied by the host and passed straight
    /// to the Identity base context.
    /// </summary>
    public AppDbContext(DbContextOptions<AppDbContext> options) : base(options) { }

    /// <summary>
    /// Expression-bodied, so each read calls Set&lt;T&gt;(). Because these are public DbSet
    /// properties, EF Core adds their entity types to the model even when OnModelCreating
    /// configures nothing for them.
    /// </summary>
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
        // Every DateTimeOffset property in the model is stored as a 64-bit integer rather than a
        // native date column. Queries and indexes on such columns therefore work on that encoded
        // value.
        builder.Properties<DateTimeOffset>()
               .HaveConversion<DateTimeOffsetToBinaryConverter>();
    }

    protected override void OnModelCreating(ModelBuilder b)
    {
        // Must run first: Identity maps its user, role, claim and login tables here, and the
        // configuration below builds on that mapping.
        base.OnModelCreating(b);

        b.Entity<AppUser>(ConfigureAppUser);
        b.Entity<AccountManager>(ConfigureAccountManager);
        b.Entity<Customer>(ConfigureCustomer);
        b.Entity<CompanyCertificateHolding>(ConfigureCompanyCertificateHolding);
        b.Entity<CompanyRelation>(ConfigureCompanyRelation);

        // Two Entity calls for the same type merge into one configuration. The profile reuses the
        // customer's id as its own key, so each customer has at most one profile, and it is
        // deleted along with the customer.
        b.Entity<CompanyProfile>(e => e.HasKey(p => p.CustomerId));
        b.Entity<CompanyProfile>(e => e.HasOne(p => p.Customer)
            .WithOne(c => c.Profile).HasForeignKey<CompanyProfile>(p => p.CustomerId)
            .OnDelete(DeleteBehavior.Cascade));

        // Same shared-key, one-to-one shape as the profile, but without navigation properties on
        // either side.
        b.Entity<CompanyLogo>(e => e.HasKey(l => l.CustomerId));
        b.Entity<CompanyLogo>(e => e.HasOne<Customer>()
            .WithOne().HasForeignKey<CompanyLogo>(l => l.CustomerId)
            .OnDelete(DeleteBehavior.Cascade));

        b.Entity<Invitation>(e =>
        {
            e.Property(i => i.Email).HasMaxLength(320).IsRequired();
            // The hash is stored as a fixed-width column, and the unique index ensures a given
            // hash matches at most one invitation.
            e.Property(i => i.TokenHash).IsFixedLength().HasMaxLength(64);
            e.HasIndex(i => i.TokenHash).IsUnique();
            // Not unique, so the same email may be invited to the same customer more than once;
            // the index only speeds up that lookup.
            e.HasIndex(i => new { i.CustomerId, i.Email });
        });

        // Restrict blocks deleting a customer while any of its policies still exist; those rows
        // must be removed first.
        b.Entity<UploadPolicy>(e => e.HasOne<Customer>().WithMany()
            .HasForeignKey(p => p.CustomerId).OnDelete(DeleteBehavior.Restrict));

        b.Entity<UploadSession>(e =>
        {
            e.HasOne<Customer>().WithMany()
             .HasForeignKey(s => s.CustomerId).OnDelete(DeleteBehavior.Restrict);
            e.HasIndex(s => s.CustomerId);
            // Supports queries that select sessions by expiry time.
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
            e.HasIndex(u => u.UploadSessionId);
        });

        b.Entity<UploadNote>(e => e.HasOne<Customer>().WithMany()
            .HasForeignKey(n => n.CustomerId).OnDelete(DeleteBehavior.Restrict));

        b.Entity<AuditEvent>(e =>
        {
            e.HasIndex(a => a.CustomerId);
            e.HasIndex(a => a.At);
        });

        b.Entity<EmailOutboxMessage>(e =>
        {
            e.HasIndex(m => m.Status);
        });

        // Empty configuration: the entity is mapped by conventions alone.
        b.Entity<GraphCredential>(e =>
        {
        });

        b.Entity<Setting>(e =>
        {
            // The string key is the primary key, limited to 120 characters.
            e.HasKey(s => s.Key);
            e.HasIndex(s => s.Key).IsUnique();
            e.Property(s => s.Key).HasMaxLength(120);
        });

        b.Entity<SigningRequest>(e =>
        {
            // Neither the customer nor the creating user can be deleted while a signing request
            // references them.
            e.HasOne(r => r.Customer).WithMany()
             .HasForeignKey(r => r.CustomerId).OnDelete(DeleteBehavior.Restrict);
            e.HasOne<AppUser>().WithMany()
             .HasForeignKey(r => r.CreatedByUserId).OnDelete(DeleteBehavior.Restrict);
            // Composite index for listing a customer's requests in creation order.
            e.HasIndex(r => new { r.CustomerId, r.CreatedAt });
        });

        b.Entity<SigningDocument>(e =>
        {
            // The document shares its request's key (one document per request) and is removed
            // together with the request.
            e.HasKey(d => d.RequestId);
            e.HasOne<SigningRequest>().WithOne()
             .HasForeignKey<SigningDocument>(d => d.RequestId).OnDelete(DeleteBehavior.Cascade);
        });

        b.Entity<SigningSigner>(e =>
        {
            // Signers are also cascade-deleted, so deleting a request removes its document and all
            // its signers.
            e.HasOne(s => s.Request).WithMany(r => r.Signers)
             .HasForeignKey(s => s.RequestId).OnDelete(DeleteBehavior.Cascade);
        });

        b.Entity<SigningCertificate>(e =>
        {
            // Non-unique, so several certificates may share a thumbprint.
            e.HasIndex(c => c.Thumbprint);
        });


        b.Entity<Mailing>(e =>
        {
            e.HasIndex(m => m.Status);
        });

        // Files, variants and runs all cascade from their mailing, so deleting a mailing removes
        // them, and in turn the runs' recipients.
        b.Entity<MailingFile>(e => e.HasOne<Mailing>().WithMany()
            .HasForeignKey(f => f.MailingId).OnDelete(DeleteBehavior.Cascade));

        b.Entity<BirthdayMailOptOut>(e =>
        {
            // Keyed by customer id, so there is at most one opt-out row per customer.
            e.HasKey(o => o.CustomerId);
            e.HasOne<Customer>().WithMany()
             .HasForeignKey(o => o.CustomerId).OnDelete(DeleteBehavior.Restrict);
            e.HasIndex(o => o.CustomerId).IsUnique();
        });

        b.Entity<BirthdayMailSent>(e =>
        {
        });

        b.Entity<MailingVariant>(e => e.HasOne<Mailing>().WithMany(m => m.Variants)
            .HasForeignKey(v => v.MailingId).OnDelete(DeleteBehavior.Cascade));


        b.Entity<MailingRun>(e =>
        {
            // The composite index serves lookups of a mailing's runs filtered by status.
            e.HasOne(r => r.Mailing).WithMany()
             .HasForeignKey(r => r.MailingId).OnDelete(DeleteBehavior.Cascade);
            e.HasIndex(r => new { r.MailingId, r.Status });
        });

        b.Entity<MailingRecipient>(e =>
        {
            // A recipient row is removed when either its run or its user is deleted.
            e.HasOne(r => r.Run).WithMany()
             .HasForeignKey(r => r.RunId).OnDelete(DeleteBehavior.Cascade);
            e.HasOne<AppUser>().WithMany()
             .HasForeignKey(r => r.UserId).OnDelete(DeleteBehavior.Cascade);
            // Deleting an outbox message keeps the recipient row and only clears its
            // OutboxMessageId.
            e.HasOne<EmailOutboxMessage>().WithMany()
             .HasForeignKey(r => r.OutboxMessageId).OnDelete(DeleteBehavior.SetNull);
            e.HasIndex(r => r.RunId);
            e.HasIndex(r => r.OutboxMessageId);
        });

        b.Entity<MailingOptOut>(e =>
        {
        });

        // ── Document requests ─────────────────────────────────────────────
        b.Entity<DocumentRequest>(e =>
        {
            // A customer with document requests cannot be deleted until those requests are
            // removed.
            e.HasOne(r => r.Customer).WithMany()
             .HasForeignKey(r => r.CustomerId)
             .OnDelete(DeleteBehavior.Restrict);
        });

        b.Entity<DocumentRequestUpload>(e =>
        {
            // Removing a request must not remove the paper (ADR-001).
            e.HasOne<Upload>().WithMany()
             .HasForeignKey(l => l.UploadId)
             .OnDelete(DeleteBehavior.Restrict);
        });

        // Each call adds one area's mapping to the same builder. Entity types configured in more
        // than one place have their settings merged.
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
            // Kind, Subject and Text are required and length-capped; ArgsJson is optional.
            e.Property(x => x.Kind).HasMaxLength(40).IsRequired();
            e.Property(x => x.Subject).HasMaxLength(320).IsRequired();
            e.Property(x => x.Text).HasMaxLength(500).IsRequired();
            e.Property(x => x.ArgsJson).HasMaxLength(4000);
            // Composite index for finding alerts of one kind about one subject, ordered by time;
            // the separate At index covers purely time-based scans.
            e.HasIndex(x => new { x.Kind, x.Subject, x.At });
            e.HasIndex(x => x.At);
        });
    }

    /// <summary>
    /// The memberships through which a user is a contact of the customer on the given date: the
    /// user's person holds a role there that gives company access, started and not yet ended.
    /// </summary>
    public IQueryable<CustomerMembership> ContactMemberships(DateOnly today)
    {
        // The allowed role set is read once per call and embedded in the query, so roles.Contains
        // runs in the database rather than in memory.
        var roles = CustomerPortal.Services.Persons.CompanyAccessRoles.All;
        // Both date bounds are inclusive and null means open-ended. A role that ends today still
        // counts, while one that starts tomorrow does not. The role must belong to the same
        // customer as the membership, and users without a linked person never match.
        return CustomerMemberships.Where(m => m.User.PersonId != null
            && PersonCompanyRoles.Any(r => r.PersonId == m.User.PersonId && r.CustomerId == m.CustomerId
                && roles.Contains(r.Role)
                && (r.StartDate == null || r.StartDate <= today)
                && (r.EndDate == null || r.EndDate >= today)));
    }

    private static void ConfigureCustomerMembership(EntityTypeBuilder<CustomerMembership> e)
    {
        // The composite key starts with UserId, so the separate CustomerId index is what makes
        // per-customer lookups such as CompanyUsers efficient.
        e.HasKey(m => new { m.UserId, m.CustomerId });
        // Membership rows disappear when either the user or the customer is deleted.
        e.HasOne(m => m.User).WithMany().HasForeignKey(m => m.UserId).OnDelete(DeleteBehavior.Cascade);
        e.HasOne(m => m.Customer).WithMany(c => c.Memberships).HasForeignKey(m => m.CustomerId).OnDelete(DeleteBehavior.Cascade);
        e.HasIndex(m => m.CustomerId);
        e.Property(m => m.CreatedByName).HasMaxLength(320);
    }

    private static void ConfigurePersonCompanyRole(EntityTypeBuilder<PersonCompanyRole> e)
    {
        // Roles are removed with their person or their customer; the index serves searches for
        // holders of a given role at a customer.
        e.HasOne(r => r.Person).WithMany(p => p.CompanyRoles).HasForeignKey(r => r.PersonId).OnDelete(DeleteBehavior.Cascade);
        e.HasOne(r => r.Customer).WithMany().HasForeignKey(r => r.CustomerId).OnDelete(DeleteBehavior.Cascade);
        e.HasIndex(r => new { r.CustomerId, r.Role });
        // Precision 5 with scale 2 allows values up to 999.99, so 100.00 fits and a third decimal
        // place does not.
        e.Property(r => r.SharePercent).HasPrecision(5, 2);
    }

    private static void Configure(EntityTypeBuilder<DocumentRecognition> e)
    {
        // Indexed for per-customer lookups of recognition records.
        e.HasIndex(r => r.CustomerId);
    }

    private static void ConfigureLocations(ModelBuilder b)
    {
        b.Entity<CompanyLocation>(e => e.HasIndex(l => l.CustomerId));
    }

    private static void ConfigureTax(ModelBuilder b)
    {
        // At most one tax rule row per year; overview entries are indexed per customer.
        b.Entity<TaxRuleYear>(e => e.HasIndex(y => y.Year).IsUnique());
        b.Entity<TaxOverviewEntry>(e => e.HasIndex(x => x.CustomerId));
    }

    private static void ConfigureLawWatch(ModelBuilder b)
    {
        // Registered with conventions only, so the type is part of the model without any extra
        // configuration.
        b.Entity<LawWatchItem>();
    }

    private static void ConfigureRvo(ModelBuilder b)
    {
        // Indexed for per-customer lookups.
        b.Entity<RvoMatch>(e => e.HasIndex(m => m.CustomerId));
    }

    private static void ConfigureSelfService(ModelBuilder b)
    {
        // Indexed so a person's proposals can be found quickly.
        b.Entity<PersonProposal>(e => e.HasIndex(p => p.PersonId));
    }

    private static void ConfigureBulkIntake(ModelBuilder b)
    {
        // Items and persons are both indexed by their parent intake for per-intake listing.
        b.Entity<BulkIntakeItem>(e => e.HasIndex(i => i.BulkIntakeId));
        b.Entity<BulkIntakePerson>(e => e.HasIndex(p => p.BulkIntakeId));
    }

    private static void ConfigureOnboarding(ModelBuilder b)
    {
        // Indexed for per-customer lookups of onboarding records.
        b.Entity<ClientOnboarding>(e => e.HasIndex(o => o.CustomerId));
    }
}
