/*
 * Sets up the EF Core model for the portal's customers, users, account managers, ownership links
 * and secure messages, using one private method per entity to set column lengths, required fields,
 * decimal precision, relationships with their delete behaviors, and indexes.
 * ConfigureSecureMessage is an instance method because its query filter reads this context's
 * Customers set, while the others are static. A nested interceptor registers a cp_fold SQL
 * function on SQLite connections each time one opens.
 */
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using System.Data.Common;

namespace CustomerPortal.Data;

public partial class AppDbContext : IdentityDbContext<AppUser, AppRole, Guid>
{
    private void ConfigureSecureMessage(EntityTypeBuilder<SecureMessage> e)
    {
        e.Property(m => m.SubjectProtected).IsRequired();
        e.Property(m => m.CreatedByName).HasMaxLength(320);
        e.Property(m => m.ConsentByName).HasMaxLength(320);
        e.Property(m => m.RetractedByName).HasMaxLength(320);
        e.HasOne(m => m.Customer).WithMany().HasForeignKey(m => m.CustomerId).OnDelete(DeleteBehavior.Cascade);
        // The composite index serves queries that filter messages by CustomerId and sort or range
        // over LastActivityAt.
        e.HasIndex(m => new { m.CustomerId, m.LastActivityAt });
        e.HasMany(m => m.Items).WithOne().HasForeignKey(i => i.MessageId).OnDelete(DeleteBehavior.Cascade);
        e.HasMany(m => m.Recipients).WithOne(r => r.Message).HasForeignKey(r => r.MessageId).OnDelete(DeleteBehavior.Cascade);
        e.HasMany(m => m.Files).WithOne().HasForeignKey(f => f.MessageId).OnDelete(DeleteBehavior.Cascade);
        // A message is returned only if its customer is found through this context's Customers
        // set, so whatever restricts that set also hides the customer's messages.
        e.HasQueryFilter(m => Customers.Any(c => c.Id == m.CustomerId));
    }

    private static void ConfigureAppUser(EntityTypeBuilder<AppUser> e)
    {
        e.Property(u => u.DisplayName).HasMaxLength(200);
        e.Property(u => u.Language).HasMaxLength(5);
        // Restrict blocks deleting a customer while any user still points to it, whereas deleting
        // a person below only clears PersonId.
        e.HasOne(u => u.Customer).WithMany(c => c.Users).HasForeignKey(u => u.CustomerId).OnDelete(DeleteBehavior.Restrict);
        e.HasIndex(u => u.CustomerId);
        e.HasOne(u => u.Person).WithMany().HasForeignKey(u => u.PersonId).OnDelete(DeleteBehavior.SetNull);
        e.HasIndex(u => u.PersonId);
        // A length of 36 fits a GUID in its hyphenated text form.
        e.Property(u => u.MicrosoftObjectId).HasMaxLength(36);
        e.Property(u => u.MicrosoftTenantId).HasMaxLength(36);
        e.Property(u => u.MicrosoftUserName).HasMaxLength(320);
        // Uniqueness holds only for rows with a MicrosoftObjectId, so any number of accounts
        // without a Microsoft identity can coexist; the quoted column name is raw SQL passed to
        // the database as written.
        e.HasIndex(u => new { u.MicrosoftTenantId, u.MicrosoftObjectId })
            .IsUnique()
            .HasFilter("\"MicrosoftObjectId\" IS NOT NULL");
    }

    private static void ConfigureAccountManager(EntityTypeBuilder<AccountManager> e)
    {
        e.Property(m => m.DisplayName).HasMaxLength(200).IsRequired();
        e.Property(m => m.Email).HasMaxLength(320).IsRequired();
        e.Property(m => m.Language).HasMaxLength(5);
        e.HasIndex(m => m.Email).IsUnique();
        // Deleting the user leaves the manager row with a null UserId, and the unique index below
        // allows at most one manager per linked user.
        e.HasOne(m => m.User).WithOne().HasForeignKey<AccountManager>(m => m.UserId).OnDelete(DeleteBehavior.SetNull);
        e.HasIndex(m => m.UserId).IsUnique();
    }

