/*
 * Undoes an EF Core migration by removing the DocumentRecognitions table when the migration is
 * rolled back.
 */
#pragma warning disable CS8981

using Microsoft.EntityFrameworkCore.Migrations;

namespace CustomerPortal.Data.Migrations
{
    public partial class DocumentRecognition : Migration
    {
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the table also deletes all its stored rows.
            migrationBuilder.DropTable(
                name: "DocumentRecognitions");
        }
    }
}
