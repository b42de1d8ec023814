/*
 * Adds a nullable text column of at most 64 characters, ContentSha256, to DocumentRecognitions,
 * and indexes it together with CustomerId; Down drops both in reverse order.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CustomerPortal.Data.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(AppDbContext))]
    [Migration("20261012101737_RecognitionContentHash")]
    public partial class RecognitionContentHash : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so rows that already exist need no value or default and simply hold null.
            migrationBuilder.AddColumn<string>(
                name: "ContentSha256",
                table: "DocumentRecognitions",
                type: "TEXT",
                maxLength: 64,
                nullable: true);

            // Not unique, so one customer may have several rows with the same hash; CustomerId
            // leads the key.
            migrationBuilder.CreateIndex(
                name: "IX_DocumentRecognitions_CustomerId_ContentSha256",
                table: "DocumentRecognitions",
                columns: ["CustomerId", "ContentSha256"]);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Runs before the column drop because the index refers to that column.
            migrationBuilder.DropIndex(
                name: "IX_DocumentRecognitions_CustomerId_ContentSha256",
                table: "DocumentRecognitions");

            // Any hashes stored in this column are lost.
            migrationBuilder.DropColumn(
                name: "ContentSha256",
                table: "DocumentRecognitions");
        }
    }
}
