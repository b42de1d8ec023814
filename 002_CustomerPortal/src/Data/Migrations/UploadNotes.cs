/*
 * Schema migration that adds an UploadNotes table owned by a customer and lets uploads and upload
 * sessions optionally point at one note. Up adds the two nullable link columns, creates the table
 * and its indexes, and only then adds the foreign keys that target it. Down undoes these steps in
 * reverse dependency order, so no constraint is left referring to a dropped table or column.
 */
using Microsoft.EntityFrameworkCore.Migrations;

namespace CustomerPortal.Data.Migrations
{
    /// <summary>Migration UploadNotes: add UploadNotes table and link uploads and upload sessions to it.</summary>
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(AppDbContext))]
    [Microsoft.EntityFrameworkCore.Migrations.Migration("20261011155237_UploadNotes")]
    public partial class UploadNotes : Microsoft.EntityFrameworkCore.Migrations.Migration
    {
        protected override void Up(Microsoft.EntityFrameworkCore.Migrations.MigrationBuilder migrationBuilder)
        {
            // Nullable so rows already in UploadSessions get null here instead of needing a note;
            // the SetNull delete rule added below also depends on this column allowing null.
            migrationBuilder.AddColumn<System.Guid>(
                name: "UploadNoteId",
                table: "UploadSessions",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<System.Guid>(
                name: "UploadNoteId",
                table: "Uploads",
                type: "TEXT",
                nullable: true);

            migrationBuilder.CreateTable(
                name: "UploadNotes",
                columns: table => new
                {
                    Id = table.Column<System.Guid>(type: "TEXT", nullable: false),
                    CustomerId = table.Column<System.Guid>(type: "TEXT", nullable: false),
                    CreatedAt = table.Column<System.Guid>(type: "TEXT", nullable: false),
                    CreatedByUserEmail = table.Column<string>(type: "TEXT", maxLength: 1000, nullable: false),
                    SourcePageTotal = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_UploadNotes", x => x.Id);
                    // With Cascade, deleting a customer deletes its notes; through the SetNull
                    // keys below, uploads and sessions that pointed at those notes stay in place
                    // with UploadNoteId cleared.
                    table.ForeignKey(
                        name: "FK_UploadNotes_Customers_CustomerId",
                        column: x => x.CustomerId,
                        principalTable: "Customers",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Indexes on the new link columns let rows be found by note, including when a deleted
            // note's references are set to null.
            migrationBuilder.CreateIndex(
                name: "IX_UploadSessions_UploadNoteId",
                table: "UploadSessions",
                column: "UploadNoteId");

            migrationBuilder.CreateIndex(
                name: "IX_Uploads_UploadNoteId",
                table: "Uploads",
                column: "UploadNoteId");

            // CustomerId leads this composite index, so it can serve lookups by customer alone as
            // well as by customer and CreatedAt.
            migrationBuilder.CreateIndex(
                name: "IX_UploadNotes_CustomerId_CreatedAt",
                table: "UploadNotes",
                columns: new[] { "CustomerId", "CreatedAt" });

            // Added only after CreateTable so the principal table exists; deleting a note sets
            // Uploads.UploadNoteId to null rather than deleting the upload.
            migrationBuilder.AddForeignKey(
                name: "FK_Uploads_UploadNotes_UploadNoteId",
                table: "Uploads",
                column: "UploadNoteId",
                principalTable: "UploadNotes",
                principalColumn: "Id",
                onDelete: ReferentialAction.SetNull);

            migrationBuilder.AddForeignKey(
                name: "FK_UploadSessions_UploadNotes_UploadNoteId",
                table: "UploadSessions",
                column: "UploadNoteId",
                principalTable: "UploadNotes",
                principalColumn: "Id",
                onDelete: ReferentialAction.SetNull);
        }

        protected override void Down(Microsoft.EntityFrameworkCore.Migrations.MigrationBuilder migrationBuilder)
        {
            // Both keys referencing UploadNotes are removed before DropTable, so the table is not
            // dropped while other tables' constraints still point at it.
            migrationBuilder.DropForeignKey(
                name: "FK_Uploads_UploadNotes_UploadNoteId",
                table: "Uploads");

            migrationBuilder.DropForeignKey(
                name: "FK_UploadSessions_UploadNotes_UploadNoteId",
                table: "UploadSessions");

            migrationBuilder.DropTable(
                name: "UploadNotes");

            // Each index comes off before the column it covers is dropped.
            migrationBuilder.DropIndex(
                name: "IX_UploadSessions_UploadNoteId",
                table: "UploadSessions");

            migrationBuilder.DropIndex(
                name: "IX_Uploads_UploadNoteId",
                table: "Uploads");

            // Dropping these columns discards every note link stored in existing rows, so rolling
            // back and reapplying leaves all UploadNoteId values null.
            migrationBuilder.DropColumn(
                name: "UploadNoteId",
                table: "UploadSessions");

            migrationBuilder.DropColumn(
                name: "UploadNoteId",
                table: "Uploads");
        }
    }
}
