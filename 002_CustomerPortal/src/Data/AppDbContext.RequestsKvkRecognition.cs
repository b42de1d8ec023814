/*
 * Configures part of the Entity Framework Core model for the portal's database. It sets column
 * lengths, required fields, keys, indexes, relationships and delete behaviour for document
 * requests and schedules, person–account links, KvK company data, and document recognition and
 * training. Each of the four methods takes only the ModelBuilder, adds fluent configuration to it
 * and returns. They share no state but the builder and rely on no particular call order among
 * themselves. These rules shape the schema, so changing a length, key, index or delete behaviour
 * here changes the model and needs a new migration to reach the database.
 */
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;

namespace CustomerPortal.Data;

public partial class AppDbContext : IdentityDbContext<AppUser, AppRole, Guid>
{
    /// <summary>
    /// Registers the request-related entities. Most lines only cap string lengths; the
    /// relationships decide what the database removes along with a customer, person or schedule.
    /// </summary>
    void ConfigureRequests(Microsoft.EntityFrameworkCore.ModelBuilder b)
    {
        b.Entity<DocumentRequest>(e =>
        {
            e.Property(r => r.Section).HasMaxLength(100);
            e.Property(r => r.ItemKey).HasMaxLength(100);
            e.Property(r => r.ReviewedByName).HasMaxLength(320);
            e.Property(r => r.RejectReason).HasMaxLength(500);
        });
        b.Entity<DocumentRequestUpload>(e =>
        {
            e.Property(u => u.ReviewedByName).HasMaxLength(320);
            e.Property(u => u.RejectReason).HasMaxLength(500);
        });
        b.Entity<UploadSession>(e =>
        {
            e.Property(s => s.TargetFolderItemId).HasMaxLength(200);
        });
        b.Entity<DocumentRequestTemplate>(e =>
        {
            e.Property(t => t.Name).HasMaxLength(200).IsRequired();
            e.Property(t => t.Description).HasMaxLength(1000);
            // ItemsJson is required but, unlike most strings in this method, has no length cap.
            e.Property(t => t.ItemsJson).IsRequired();
            e.Property(t => t.ClientTypesJson).HasMaxLength(2000).IsRequired();
            e.Property(t => t.BuiltInKey).HasMaxLength(50);
            e.Property(t => t.UpdatedByName).HasMaxLength(320);
            e.HasIndex(t => t.BuiltInKey).IsUnique(); // één built-in template per sleutel
        });
        b.Entity<DocumentRequestBatch>(e =>
        {
            e.Property(x => x.Title).HasMaxLength(200);
            e.Property(x => x.PeriodKey).HasMaxLength(10);
            e.Property(x => x.CreatedByName).HasMaxLength(320);
            // Deleting a customer deletes its batches in the database; WithMany() with no argument
            // means Customer exposes no collection of batches.
            e.HasOne(x => x.Customer).WithMany().HasForeignKey(x => x.CustomerId)
             .OnDelete(DeleteBehavior.Cascade);
            // This index is not unique, so several batches with the same customer, template and
            // period can exist. It only speeds lookups on that combination or its leading columns.
            e.HasIndex(x => new { x.CustomerId, x.TemplateId, x.PeriodKey });
            e.HasIndex(x => x.CampaignId);
        });
        b.Entity<DocumentRequestCampaign>(e =>
        {
            e.Property(x => x.Name).HasMaxLength(200).IsRequired();
            e.Property(x => x.TemplateName).HasMaxLength(200).IsRequired();
            e.Property(x => x.PeriodKey).HasMaxLength(10);
            e.Property(x => x.SelectionJson).HasMaxLength(8000).IsRequired();
            e.Property(x => x.CreatedByName).HasMaxLength(320);
            e.HasIndex(x => x.CreatedAt);
        });
        b.Entity<DocumentRequestSchedule>(e =>
        {
            e.Property(x => x.NextPeriodKey).HasMaxLength(10).IsRequired();
            e.Property(x => x.SkipPeriodKey).HasMaxLength(10);
            e.Property(x => x.BaseUrl).HasMaxLength(300);
            e.Property(x => x.CreatedByName).HasMaxLength(320);
            e.HasOne(x => x.Customer).WithMany()
                .HasForeignKey(x => x.CustomerId)
                .OnDelete(DeleteBehavior.Cascade);
            // Restrict blocks deleting a template while any schedule still points to it, unlike
            // the cascading customer and person links beside it.
            e.HasOne(x => x.Template).WithMany()
                .HasForeignKey(x => x.TemplateId)
                .OnDelete(DeleteBehavior.Restrict);
            e.HasIndex(x => new { x.Status, x.CustomerId });
            e.HasOne(x => x.Person).WithMany()
                .HasForeignKey(x => x.PersonId)
                .OnDelete(DeleteBehavior.Cascade);
        });
        b.Entity<DocumentRequestScheduleRun>(e =>
        {
            e.Property(x => x.PeriodKey).HasMaxLength(10).IsRequired();
            e.Property(x => x.Outcome).HasMaxLength(20).IsRequired();
            // The run has a foreign key to its schedule but no navigation property; deleting a
            // schedule deletes all its runs.
            e.HasOne<DocumentRequestSchedule>().WithMany()
                .HasForeignKey(x => x.ScheduleId)
                .OnDelete(DeleteBehavior.Cascade);
            // At most one run per schedule and period: saving a second run with the same
            // ScheduleId and PeriodKey fails with a unique-constraint error.
            e.HasIndex(x => new { x.ScheduleId, x.PeriodKey }).IsUnique();
        });
    }

