/*
 * Rolling back this migration drops the CompanyLocations table, removing it from the schema.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CustomerPortal.Data.Migrations;

/// <inheritdoc />
public partial class CompanyLocations : Migration
{
    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Dropping the table also deletes every row stored in it.
        migrationBuilder.DropTable("CompanyLocations");
    }
}
