/*
 * Rolling back this migration removes the Onboardings table and the Customers table's
 * BookkeepingSoftware column.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CustomerPortal.Data.Migrations;

/// <inheritdoc />
public partial class Onboarding_onboard : Migration
{
    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.DropTable(
            name: "Onboardings");

        // Dropping the column discards every stored BookkeepingSoftware value.
        migrationBuilder.DropColumn(
            name: "BookkeepingSoftware",
            table: "Customers");
    }
}