    void ConfigurePersonUsers(Microsoft.EntityFrameworkCore.ModelBuilder b)
    {
        // Afwijzing van een gekoppeld account, per (persoon, account).
        b.Entity<PersonAccountRejection>(e =>
        {
            // The composite key allows one rejection per person and account pair, and deleting
            // either side removes the row.
            e.HasKey(r => new { r.PersonId, r.UserId });
            e.HasOne<Person>().WithMany().HasForeignKey(r => r.PersonId)
             .OnDelete(DeleteBehavior.Cascade);
            e.HasOne<AppUser>().WithMany().HasForeignKey(r => r.UserId)
             .OnDelete(DeleteBehavior.Cascade);
            // The key starts with PersonId, so this separate index serves lookups by account
            // alone.
            e.HasIndex(r => r.UserId);
            e.Property(r => r.RejectedByName).HasMaxLength(320);
        });
        b.Entity<StakeholderInvite>(e =>
        {
            // One invite per customer and person; a second insert for the same pair is rejected by
            // the database.
            e.HasIndex(i => new { i.CustomerId, i.PersonId }).IsUnique();
            // The unique pair index leads with CustomerId, so lookups by person alone need this
            // index.
            e.HasIndex(i => i.PersonId);
            e.HasOne<Customer>().WithMany().HasForeignKey(i => i.CustomerId)
             .OnDelete(DeleteBehavior.Cascade);
            e.HasOne<Person>().WithMany().HasForeignKey(i => i.PersonId)
             .OnDelete(DeleteBehavior.Cascade);
            e.Property(i => i.InvitedByName).HasMaxLength(320);
            e.Property(i => i.BaseUrl).HasMaxLength(500);
        });

        b.Entity<Invitation>(e =>
        {
            // SetNull keeps the invitation when its person is deleted and clears PersonId instead,
            // so that property has to be nullable.
            e.HasOne<Person>().WithMany().HasForeignKey(i => i.PersonId)
             .OnDelete(DeleteBehavior.SetNull);
            e.HasIndex(i => i.PersonId);
        });
    }

