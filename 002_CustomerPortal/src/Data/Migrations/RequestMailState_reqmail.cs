/*
 * Extends the schema so document request batches carry an email state and timestamp and outbox
 * emails can point back to a batch, then backfills existing batches. Up adds the three columns,
 * fills them from user data, and indexes the outbox reference. Down removes the index and then the
 * columns.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CustomerPortal.Data.Migrations
{
    [DbContext(typeof(AppDbContext))]
    [Migration("20261017171932_RequestMailState_reqmail")]
    public partial class RequestMailState_reqmail : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.AddColumn<Guid>(
                name: "RelatedRequestBatchId",
                table: "EmailOutbox",
                type: "TEXT",
                nullable: true);

            // Existing rows start at 0. The update below overwrites this for every batch that no
            // onboarding references.
            migrationBuilder.AddColumn<int>(
                name: "EmailState",
                table: "DocumentRequestBatches",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0);

            migrationBuilder.AddColumn<long>(
                name: "EmailedAt",
                table: "DocumentRequestBatches",
                type: "INTEGER",
                nullable: true);

            // A batch whose customer has an active user of UserType 1 with a non-empty email gets
            // state 1 and EmailedAt copied from CreatedAt. Any other batch gets state 2 and a null
            // EmailedAt. The IS NOT NULL filter matters, because a single NULL in the NOT IN list
            // would make the condition unknown for every row and update nothing.
            migrationBuilder.Sql(@"UPDATE ""DocumentRequestBatches""
SET ""EmailState"" = CASE
        WHEN EXISTS (SELECT 1 FROM ""AspNetUsers"" u WHERE u.""CustomerId"" = ""DocumentRequestBatches"".""CustomerId""
                     AND u.""UserType"" = 1 AND u.""IsActive"" = 1 AND u.""Email"" IS NOT NULL AND u.""Email"" <> '') THEN 1
        ELSE 2 END,
    ""EmailedAt"" = CASE
        WHEN EXISTS (SELECT 1 FROM ""AspNetUsers"" u WHERE u.""CustomerId"" = ""DocumentRequestBatches"".""CustomerId""
                     AND u.""UserType"" = 1 AND u.""IsActive"" = 1 AND u.""Email"" IS NOT NULL AND u.""Email"" <> '') THEN ""CreatedAt""
        ELSE NULL END
WHERE ""Id"" NOT IN (SELECT ""DocumentBatchId"" FROM ""Onboardings"" WHERE ""DocumentBatchId"" IS NOT NULL);");

            migrationBuilder.CreateIndex(
                name: "IX_EmailOutbox_RelatedRequestBatchId",
                table: "EmailOutbox",
                column: "RelatedRequestBatchId");
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The index covers RelatedRequestBatchId, so it is dropped before that column.
            migrationBuilder.DropIndex(
                name: "IX_EmailOutbox_RelatedRequestBatchId",
                table: "EmailOutbox");

            migrationBuilder.DropColumn(
                name: "RelatedRequestBatchId",
                table: "EmailOutbox");

            migrationBuilder.DropColumn(
                name: "EmailState",
                table: "DocumentRequestBatches");

            migrationBuilder.DropColumn(
                name: "EmailedAt",
                table: "DocumentRequestBatches");
        }
    }
}
