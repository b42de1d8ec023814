/*
 * Rolls back an Entity Framework Core migration by dropping the TrainingUploads table.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CustomerPortal.Data.Migrations
{
    public partial class TrainingUploads_trainup1022 : Migration
    {
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Any rows in the table are lost.
            migrationBuilder.DropTable(
                name: "TrainingUploads");
        }
    }
}
