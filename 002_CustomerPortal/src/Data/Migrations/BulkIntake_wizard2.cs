/*
 * Extends the bulk intake schema: Up adds two nullable columns to BulkIntakePersons and one to
 * BulkIntakeItems, and Down drops exactly those three.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CustomerPortal.Data.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(AppDbContext))]
    [Migration("20261016123828_BulkIntake_wizard2")]
    public partial class BulkIntake_wizard2 : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so rows already in the table get null and the column needs no default
            // value.
            migrationBuilder.AddColumn<string>(
                name: "PartnerKey",
                table: "BulkIntakePersons",
                type: "TEXT",
                maxLength: 200,
                nullable: true);

            // Existing rows also get null here until a kind is written.
            migrationBuilder.AddColumn<int>(
                name: "PartnerKind",
                table: "BulkIntakePersons",
                type: "INTEGER",
                nullable: true);

            // Allows up to 1000 characters, five times the partner key's 200.
            migrationBuilder.AddColumn<string>(
                name: "Evidence",
                table: "BulkIntakeItems",
                type: "TEXT",
                maxLength: 1000,
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping discards any values written since Up ran, and Down cannot restore them.
            migrationBuilder.DropColumn(
                name: "PartnerKey",
                table: "BulkIntakePersons");

            migrationBuilder.DropColumn(
                name: "PartnerKind",
                table: "BulkIntakePersons");

            migrationBuilder.DropColumn(
                name: "Evidence",
                table: "BulkIntakeItems");
        }
    }
}