    /// <summary>
    /// Registers the KvK-related tables; three of them are tied to a customer with cascading
    /// delete.
    /// </summary>
    void ConfigureKvk(Microsoft.EntityFrameworkCore.ModelBuilder b)
    {
        b.Entity<CompanySbiActivity>(e =>
        {
            e.HasOne<Customer>().WithMany().HasForeignKey(a => a.CustomerId)
             .OnDelete(DeleteBehavior.Cascade);
            e.Property(a => a.Code).HasMaxLength(6).IsRequired();
            e.Property(a => a.Description).HasMaxLength(300);
            // The pair index stops the same activity code being stored twice for one customer. The
            // single-column index below serves searches by code across customers.
            e.HasIndex(a => new { a.CustomerId, a.Code }).IsUnique();
            e.HasIndex(a => a.Code);
        });
        b.Entity<KvkQueryCount>(e =>
        {
            // The composite key gives one counter row per month, API and environment, so a counter
            // is found and updated by those three values together.
            e.HasKey(c => new { c.Month, c.Api, c.Environment });
            e.Property(c => c.Month).HasMaxLength(7);
            e.Property(c => c.Api).HasMaxLength(30);
            e.Property(c => c.Environment).HasMaxLength(20);
        });
        b.Entity<KvkHoldingSuggestion>(e =>
        {
            e.HasOne<Customer>().WithMany().HasForeignKey(s => s.CustomerId)
             .OnDelete(DeleteBehavior.Cascade);
            e.Property(s => s.KvkNumber).HasMaxLength(8).IsRequired();
            e.Property(s => s.Name).HasMaxLength(200).IsRequired();
            e.Property(s => s.AddressText).HasMaxLength(300);
            e.Property(s => s.DecidedByName).HasMaxLength(200);
            e.HasIndex(s => new { s.CustomerId, s.KvkNumber }).IsUnique();
        });
        b.Entity<KvkDataserviceFetch>(e =>
        {
            e.HasOne<Customer>().WithMany().HasForeignKey(f => f.CustomerId)
             .OnDelete(DeleteBehavior.Cascade);
            e.Property(f => f.KvkNumber).HasMaxLength(9).IsRequired();
            e.Property(f => f.Rsin).HasMaxLength(9);
            e.Property(f => f.Environment).HasMaxLength(20).IsRequired();
            e.Property(f => f.Product).HasMaxLength(40).IsRequired();
            e.Property(f => f.Purpose).HasMaxLength(40).IsRequired();
            e.Property(f => f.ByName).HasMaxLength(200);
            e.Property(f => f.Code).HasMaxLength(40);
            e.Property(f => f.Message).HasMaxLength(1000);
            e.Property(f => f.Peilmoment).HasMaxLength(20);
            e.Property(f => f.SignatureCheck).HasMaxLength(20);
            // The pair index suits one customer's fetch history in time order; the FetchedAt index
            // below suits queries over all customers by time.
            e.HasIndex(f => new { f.CustomerId, f.FetchedAt });
            e.HasIndex(f => f.FetchedAt);
        });
    }

