/*
 * Part of the EF Core context. It sets column lengths, keys, indexes and delete rules for incoming
 * mail, persons, photos, families and person relations, exposes many entity sets, and keeps each
 * company profile's main location in step with the profile's address. Both SaveChanges overrides
 * run SyncMainLocationsAsync before the base save, so location rows it adds or edits are written
 * in the same save as the profile change. The sync reads the change tracker, loads a customer's
 * saved locations into it, then picks, matches or creates the main location before copying the
 * address onto it. OnConfiguring registers one shared interceptor, and Fold maps to the database
 * function cp_fold inside queries.
 */
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;

namespace CustomerPortal.Data;

public partial class AppDbContext : IdentityDbContext<AppUser, AppRole, Guid>
{
    /// <summary>
    /// CustomerMembership is configured by ConfigureCustomerMembership. Upload gets an index on
    /// PrivatePersonId so uploads can be looked up by private person without a table scan.
    /// </summary>
    private void ConfigureAccess(ModelBuilder b)
    {
        b.Entity<CustomerMembership>(ConfigureCustomerMembership);
        b.Entity<Upload>(e => e.HasIndex(u => u.PrivatePersonId));
    }

    private void ConfigureIncomingMail(ModelBuilder b)
    {
        b.Entity<IncomingMail>(e =>
        {
            // MessageId is required and unique, so storing the same message twice fails at the
            // database with a unique-index violation. InternetMessageId below is indexed but may
            // repeat.
            e.Property(x => x.MessageId).HasMaxLength(400).IsRequired();
            e.HasIndex(x => x.MessageId).IsUnique();
            e.Property(x => x.InternetMessageId).HasMaxLength(400);
            e.HasIndex(x => x.InternetMessageId);
            e.Property(x => x.FromAddress).HasMaxLength(320).IsRequired();
            e.Property(x => x.FromName).HasMaxLength(200);
            e.Property(x => x.Subject).HasMaxLength(500).IsRequired();
            // BodyText is required and capped at 20000 characters, so longer bodies must be cut
            // before saving.
            e.Property(x => x.BodyText).HasMaxLength(20000).IsRequired();
            e.Property(x => x.CandidateCustomerIds).HasMaxLength(2000);
            e.Property(x => x.AttachmentResults).HasMaxLength(8000);
            e.Property(x => x.HandledByName).HasMaxLength(200);
            // There is no navigation on either side. Deleting the customer also deletes its mails.
            e.HasOne<Customer>().WithMany().HasForeignKey(x => x.CustomerId)
                .OnDelete(DeleteBehavior.Cascade);
            // One index serves lists by status and the other lists per customer, each with
            // ReceivedAt as the second column for ordering or range filters.
            e.HasIndex(x => new { x.Status, x.ReceivedAt });
            e.HasIndex(x => new { x.CustomerId, x.ReceivedAt });
        });
    }

