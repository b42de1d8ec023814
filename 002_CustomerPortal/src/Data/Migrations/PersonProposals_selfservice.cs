/*
 * Entity Framework Core migration whose rollback step removes the PersonProposals table from the
 * database schema.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CustomerPortal.Data.Migrations
{
    /// <inheritdoc />
    public partial class PersonProposals_selfservice : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the table also discards every row stored in it.
            migrationBuilder.DropTable(name: "PersonProposals");
        }
    }
}