    void ConfigureRecognition(Microsoft.EntityFrameworkCore.ModelBuilder b)
    {
        // DocumentRecognition's rules come from the Configure method passed as the builder
        // callback.
        b.Entity<DocumentRecognition>(Configure);
        b.Entity<DocumentReading>(e =>
        {
            // Using RecognitionId as both key and foreign key gives at most one reading per
            // recognition, and the reading is deleted with it.
            e.HasKey(r => r.RecognitionId);
            e.HasOne<DocumentRecognition>().WithOne().HasForeignKey<DocumentReading>(r => r.RecognitionId)
             .OnDelete(DeleteBehavior.Cascade);
            e.HasIndex(r => r.ReadAt);
        });
        b.Entity<DocumentPersonLink>(e =>
        {
            e.HasOne<DocumentRecognition>().WithMany().HasForeignKey(l => l.RecognitionId)
             .OnDelete(DeleteBehavior.Cascade);
            e.HasOne<Person>().WithMany().HasForeignKey(l => l.PersonId)
             .OnDelete(DeleteBehavior.Cascade);
            e.Property(l => l.ConfirmedByName).HasMaxLength(320);
            // The relationship is declared one-to-many, but this unique index lets each
            // recognition link to at most one person.
            e.HasIndex(l => l.RecognitionId).IsUnique();
            e.HasIndex(l => l.PersonId);
            // CustomerId is only indexed here; no relationship for it is configured in this
            // method.
            e.HasIndex(l => l.CustomerId);
        });
        b.Entity<DocumentNumber>(e =>
        {
            e.Property(n => n.Name).HasMaxLength(100).IsRequired();
            e.Property(n => n.NameEn).HasMaxLength(100);
            e.Property(n => n.DocumentType).HasMaxLength(40);
            e.Property(n => n.Category).HasMaxLength(40);
            e.Property(n => n.Description).HasMaxLength(500);
            e.HasIndex(n => n.Number).IsUnique();
            // Seeds the table from DocumentNumbering.Defaults through migrations. With the unique
            // index above, two defaults sharing a Number would make the seeded rows conflict.
            // Edits to the defaults reach existing databases only through a new migration.
            e.HasData(Services.Documents.DocumentNumbering.Defaults);
        });
        b.Entity<RecognitionTemplate>(e =>
        {
            e.Property(t => t.Name).HasMaxLength(200).IsRequired();
            e.Property(t => t.DocumentType).HasMaxLength(40);
            e.Property(t => t.Category).HasMaxLength(40);
            e.Property(t => t.IdsJson).HasMaxLength(2000);
            e.Property(t => t.HeaderWordsJson).HasMaxLength(4000);
            e.Property(t => t.FieldsJson).HasMaxLength(8000);
            e.Property(t => t.ExamplesJson).HasMaxLength(8000);
            e.Property(t => t.UpdatedByName).HasMaxLength(320);
            e.Property(t => t.Variant).HasMaxLength(100);
            e.Property(t => t.LabelsJson).HasMaxLength(4000);
            e.Property(t => t.BlocksJson).HasMaxLength(8000);
        });
        b.Entity<TrainingUpload>(e =>
        {
            e.Property(u => u.FileName).HasMaxLength(260).IsRequired();
            e.Property(u => u.CreatedByName).HasMaxLength(320);
            e.Property(u => u.ZipError).HasMaxLength(40);
            // The pair index serves filtering one user's uploads by status; the Status index
            // serves status queries across users.
            e.HasIndex(u => new { u.CreatedByUserId, u.Status });
            e.HasIndex(u => u.Status);
        });
        b.Entity<TrainingDocument>(e =>
        {
            e.Property(t => t.FileName).HasMaxLength(260).IsRequired();
            e.Property(t => t.Sha256).HasMaxLength(64).IsRequired();
            e.Property(t => t.ReasonCode).HasMaxLength(40);
            e.Property(t => t.CreatedByName).HasMaxLength(320);
            e.Property(t => t.Method).HasMaxLength(20);
            e.Property(t => t.ReadEngine).HasMaxLength(200);
            e.Property(t => t.DocumentType).HasMaxLength(40);
            e.Property(t => t.ConfirmedType).HasMaxLength(40);
            e.Property(t => t.RelevanceReason).HasMaxLength(200);
            e.Property(t => t.HandledByName).HasMaxLength(320);
            e.Property(t => t.CheckJson).HasMaxLength(1000);
            // Index on Status then Sequence, for reading documents of one status in sequence
            // order.
            e.HasIndex(t => new { t.Status, t.Sequence });
        });
        b.Entity<RecognitionDoubtMark>(e =>
        {
            // Ids are never generated by the database, so the caller must assign Id before adding
            // a mark. Reusing an existing Id fails on save.
            e.Property(m => m.Id).ValueGeneratedNever();
            e.Property(m => m.Source).HasMaxLength(10).IsRequired();
            e.Property(m => m.ByName).HasMaxLength(320);
            e.HasIndex(m => m.MarkedAt);
        });
    }
}