    /// <summary>
    /// Static: it uses only the builder and no context state.
    /// </summary>
    private static void ConfigurePersons(ModelBuilder b)
    {
        b.Entity<Person>(e =>
        {
            e.Property(p => p.Initials).HasMaxLength(20);
            e.Property(p => p.FirstName).HasMaxLength(100).IsRequired();
            e.Property(p => p.CallName).HasMaxLength(100);
            e.Property(p => p.NamePrefix).HasMaxLength(20);
            e.Property(p => p.LastName).HasMaxLength(100).IsRequired();
            e.Property(p => p.DisplayName).HasMaxLength(250).IsRequired();
            e.Property(p => p.PlaceOfBirth).HasMaxLength(100);
            e.Property(p => p.Nationality).HasMaxLength(2);
            e.Property(p => p.Email).HasMaxLength(320);
            e.Property(p => p.Phone).HasMaxLength(40);
            e.Property(p => p.Street).HasMaxLength(200);
            e.Property(p => p.HouseNumber).HasMaxLength(20);
            e.Property(p => p.Postcode).HasMaxLength(20);
            e.Property(p => p.City).HasMaxLength(100);
            e.Property(p => p.Country).HasMaxLength(2).IsRequired();
            e.Property(p => p.PreferredLanguage).HasMaxLength(5);
            e.Property(p => p.Notes).HasMaxLength(4000);
            e.Property(p => p.UpdatedByName).HasMaxLength(320);
            // Deleting the account manager or the linked client customer keeps the person and
            // clears the reference (SetNull).
            e.HasOne(p => p.AccountManager).WithMany()
                .HasForeignKey(p => p.AccountManagerId).OnDelete(DeleteBehavior.SetNull);
            e.HasOne(p => p.ClientCustomer).WithMany()
                .HasForeignKey(p => p.ClientCustomerId).OnDelete(DeleteBehavior.SetNull);
            // Eén persoon per klant — voorkomt dubbele koppelingen.
            e.HasIndex(p => p.ClientCustomerId).IsUnique();
            // These indexes are not unique, so several persons may share a display name or email.
            e.HasIndex(p => p.DisplayName);
            e.HasIndex(p => p.Email);
        });

        // Foto-bytes — primary key gelijk aan de FK naar Person.
        b.Entity<PersonPhoto>(e =>
        {
            e.HasKey(p => p.PersonId);
            // One-to-one with Person and no navigation on either side. Deleting a person also
            // deletes its photo row. Content is required, so a photo without bytes can't be saved.
            e.HasOne<Person>().WithOne().HasForeignKey<PersonPhoto>(p => p.PersonId)
                .OnDelete(DeleteBehavior.Cascade);
            e.Property(p => p.ContentType).HasMaxLength(50).IsRequired();
            e.Property(p => p.Version).HasMaxLength(32).IsRequired();
            e.Property(p => p.Content).IsRequired();
        });

        b.Entity<PersonCompanyRole>(ConfigurePersonCompanyRole);

        b.Entity<Family>(e =>
        {
            e.Property(f => f.Name).HasMaxLength(200).IsRequired();
            e.Property(f => f.Notes).HasMaxLength(4000);
            // Deleting the account manager keeps the family and clears the reference.
            e.HasOne(f => f.AccountManager).WithMany()
                .HasForeignKey(f => f.AccountManagerId).OnDelete(DeleteBehavior.SetNull);
            e.HasIndex(f => f.Name);
        });

        b.Entity<FamilyMember>(e =>
        {
            // The composite key stops a person from joining the same family twice. A person may
            // still belong to several families.
            e.HasKey(m => new { m.FamilyId, m.PersonId });
            e.HasOne(m => m.Family).WithMany(f => f.Members)
                .HasForeignKey(m => m.FamilyId).OnDelete(DeleteBehavior.Cascade);
            e.HasOne(m => m.Person).WithMany()
                .HasForeignKey(m => m.PersonId).OnDelete(DeleteBehavior.Cascade);
            // The key starts with FamilyId, so this separate index serves lookups from the person
            // side.
            e.HasIndex(m => m.PersonId);
        });

        b.Entity<PersonRelation>(e =>
        {
            // Relations are directed: (A, B) and (B, A) are separate rows. Deleting either person
            // removes the relation.
            e.HasOne(r => r.Person).WithMany()
                .HasForeignKey(r => r.PersonId).OnDelete(DeleteBehavior.Cascade);
            e.HasOne(r => r.RelatedPerson).WithMany()
                .HasForeignKey(r => r.RelatedPersonId).OnDelete(DeleteBehavior.Cascade);
            e.Property(r => r.Description).HasMaxLength(500);
            e.Property(r => r.CreatedByName).HasMaxLength(320);
            // Unique per pair and Kind. Two persons can have several relations of different kinds,
            // but not the same kind twice in the same direction.
            e.HasIndex(r => new { r.PersonId, r.RelatedPersonId, r.Kind }).IsUnique();
            e.HasIndex(r => r.RelatedPersonId);
        });
    }

    /// <summary>
    /// Each set property calls Set&lt;T&gt;() on every access and keeps no backing field.
    /// </summary>
    public DbSet<ImportSession> ImportSessions => Set<ImportSession>();

    // Inkomende e-mail (mail-triage).
    public DbSet<IncomingMail> IncomingMails => Set<IncomingMail>();

