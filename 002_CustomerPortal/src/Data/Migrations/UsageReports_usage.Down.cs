/*
 * Reverts the UsageReports_usage migration by dropping the UsageMonths and UsageReports tables, in
 * that order.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

#nullable disable

namespace CustomerPortal.Data.Migrations
{
    /// <inheritdoc />
    public partial class UsageReports_usage : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "UsageMonths");

            // Dropping a table also deletes every row it holds, so reverting this migration
            // discards all data stored in both tables.
            migrationBuilder.DropTable(
                name: "UsageReports");
        }
    }
}
