using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CustomerPortal.Data.Migrations
{
    /// <summary>Security-review fixes (SECURITY-REVIEW-2026-10-22, N·1/N·3/W·2/W·3): hold reason on
    /// incoming mails, sender check on incoming mails, mail-confirmed contact e-mails, and an explicit
    /// flag for account managers who see all customers.</summary>
    [DbContext(typeof(AppDbContext))]
    [Migration("20261024061418_SecurityFixes_secfix")]
    public partial class SecurityFixes_secfix : Migration
    {
        // Backfill (W·3): every existing non-empty contact e-mail counts as confirmed, UNLESS a
        // profile-change audit row shows the customer changed it themselves through the portal.
        // The confirmed value is stored as lower(trim()).
        public const string ConfirmEmailSql = @"    UPDATE ""CompanyProfiles"" SET ""MailConfirmedEmail"" = lower(trim(""Email""))
    WHERE ""Email"" IS NOT NULL AND trim(""Email"") <> ''
      AND NOT EXISTS (SELECT 1 FROM ""AuditEvents"" a
          WHERE a.""CustomerId"" = ""CompanyProfiles"".""CustomerId"" AND a.""EventType"" = 'customer.profile_changed'
            AND json_valid(a.""DetailsJson"") AND json_extract(a.""DetailsJson"", '$.By') = 'customer'
            AND json_extract(a.""DetailsJson"", '$.Before.Email') IS NOT json_extract(a.""DetailsJson"", '$.After.Email'));";
        /// <summary>
        /// The invoice key is quoted inside the JSON path because it contains a space. IS NOT
        /// compares null-safely, so a change from no invoice e-mail to one still counts as a
        /// customer change and blocks confirmation.
        /// </summary>
        public const string ConfirmInvoiceEmailSql = @"    UPDATE ""CompanyProfiles"" SET ""MailConfirmedInvoiceEmail"" = lower(trim(""InvoiceEmail""))
    WHERE ""InvoiceEmail"" IS NOT NULL AND trim(""InvoiceEmail"") <> ''
      AND NOT EXISTS (SELECT 1 FROM ""AuditEvents"" a
          WHERE a.""CustomerId"" = ""CompanyProfiles"".""CustomerId"" AND a.""EventType"" = 'customer.profile_changed'
            AND json_valid(a.""DetailsJson"") AND json_extract(a.""DetailsJson"", '$.By') = 'customer'
            AND json_extract(a.""DetailsJson"", '$.Before.""Invoice email""') IS NOT json_extract(a.""DetailsJson"", '$.After.""Invoice email""'));";
        // Backfill (W·2): uploads a stakeholder-only user made on their own identity request point at
        // that stakeholder person. Only uploads linked to an identity.stakeholder request of the same
        // customer whose person matches the uploading user qualify; the first match is taken.
        public const string PrivateStakeholderIdsSql = @"    UPDATE ""Uploads"" SET ""PrivatePersonId"" = (
        SELECT r.""PersonId"" FROM ""DocumentRequestUploads"" l
        JOIN ""DocumentRequests"" r ON r.""Id"" = l.""RequestId""
        JOIN ""AspNetUsers"" u ON u.""Id"" = ""Uploads"".""UserId""
        WHERE l.""UploadId"" = ""Uploads"".""Id"" AND r.""ItemKey"" = 'identity.stakeholder' AND r.""PersonId"" IS NOT NULL
          AND r.""CustomerId"" = ""Uploads"".""CustomerId"" AND u.""StakeholderOnly"" = 1 AND u.""PersonId"" = r.""PersonId""
        LIMIT 1)
    WHERE ""PrivatePersonId"" IS NULL AND EXISTS (
        SELECT 1 FROM ""DocumentRequestUploads"" l
        JOIN ""DocumentRequests"" r ON r.""Id"" = l.""RequestId""
        JOIN ""AspNetUsers"" u ON u.""Id"" = ""Uploads"".""UserId""
        WHERE l.""UploadId"" = ""Uploads"".""Id"" AND r.""ItemKey"" = 'identity.stakeholder' AND r.""PersonId"" IS NOT NULL
          AND r.""CustomerId"" = ""Uploads"".""CustomerId"" AND u.""StakeholderOnly"" = 1 AND u.""PersonId"" = r.""PersonId"");";

        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Existing mails get HoldReason 0, because the column is NOT NULL and needs a default
            // for rows already present.
            migrationBuilder.AddColumn<int>(
                name: "HoldReason",
                table: "IncomingMails",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0);

            // Existing mails get SenderCheck 0 for the same reason.
            migrationBuilder.AddColumn<int>(
                name: "SenderCheck",
                table: "IncomingMails",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0);

            // This stays NULL, meaning unconfirmed, for any profile the backfill skips. Those are
            // empty e-mails and ones the customer changed themselves.
            migrationBuilder.AddColumn<string>(
                name: "MailConfirmedEmail",
                table: "CompanyProfiles",
                type: "TEXT",
                maxLength: 320,
                nullable: true);

            // This follows the same NULL rule as MailConfirmedEmail, applied to InvoiceEmail.
            migrationBuilder.AddColumn<string>(
                name: "MailConfirmedInvoiceEmail",
                table: "CompanyProfiles",
                type: "TEXT",
                maxLength: 320,
                nullable: true);

            // Defaulting to false means no existing account manager gains all-customer visibility
            // until the flag is set explicitly.
            migrationBuilder.AddColumn<bool>(
                name: "SeesAllCustomers",
                table: "AccountManagers",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);

            // The backfills must run after the AddColumn calls, because they write into the
            // columns added above.
            migrationBuilder.Sql(ConfirmEmailSql);
            migrationBuilder.Sql(ConfirmInvoiceEmailSql);
            // This relies on Uploads.PrivatePersonId already existing, since this migration does
            // not add it. Only rows where it is still NULL are filled, so values already set are
            // never overwritten.
            migrationBuilder.Sql(PrivateStakeholderIdsSql);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping these columns discards the backfilled confirmations. Running Up again
            // recomputes them from the current audit rows. PrivatePersonId values filled by the
            // backfill remain.
            migrationBuilder.DropColumn(name: "HoldReason", table: "IncomingMails");
            migrationBuilder.DropColumn(name: "SenderCheck", table: "IncomingMails");
            migrationBuilder.DropColumn(name: "MailConfirmedEmail", table: "CompanyProfiles");
            migrationBuilder.DropColumn(name: "MailConfirmedInvoiceEmail", table: "CompanyProfiles");
            migrationBuilder.DropColumn(name: "SeesAllCustomers", table: "AccountManagers");
        }
    }
}