    public DbSet<KnowledgePackMark> KnowledgePackMarks => Set<KnowledgePackMark>();

    // SBI-activiteiten van een klant.
    public DbSet<CompanySbiActivity> CompanySbiActivities => Set<CompanySbiActivity>();

    public DbSet<KvkQueryCount> KvkQueryCounts => Set<KvkQueryCount>();

    public DbSet<KvkHoldingSuggestion> KvkHoldingSuggestions => Set<KvkHoldingSuggestion>();

    public DbSet<KvkDataserviceFetch> KvkDataserviceFetches => Set<KvkDataserviceFetch>();

    public DbSet<LawWatchItem> LawWatchItems => Set<LawWatchItem>();

    public DbSet<CompanyLocation> CompanyLocations => Set<CompanyLocation>();

    /// <summary>
    /// The sync runs with async false, so it loads through Load and never reaches an await. The
    /// returned task has already finished, and GetResult only rethrows any exception instead of
    /// blocking on I/O.
    /// </summary>
    public override int SaveChanges(bool acceptAllChangesOnSuccess)
    {
        // Bij elke save de hoofdvestiging van gewijzigde CompanyProfiles bijwerken.
        SyncMainLocationsAsync(false, CancellationToken.None).GetAwaiter().GetResult();
        return base.SaveChanges(acceptAllChangesOnSuccess);
    }

    /// <summary>
    /// The token goes to both the loading and the base save. Cancellation during loading throws
    /// before anything is written.
    /// </summary>
    public override async Task<int> SaveChangesAsync(
        bool acceptAllChangesOnSuccess, CancellationToken cancellationToken = default)
    {
        // Zelfde synchronisatie, async.
        await SyncMainLocationsAsync(true, cancellationToken);
        return await base.SaveChangesAsync(acceptAllChangesOnSuccess, cancellationToken);
    }

    /// <summary>Elk toegevoegd CompanyProfile, of een CompanyProfile met gewijzigde adresvelden,
    /// krijgt een CompanyLocation als hoofdvestiging — een bestaande vestiging met hetzelfde
    /// adres wordt hoofdvestiging, anders wordt er een aangemaakt als het profiel een adres heeft;
    /// de adresvelden van de hoofdvestiging worden gelijkgetrokken met het profiel.</summary>
    private async Task SyncMainLocationsAsync(bool async, CancellationToken ct)
    {
        // Picks up edits made to tracked profiles since the last detection, so the State and
        // IsModified checks below also see plain property assignments.
        ChangeTracker.DetectChanges();
        // && binds tighter than ||: every Added profile is taken, but a Modified one only when one
        // of ProfileAddressFields changed. Example: a profile edit that touches no address field
        // is skipped, while a changed City is taken.
        var touched = ChangeTracker.Entries<CompanyProfile>()
            .Where(e => e.State == EntityState.Added || e.State == EntityState.Modified
                && ProfileAddressFields.Any(f => e.Property(f).IsModified))
            .Select(e => e.Entity)
            .ToList();
        foreach (var profile in touched)
        {
            // Vestigingen uit de DB laden en samen met al gestaged werk bekijken.
            var savedSet = CompanyLocations
                .Where(l => l.CustomerId == profile.CustomerId);
            // Load adds the customer's saved locations to the tracker without returning them. They
            // are read back through Local in the next step, together with locations added in this
            // context and not yet saved.
            if (async)
                await savedSet.LoadAsync(ct);
            else
                savedSet.Load();
            // Locations marked Deleted are left out so a removed location isn't reused. The main
            // location may then be matched again or created.
            var existing = CompanyLocations.Local
                .Where(l => l.CustomerId == profile.CustomerId
                    && Entry(l).State != EntityState.Deleted)
                .ToList();
            // If several locations have IsMain set, the first one in Local order is used and the
            // others are left as they are.
            var main = existing.FirstOrDefault(l => l.IsMain);
            // Geen hoofdvestiging: een vestiging met hetzelfde adres als het profiel
            // wordt de hoofdvestiging.
            if (main is null)
            {
                // A null key from the profile means no address match is tried. A location matches
                // when its key equals the profile's key. The matched location is also reactivated.
                var key = CustomerPortal.Services.Companies.LocationAddress.Key(profile);
                if (key is not null)
                {
                    var match = existing.FirstOrDefault(
                        l => CustomerPortal.Services.Companies.LocationAddress.Key(l) == key);
                    if (match is not null)
                    {
                        match.IsMain = true;
                        match.IsActive = true;
                        match.UpdatedAt = DateTimeOffset.UtcNow;
                        main = match;
                    }
                }
            }
            // Country is not part of this check. A profile with only Country set and no main
            // location gets no new location.
            var hasAddress = profile.Street is not null || profile.Postcode is not null
                || profile.City is not null || profile.HouseNumber is not null;
            if (main is null)
            {
                if (!hasAddress) continue;
                // A new main location is marked Manual and gets its address from the copy below.
                // Adding it to the tracker makes the base save insert it.
                main = new CompanyLocation
                {
                    Id = Guid.NewGuid(),
                    CustomerId = profile.CustomerId,
                    IsMain = true,
                    Source = LocationSource.Manual,
                    CreatedAt = DateTimeOffset.UtcNow
                };
                CompanyLocations.Add(main);
            }
            // When the address already matches, nothing is written and UpdatedAt keeps its value.
            // The check joins the location's HouseNumber and HouseNumberAddition with JoinNumber
            // and compares the result to the profile's single HouseNumber string.
            if (SameAddress(profile, main)) continue;
            // HouseNumber wordt gesplitst in nummer en toevoeging; de rest wordt overgenomen.
            var (numberOnly, addition) = CompanyLocation.SplitNumber(profile.HouseNumber);
            // All address fields are overwritten, nulls included, so clearing a field on the
            // profile also clears it on the main location.
            main.Street = profile.Street;
            main.HouseNumber = numberOnly;
            main.HouseNumberAddition = addition;
            main.Postcode = profile.Postcode;
            main.City = profile.City;
            main.Country = profile.Country;
            main.UpdatedAt = DateTimeOffset.UtcNow;
        }
    }

