/*
 * Undoes this migration by dropping three tables: RvoMatches, then RvoSchemeVersions, then
 * RvoSchemes.
 */
using Microsoft.EntityFrameworkCore.Migrations;

namespace CustomerPortal.Data.Migrations
{
    public partial class RvoSubsidies : Migration
    {
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // If these tables reference one another by foreign key, each referencing table must be
            // dropped before the table it references.
            migrationBuilder.DropTable(name: "RvoMatches");
            migrationBuilder.DropTable(name: "RvoSchemeVersions");
            migrationBuilder.DropTable(name: "RvoSchemes");
        }
    }
}
