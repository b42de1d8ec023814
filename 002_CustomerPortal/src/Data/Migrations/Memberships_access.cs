/*
 * Schema migration that adds a nullable PrivatePersonId to uploads and upload sessions and creates
 * a CustomerMemberships table linking users to customers, then fills that table from existing user
 * rows. Up creates the table and its columns before the raw SQL insert so they exist when rows are
 * copied. Down drops the table, index and columns in reverse, discarding the copied membership
 * rows.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CustomerPortal.Data.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(AppDbContext))]
    [Migration("20261020113846_Memberships_access")]
    public partial class Memberships_access : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable so existing rows stay valid without a value; Guids are stored as TEXT here,
            // as the other Guid columns are.
            migrationBuilder.AddColumn<Guid>(
                name: "PrivatePersonId",
                table: "UploadSessions",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<Guid>(
                name: "PrivatePersonId",
                table: "Uploads",
                type: "TEXT",
                nullable: true);

            migrationBuilder.CreateTable(
                name: "CustomerMemberships",
                columns: table => new
                {
                    UserId = table.Column<Guid>(type: "TEXT", nullable: false),
                    CustomerId = table.Column<Guid>(type: "TEXT", nullable: false),
                    CompanyAccess = table.Column<bool>(type: "INTEGER", nullable: false),
                    CreatedAt = table.Column<long>(type: "INTEGER", nullable: false),
                    CreatedByName = table.Column<string>(type: "TEXT", maxLength: 320, nullable: true)
                },
                constraints: table =>
                {
                    // The composite key allows one row per user and customer pair; the CustomerId
                    // index below covers lookups by customer, which this key, led by UserId, does
                    // not.
                    table.PrimaryKey("PK_CustomerMemberships", x => new { x.UserId, x.CustomerId });
                });

            migrationBuilder.CreateIndex(
                name: "IX_Uploads_PrivatePersonId",
                table: "Uploads",
                column: "PrivatePersonId");

            migrationBuilder.CreateIndex(
                name: "IX_CustomerMemberships_CustomerId",
                table: "CustomerMemberships",
                column: "CustomerId");

            // Backfills one membership per qualifying user, copying its CustomerId and CreatedAt
            // and setting CreatedByName to 'migration'. Only users with a CustomerId, UserType 1
            // and a matching Customers row are copied, so references to missing customers are
            // skipped. CompanyAccess is 0 when StakeholderOnly is set, or when the user's person
            // holds role 8 or 10 at that customer with no EndDate or one not before date('now');
            // otherwise it is 1. Example: a non-stakeholder user whose only matching role ended
            // yesterday gets 1.
            migrationBuilder.Sql(
                """
                INSERT INTO "CustomerMemberships" ("UserId", "CustomerId", "CompanyAccess", "CreatedAt", "CreatedByName")
                SELECT u."Id", u."CustomerId",
                    CASE
                        WHEN u."StakeholderOnly" = 1 THEN 0
                        WHEN u."PersonId" IS NOT NULL AND EXISTS (
                            SELECT 1 FROM "PersonCompanyRoles" r
                            WHERE r."PersonId" = u."PersonId" AND r."CustomerId" = u."CustomerId" AND r."Role" IN (8, 10)
                                AND (r."EndDate" IS NULL OR r."EndDate" >= date('now'))) THEN 0
                        ELSE 1
                    END,
                    u."CreatedAt", 'migration'
                FROM "AspNetUsers" u
                WHERE u."CustomerId" IS NOT NULL AND u."UserType" = 1
                    AND EXISTS (SELECT 1 FROM "Customers" c WHERE c."Id" = u."CustomerId");
                """);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "CustomerMemberships");

            // The index is removed before its PrivatePersonId column is dropped from Uploads.
            migrationBuilder.DropIndex(
                name: "IX_Uploads_PrivatePersonId",
                table: "Uploads");

            migrationBuilder.DropColumn(
                name: "PrivatePersonId",
                table: "UploadSessions");

            migrationBuilder.DropColumn(
                name: "PrivatePersonId",
                table: "Uploads");
        }
    }
}