    /// <summary>
    /// Vergelijkt het adres van een profiel met dat van een vestiging.
    /// </summary>
    public static bool SameAddress(CompanyProfile profile, CompanyLocation location) =>
        profile.Street == location.Street
        && profile.HouseNumber == CompanyLocation.JoinNumber(
            location.HouseNumber, location.HouseNumberAddition)
        && profile.Postcode == location.Postcode
        && profile.City == location.City
        && profile.Country == location.Country;

    /// <summary>
    /// Entity sets for the modules that follow. Each maps the named entity type, and any keys and
    /// indexes come from configuration outside this section.
    /// </summary>
    public DbSet<StakeholderInvite> StakeholderInvites => Set<StakeholderInvite>();

    public DbSet<PersonAccountRejection> PersonAccountRejections => Set<PersonAccountRejection>();

    public DbSet<DocumentRecognition> DocumentRecognitions => Set<DocumentRecognition>();

    public DbSet<RecognitionTemplate> RecognitionTemplates => Set<RecognitionTemplate>();
    public DbSet<DocumentPersonLink> DocumentPersonLinks => Set<DocumentPersonLink>();
    public DbSet<DocumentNumber> DocumentNumbers => Set<DocumentNumber>();

    public DbSet<TrainingDocument> TrainingDocuments => Set<TrainingDocument>();

    public DbSet<TrainingUpload> TrainingUploads => Set<TrainingUpload>();

    public DbSet<RecognitionDoubtMark> RecognitionDoubtMarks => Set<RecognitionDoubtMark>();

    public DbSet<DocumentReading> DocumentReadings => Set<DocumentReading>();

    public DbSet<DocumentRequestTemplate> DocumentRequestTemplates => Set<DocumentRequestTemplate>();

    public DbSet<DocumentRequestBatch> DocumentRequestBatches => Set<DocumentRequestBatch>();

    public DbSet<DocumentRequestCampaign> DocumentRequestCampaigns => Set<DocumentRequestCampaign>();

    public DbSet<DocumentRequestSchedule> DocumentRequestSchedules => Set<DocumentRequestSchedule>();

