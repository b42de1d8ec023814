/*
 * Maps the anti-money-laundering (WWFT), UBO, sanctions, identity-verification and import entities
 * to database tables. It sets keys, relationships, delete behaviour, column lengths, defaults and
 * indexes. ConfigureWwft and ConfigureImports each take the same ModelBuilder and add their rules
 * to the model, so both must run while the model is being built for the rules to take effect.
 */
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;

namespace CustomerPortal.Data;

public partial class AppDbContext : IdentityDbContext<AppUser, AppRole, Guid>
{
    // --- WWFT / UBO ---------------------------------------------------------

    private void ConfigureWwft(ModelBuilder b)
    {
        b.Entity<WwftFile>(e =>
        {
            // The customer id is both primary key and foreign key, so a customer can have at most
            // one file.
            e.HasKey(f => f.CustomerId);
            // Deleting a customer deletes its file with it.
            e.HasOne(f => f.Customer).WithOne().HasForeignKey<WwftFile>(f => f.CustomerId)
                .OnDelete(DeleteBehavior.Cascade);
            e.Property(f => f.UpdatedByName).HasMaxLength(320);
            e.Property(f => f.RiskOverrideReason).HasMaxLength(1000);
            e.Property(f => f.ClientVerificationNote).HasMaxLength(500);
            e.Property(f => f.RepresentativeName).HasMaxLength(200);
            e.Property(f => f.UboRegisterDiscrepancyNote).HasMaxLength(1000);
            e.Property(f => f.Purpose).HasMaxLength(2000);
            e.Property(f => f.PurposeProposal).HasMaxLength(2000);
            e.Property(f => f.PurposeConfirmedByName).HasMaxLength(320);
            e.Property(f => f.RepresentativeConfirmedByName).HasMaxLength(320);
            e.Property(f => f.Notes).HasMaxLength(4000);
            e.Property(f => f.CompletedByName).HasMaxLength(320);
            e.Property(f => f.SeniorApprovalBy).HasMaxLength(200);
            e.Property(f => f.CompletedRegime).HasMaxLength(10);
            // This column allows up to 16000 characters, twice the limit of ReviewNeededJson
            // below.
            e.Property(f => f.ReviewBaselineJson).HasMaxLength(16000);
            e.Property(f => f.ReviewNeededJson).HasMaxLength(8000);
            e.Property(f => f.ReviewStartedByName).HasMaxLength(320);
            // Lets queries that filter or sort on the next review date use an index.
            e.HasIndex(f => f.NextReviewDate);
        });

        b.Entity<WwftPersonCheck>(e =>
        {
            // Checks hang off both the customer and the person, and deleting either one deletes
            // the check.
            e.HasOne<Customer>().WithMany()
                .HasForeignKey(c => c.CustomerId).OnDelete(DeleteBehavior.Cascade);
            e.HasOne(c => c.Person).WithMany()
                .HasForeignKey(c => c.PersonId).OnDelete(DeleteBehavior.Cascade);
            e.Property(c => c.PepNote).HasMaxLength(1000);
            e.Property(c => c.OtherNationalities).HasMaxLength(100);
            e.Property(c => c.UpdatedByName).HasMaxLength(320);
            // Allows only one check per customer and person pair, so saving a second row for the
            // same pair fails on this index.
            e.HasIndex(c => new { c.CustomerId, c.PersonId }).IsUnique();
            // The composite index above starts with CustomerId, so lookups by PersonId alone need
            // this separate index.
            e.HasIndex(c => c.PersonId);
        });

        b.Entity<WwftIdDocument>(e =>
        {
            e.HasOne<Customer>().WithMany()
                .HasForeignKey(d => d.CustomerId).OnDelete(DeleteBehavior.Cascade);
            // SetNull keeps the document row when its upload or person is deleted and clears only
            // the reference. These foreign keys therefore have to be nullable.
            e.HasOne<Upload>().WithMany()
                .HasForeignKey(d => d.UploadId).OnDelete(DeleteBehavior.SetNull);
            e.HasOne<Person>().WithMany()
                .HasForeignKey(d => d.PersonId).OnDelete(DeleteBehavior.SetNull);
            // This is a second, separate relationship to Person through ProposedPersonId. It also
            // has no navigation property and is also cleared on delete.
            e.HasOne<Person>().WithMany()
                .HasForeignKey(d => d.ProposedPersonId).OnDelete(DeleteBehavior.SetNull);
            e.Property(d => d.FileName).HasMaxLength(260).IsRequired();
            e.Property(d => d.DocumentKind).HasMaxLength(20).IsRequired();
            // Country fields hold at most three characters.
            e.Property(d => d.IssuingCountry).HasMaxLength(3);
            e.Property(d => d.Nationality).HasMaxLength(3);
            e.Property(d => d.NumberMasked).HasMaxLength(20);
            e.Property(d => d.Surname).HasMaxLength(100);
            e.Property(d => d.Sex).HasMaxLength(1);
            e.Property(d => d.PlaceOfBirth).HasMaxLength(100);
            e.Property(d => d.GivenNames).HasMaxLength(100);
            e.Property(d => d.DecidedByName).HasMaxLength(320);
            e.Property(d => d.FailedChecks).HasMaxLength(100);
            e.Property(d => d.CorrectedFields).HasMaxLength(200);
            e.Property(d => d.LearnedFields).HasMaxLength(200);
            // Supports fetching one customer's documents filtered by status.
            e.HasIndex(d => new { d.CustomerId, d.Status });
            e.HasIndex(d => d.UploadId);
        });

        b.Entity<MrzLearnedCorrection>(e =>
        {
            e.Property(c => c.Kind).HasMaxLength(10).IsRequired();
            e.Property(c => c.Field).HasMaxLength(20).IsRequired();
            e.Property(c => c.ReadValue).HasMaxLength(10).IsRequired();
            e.Property(c => c.CorrectValue).HasMaxLength(10).IsRequired();
            // Each combination of kind, field, read value and corrected value can be stored once,
            // so recording an existing correction again violates this index.
            e.HasIndex(c => new { c.Kind, c.Field, c.ReadValue, c.CorrectValue })
                .IsUnique();
        });

        b.Entity<WwftReview>(e =>
        {
            e.Property(r => r.CustomerName).HasMaxLength(200).IsRequired();
            e.Property(r => r.KvkNumber).HasMaxLength(8);
            e.Property(r => r.CompletedByName).HasMaxLength(320);
            // This is required but has no length limit, unlike the other JSON columns in this
            // file.
            e.Property(r => r.SnapshotJson).IsRequired();
            // When the inserted value is null, the database fills in "Wwft".
            e.Property(r => r.Regime).HasMaxLength(10).IsRequired().HasDefaultValue("Wwft");
            e.HasIndex(r => new { r.CustomerId, r.CompletedAt });
            // Indexed so reviews can be selected by their retention date.
            e.HasIndex(r => r.RetainUntil);
        });

        b.Entity<WwftSanctionsEntry>(e =>
        {
            e.Property(s => s.LogicalId).HasMaxLength(50).IsRequired();
            e.Property(s => s.Name).HasMaxLength(500).IsRequired();
            // Indexed so name matching can search the normalized form rather than the raw name.
            e.Property(s => s.NormalizedName).HasMaxLength(500).IsRequired();
            e.Property(s => s.BirthDates).HasMaxLength(500);
            e.Property(s => s.Programme).HasMaxLength(100);
            e.Property(s => s.Citizenships).HasMaxLength(200);
            e.Property(s => s.Countries).HasMaxLength(200);
            // Entries saved without a source get "eu" from the database default.
            e.Property(s => s.Source).HasMaxLength(20).IsRequired().HasDefaultValue("eu");
            e.Property(s => s.ListedOn).HasMaxLength(20);
            e.HasIndex(s => s.NormalizedName);
            e.HasIndex(s => s.Source);
        });

        b.Entity<WwftSanctionsHit>(e =>
        {
            // Deleting a sanctions check removes its hits. Deleting the person only clears
            // PersonId, so the hit stays.
            e.HasOne<WwftSanctionsCheck>().WithMany()
                .HasForeignKey(h => h.WwftSanctionsCheckId).OnDelete(DeleteBehavior.Cascade);
            e.HasOne<Person>().WithMany()
                .HasForeignKey(h => h.PersonId).OnDelete(DeleteBehavior.SetNull);
            // No cascade is configured here, so deleting a sanctions entry does not delete the
            // hits that point to it.
            e.HasOne<WwftSanctionsEntry>().WithMany()
                .HasForeignKey(h => h.WwftSanctionsEntryId).OnDelete(DeleteBehavior.NoAction);
            e.Property(h => h.Source).HasMaxLength(20).IsRequired().HasDefaultValue("eu");
            e.Property(h => h.MatchKind).HasMaxLength(10).IsRequired();
            e.Property(h => h.MatchedName).HasMaxLength(500);
            e.Property(h => h.Status).HasMaxLength(20).IsRequired();
            e.Property(h => h.DismissReason).HasMaxLength(1000);
            e.Property(h => h.ReviewedByName).HasMaxLength(320);
            // Hits are looked up per check and per person through these two indexes.
            e.HasIndex(h => h.WwftSanctionsCheckId);
            e.HasIndex(h => h.PersonId);
        });

        b.Entity<WwftQuestionnaire>(e =>
        {
            // A customer can have many questionnaires, and all of them are deleted with the
            // customer.
            e.HasOne(q => q.Customer).WithMany()
                .HasForeignKey(q => q.CustomerId).OnDelete(DeleteBehavior.Cascade);
            e.Property(q => q.CreatedByName).HasMaxLength(320);
            e.Property(q => q.SubmittedByName).HasMaxLength(320);
            e.Property(q => q.Purpose).HasMaxLength(2000);
            e.Property(q => q.UboChanges).HasMaxLength(2000);
            e.Property(q => q.SourceOfFunds).HasMaxLength(2000);
            e.Property(q => q.PepAnswersJson).HasMaxLength(8000);
            e.Property(q => q.AcceptedByName).HasMaxLength(320);
            // Supports finding a customer's questionnaires in a given status.
            e.HasIndex(q => new { q.CustomerId, q.Status });
        });

        b.Entity<WwftIdentityVerification>(e =>
        {
            // The verification record outlives the person and the user account. Deleting either
            // one only nulls the reference.
            e.HasOne<Person>().WithMany()
                .HasForeignKey(v => v.PersonId).OnDelete(DeleteBehavior.SetNull);
            e.HasOne<AppUser>().WithMany()
                .HasForeignKey(v => v.UserId).OnDelete(DeleteBehavior.SetNull);
            e.Property(v => v.Provider).HasMaxLength(100).IsRequired();
            e.Property(v => v.TransactionId).HasMaxLength(200);
            e.Property(v => v.VerifiedName).HasMaxLength(250).IsRequired();
            e.Property(v => v.VerifiedAddress).HasMaxLength(300);
            // Orders or filters a customer's verifications by when they were verified.
            e.HasIndex(v => new { v.CustomerId, v.VerifiedAt });
            e.HasIndex(v => v.PersonId);
        });

        b.Entity<IdinTransaction>(e =>
        {
            e.HasOne<Person>().WithMany()
                .HasForeignKey(t => t.PersonId).OnDelete(DeleteBehavior.SetNull);
            e.HasOne<AppUser>().WithMany()
                .HasForeignKey(t => t.UserId).OnDelete(DeleteBehavior.SetNull);
            // IssuerId is required and limited to eleven characters.
            e.Property(t => t.IssuerId).HasMaxLength(11).IsRequired();
            // TransactionId is optional, and its index below is not unique.
            e.Property(t => t.TransactionId).HasMaxLength(40);
            // Only a hash of the entrance code is stored, limited to 64 characters and required.
            e.Property(t => t.EntranceCodeHash).HasMaxLength(64).IsRequired();
            e.Property(t => t.MerchantReference).HasMaxLength(1000);
            e.Property(t => t.Status).HasMaxLength(20).IsRequired();
            e.Property(t => t.Bin).HasMaxLength(256);
            e.HasIndex(t => t.TransactionId);
            // Supports listing a customer's transactions by creation time.
            e.HasIndex(t => new { t.CustomerId, t.CreatedAt });
        });
    }

    // --- Imports ------------------------------------------------------------

    private void ConfigureImports(ModelBuilder b)
    {
        b.Entity<ImportSession>(e =>
        {
            // File names are limited to 260 characters and cannot be null.
            e.Property(s => s.FileName).HasMaxLength(260).IsRequired();
            // Indexed so sessions can be queried by expiry time, for example all sessions that
            // have already expired.
            e.HasIndex(s => s.ExpiresAt);
        });
    }
}