    private static void ConfigureCustomer(EntityTypeBuilder<Customer> e)
    {
        e.Property(c => c.CustomerKey).HasMaxLength(16).IsRequired();
        e.HasIndex(c => c.CustomerKey).IsUnique();
        e.Property(c => c.DisplayName).HasMaxLength(200).IsRequired();
        e.Property(c => c.Reference).HasMaxLength(100);
        e.Property(c => c.Notes).HasMaxLength(4000);
        e.Property(c => c.PreferredLanguage).HasMaxLength(5);
        // Restrict stops deletion of an account manager or parent customer that another customer
        // still references.
        e.HasOne(c => c.AccountManager).WithMany().HasForeignKey(c => c.AccountManagerId).OnDelete(DeleteBehavior.Restrict);
        e.HasOne(c => c.ParentCustomer).WithMany().HasForeignKey(c => c.ParentCustomerId).OnDelete(DeleteBehavior.Restrict);
        e.HasIndex(c => c.ParentCustomerId);
        // Precision (5, 2) stores values up to 999.99, such as 33.33.
        e.Property(c => c.ParentSharePercent).HasPrecision(5, 2);
        e.Property(c => c.StructureDraft).HasMaxLength(20000);
        e.Property(c => c.StructureLayout).HasMaxLength(20000);
    }

    private static void ConfigureCompanyCertificateHolding(EntityTypeBuilder<CompanyCertificateHolding> e)
    {
        e.HasOne(h => h.Stak).WithMany().HasForeignKey(h => h.StakCustomerId).OnDelete(DeleteBehavior.Cascade);
        e.HasOne(h => h.Holder).WithMany().HasForeignKey(h => h.HolderCustomerId).OnDelete(DeleteBehavior.Cascade);
        // Each holder appears at most once per stak, and deleting either customer removes the
        // holding.
        e.HasIndex(h => new { h.StakCustomerId, h.HolderCustomerId }).IsUnique();
        // The composite index leads with StakCustomerId, so lookups by holder alone need this
        // separate index.
        e.HasIndex(h => h.HolderCustomerId);
        e.Property(h => h.SharePercent).HasPrecision(5, 2);
    }

    private static void ConfigureCompanyRelation(EntityTypeBuilder<CompanyRelation> e)
    {
        e.HasOne(r => r.Customer).WithMany().HasForeignKey(r => r.CustomerId).OnDelete(DeleteBehavior.Cascade);
        e.HasOne(r => r.Holder).WithMany().HasForeignKey(r => r.HolderCustomerId).OnDelete(DeleteBehavior.Cascade);
        // The same customer and holder pair may appear once for each distinct Role.
        e.HasIndex(r => new { r.CustomerId, r.HolderCustomerId, r.Role }).IsUnique();
        e.HasIndex(r => r.HolderCustomerId);
        e.Property(r => r.SharePercent).HasPrecision(5, 2);
    }

    /// <summary>
    /// Registers the <c>cp_fold()</c> SQL function on SQLite connections as
    /// they are opened, so searches can fold text on the database side.
    /// </summary>
    private sealed class FoldFunctionInterceptor : DbConnectionInterceptor
    {
        public override void ConnectionOpened(DbConnection connection, ConnectionEndEventData eventData)
        {
            Register(connection);
        }

        /// <summary>
        /// Registration is synchronous, so the async hook does the same work and returns a
        /// completed task.
        /// </summary>
        public override Task ConnectionOpenedAsync(DbConnection connection, ConnectionEndEventData eventData, CancellationToken cancellationToken = default)
        {
            Register(connection);
            return Task.CompletedTask;
        }

        /// <summary>Provider-independent: on any non-SQLite connection this is a no-op.</summary>
        private static void Register(DbConnection connection)
        {
            if (connection is Microsoft.Data.Sqlite.SqliteConnection sqlite)
            {
                // Functions belong to a single connection, hence registration on every open; the
                // true argument marks cp_fold deterministic, giving the same output for the same
                // input.
                sqlite.CreateFunction("cp_fold", (string? s) => CustomerPortal.Services.Lists.ListSearch.Fold(s), true);
            }
        }
    }
}
