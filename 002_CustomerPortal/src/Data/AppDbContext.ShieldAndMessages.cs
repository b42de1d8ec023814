/*
 * Configures the Entity Framework model for two areas: a customer shielding relationship and the
 * secure messaging tables. ConfigureShield maps the customer to account manager pivot and adds a
 * Customer query filter that reads the context's ShieldOpen and ShieldAdvisorId members at query
 * time. ConfigureSecureMessages sets column lengths, required columns and indexes for messages,
 * items, recipients, files and external contacts.
 */
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;

namespace CustomerPortal.Data;

public partial class AppDbContext : IdentityDbContext<AppUser, AppRole, Guid>
{
    private void ConfigureShield(ModelBuilder b)
    {
        // ------------------------------------------------------------------
        // Shield relationship: composite key of customer and account manager.
        // ------------------------------------------------------------------
        b.Entity<CustomerShieldAdvisor>(e =>
        {
            // The composite key stops the same manager from being linked twice to one customer,
            // and its leading CustomerId column serves lookups by customer.
            e.HasKey(a => new { a.CustomerId, a.AccountManagerId });
            e.HasIndex(a => a.AccountManagerId); // reverse counterpart

            // If the customer is deleted, their shield pivot rows go with them.
            e.HasOne<Customer>()
              .WithMany(c => c.ShieldAdvisors)
              .HasForeignKey(a => a.CustomerId)
              .OnDelete(DeleteBehavior.Cascade);
            // Deleting an account manager also removes every shield row that names them, so no
            // pivot row refers to a missing manager.
            e.HasOne<AccountManager>()
              .WithMany()
              .HasForeignKey(a => a.AccountManagerId)
              .OnDelete(DeleteBehavior.Cascade);
        });

        // ------------------------------------------------------------------
        // Global query filter: an account manager sees non-shielded customers
        // plus shielded ones where they're one of the shield advisors for
        // that customer.
        // ------------------------------------------------------------------
        b.Entity<Customer>()
            .HasQueryFilter(c =>
                ShieldOpen ||
                !c.IsShielded ||
                (ShieldAdvisorId != null && CustomerShieldAdvisors.Any(a =>
                    a.CustomerId == c.Id && a.AccountManagerId == ShieldAdvisorId)));
    }

    private void ConfigureSecureMessages(ModelBuilder b)
    {
        // Message entity mapping is handed to the ConfigureSecureMessage method group.
        b.Entity<SecureMessage>(ConfigureSecureMessage);
        b.Entity<SecureMessageItem>(e =>
        {
            e.Property(i => i.AuthorName).HasMaxLength(320).IsRequired();
            e.Property(i => i.BodyProtected).IsRequired();
            // This index covers reading one message's items in CreatedAt order.
            e.HasIndex(i => new { i.MessageId, i.CreatedAt });
        });
        b.Entity<SecureMessageRecipient>(e =>
        {
            e.Property(r => r.Name).HasMaxLength(200).IsRequired();
            e.Property(r => r.Email).HasMaxLength(320);
            e.Property(r => r.Mobile).HasMaxLength(20);
            e.Property(r => r.Organisation).HasMaxLength(200);
            e.Property(r => r.TokenHash).HasMaxLength(64);
            e.Property(r => r.CodeHash).HasMaxLength(64);
            e.Property(r => r.SessionHash).HasMaxLength(64);
            e.HasIndex(r => r.MessageId);
            e.HasIndex(r => r.UserId);
            e.HasIndex(r => r.ExternalContactId);
            // Being unique, a token hash matches at most one recipient row.
            e.HasIndex(r => r.TokenHash).IsUnique();
        });
        b.Entity<SecureMessageFile>(e =>
        {
            e.Property(f => f.FileName).HasMaxLength(260).IsRequired();
            e.Property(f => f.ContentType).HasMaxLength(200).IsRequired();
            e.Property(f => f.SharePointDriveId).HasMaxLength(200);
            e.Property(f => f.SharePointItemId).HasMaxLength(200);
            e.HasIndex(f => f.MessageId);
            e.HasIndex(f => f.ItemId);
        });
        b.Entity<ExternalContact>(e =>
        {
            e.Property(c => c.Name).HasMaxLength(200).IsRequired();
            e.Property(c => c.Organisation).HasMaxLength(200);
            e.Property(c => c.Email).HasMaxLength(320).IsRequired();
            e.Property(c => c.Mobile).HasMaxLength(20);
            e.Property(c => c.CreatedByName).HasMaxLength(320);
            e.Property(c => c.DeactivatedReason).HasMaxLength(200);
            // Being unique, each email address belongs to one external contact.
            e.HasIndex(c => c.Email).IsUnique();
            e.HasIndex(c => c.UserId);
        });
    }
}
