/*
 * Reverting this Entity Framework Core migration removes the IncomingMails table from the database
 * schema.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CustomerPortal.Data.Migrations
{
    /// <inheritdoc />
    public partial class IncomingMail_m365 : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the table also discards every row stored in it.
            migrationBuilder.DropTable(
                name: "IncomingMails");
        }
    }
}
