/*
 * Rolls back the bulk intake schema change: Down drops the BulkIntakePersons and BulkIntakeRules
 * tables, then removes the Sender and Subject columns from BulkIntakeItems.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;
using CustomerPortal.Data;

#nullable disable

namespace CustomerPortal.Data.Migrations
{
    public partial class BulkIntake_wizard_wizard : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "BulkIntakePersons");

            migrationBuilder.DropTable(
                name: "BulkIntakeRules");

            // Dropping these columns discards their stored values, while BulkIntakeItems itself
            // stays.
            migrationBuilder.DropColumn(
                name: "Sender",
                table: "BulkIntakeItems");

            migrationBuilder.DropColumn(
                name: "Subject",
                table: "BulkIntakeItems");
        }
    }
}
