/*
 * Up adds two nullable columns to Uploads and one required integer column to TrainingDocuments;
 * Down drops those same three columns to restore the earlier schema.
 */
using CustomerPortal.Data;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CustomerPortal.Data.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(AppDbContext))]
    [Migration("20261022005516_IdRedaction_iddocs2")]
    public partial class IdRedaction_iddocs2 : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so existing Uploads rows keep null here and need no backfill.
            migrationBuilder.AddColumn<long>(
                name: "BsnCheckedAt",
                table: "Uploads",
                type: "INTEGER",
                nullable: true);

            // The 20-character limit applies to the stored state string.
            migrationBuilder.AddColumn<string>(
                name: "BsnState",
                table: "Uploads",
                type: "TEXT",
                maxLength: 20,
                nullable: true);

            // Because the column is required, the default of 0 fills every existing
            // TrainingDocuments row.
            migrationBuilder.AddColumn<int>(
                name: "Turn",
                table: "TrainingDocuments",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Each drop reverses one add from Up, and any values stored in these columns are lost
            // on rollback.
            migrationBuilder.DropColumn(
                name: "BsnCheckedAt",
                table: "Uploads");

            migrationBuilder.DropColumn(
                name: "BsnState",
                table: "Uploads");

            migrationBuilder.DropColumn(
                name: "Turn",
                table: "TrainingDocuments");
        }
    }
}
