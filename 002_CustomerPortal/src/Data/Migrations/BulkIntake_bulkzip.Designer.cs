using CustomerPortal.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

#nullable disable

namespace CustomerPortal.Data.Migrations;

/// <summary>
/// Adds the BulkIntakes/BulkIntakeItems tables.
/// </summary>
public partial class BulkIntake_bulkzip : Migration
{
    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.DropTable(name: "BulkIntakeItems");

        migrationBuilder.DropTable(name: "BulkIntakes");
    }
}