    public DbSet<DocumentRequestScheduleRun> DocumentRequestScheduleRuns => Set<DocumentRequestScheduleRun>();

    public DbSet<RvoScheme> RvoSchemes => Set<RvoScheme>();

    public DbSet<RvoSchemeVersion> RvoSchemeVersions => Set<RvoSchemeVersion>();

    public DbSet<RvoMatch> RvoMatches => Set<RvoMatch>();

    /// <summary>
    /// The same static interceptor instance is added each time options are built for a context,
    /// before the base configuration runs.
    /// </summary>
    protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
    {
        optionsBuilder.AddInterceptors(FoldInterceptor);
        base.OnConfiguring(optionsBuilder);
    }

    /// <summary>
    /// Inside a LINQ query EF translates Fold into a call to the database function cp_fold. Called
    /// directly in C#, it runs ListSearch.Fold in memory instead.
    /// </summary>
    [DbFunction("cp_fold")]
    public static string Fold(string text) => CustomerPortal.Services.Lists.ListSearch.Fold(text);

    public DbSet<SecureMessage> SecureMessages => Set<SecureMessage>();
    public DbSet<SecureMessageItem> SecureMessageItems => Set<SecureMessageItem>();
    public DbSet<SecureMessageRecipient> SecureMessageRecipients => Set<SecureMessageRecipient>();
    public DbSet<SecureMessageFile> SecureMessageFiles => Set<SecureMessageFile>();

    public DbSet<ExternalContact> ExternalContacts => Set<ExternalContact>();

    public DbSet<SecurityAlert> SecurityAlerts => Set<SecurityAlert>();

    public DbSet<PersonProposal> PersonProposals => Set<PersonProposal>();

    public DbSet<CustomerShieldAdvisor> CustomerShieldAdvisors => Set<CustomerShieldAdvisor>();

    public Guid? ShieldAdvisorId { get; set; }

    public DbSet<TaxOverviewEntry> TaxOverviewEntries => Set<TaxOverviewEntry>();
    public DbSet<TaxAccountHolder> TaxAccountHolders => Set<TaxAccountHolder>();
    public DbSet<TaxRuleYear> TaxRuleYears => Set<TaxRuleYear>();
    public DbSet<TaxRuleValue> TaxRuleValues => Set<TaxRuleValue>();

    public DbSet<UsageMonth> UsageMonths => Set<UsageMonth>();
    public DbSet<UsageReport> UsageReports => Set<UsageReport>();

    public DbSet<WwftFile> WwftFiles => Set<WwftFile>();
    public DbSet<WwftPersonCheck> WwftPersonChecks => Set<WwftPersonCheck>();
    public DbSet<WwftReview> WwftReviews => Set<WwftReview>();
    public DbSet<WwftSanctionsEntry> WwftSanctionsEntries => Set<WwftSanctionsEntry>();
    public DbSet<WwftSanctionsHit> WwftSanctionsHits => Set<WwftSanctionsHit>();
    public DbSet<WwftQuestionnaire> WwftQuestionnaires => Set<WwftQuestionnaire>();
    public DbSet<WwftIdentityVerification> WwftIdentityVerifications => Set<WwftIdentityVerification>();
    public DbSet<IdinTransaction> IdinTransactions => Set<IdinTransaction>();
    public DbSet<WwftIdDocument> WwftIdDocuments => Set<WwftIdDocument>();
    public DbSet<MrzLearnedCorrection> MrzLearnedCorrections => Set<MrzLearnedCorrection>();

    public DbSet<ClientOnboarding> Onboardings => Set<ClientOnboarding>();

    /// <summary>
    /// CompanyProfile property names checked for IsModified during the sync. Each must be a mapped
    /// property, because e.Property throws on an unknown name. An address field left out of this
    /// list won't trigger a sync when it changes.
    /// </summary>
    private static readonly string[] ProfileAddressFields = { "Street", "HouseNumber", "Postcode", "City", "Country" };

    /// <summary>
    /// Static, so one interceptor instance is shared by every context instance, and any state it
    /// keeps is shared too.
    /// </summary>
    private static readonly FoldFunctionInterceptor FoldInterceptor = new FoldFunctionInterceptor();
}
