using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CustomerPortal.Data.Migrations
{
    /// <inheritdoc />
    /// <summary>
    /// Voegt het nieuwe documenttype <c>corporate-tax</c> (vennootschapsbelasting) toe,
    /// met Id D0C00000-0000-4000-8000-000000000028.
    ///
    /// Het <c>INSERT … WHERE NOT EXISTS</c>-patroon maakt de migratie idempotent:
    /// zodra de rij er is, wordt er niets meer gedaan. Als nummer wordt 28 gebruikt;
    /// is dat al bezet, dan wordt het hoogste bestaande nummer plus één gekozen.
    /// </summary>
    [DbContext(typeof(AppDbContext))]
    [Migration("20261016210203_VpbDocumentType")]
    public partial class VpbDocumentType : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The Id check makes a rerun insert nothing. The CASE gives 28 when no row holds that
            // number. An empty table also gets 28. Otherwise it takes the highest number plus one:
            // with numbers 1 to 30 in use, the new row gets 31. The Id string must match the Guid
            // in Down.
            migrationBuilder.Sql("INSERT INTO \"DocumentNumbers\" (\"Id\", \"Active\", \"Category\", \"Description\", \"DocumentType\", \"Name\", \"NameEn\", \"Number\", \"UpdatedAt\")\nSELECT 'D0C00000-0000-4000-8000-000000000028', 1, 'tax', NULL, 'corporate-tax', 'Vennootschapsbelasting', 'Corporate income tax',\n    CASE WHEN EXISTS (SELECT 1 FROM \"DocumentNumbers\" WHERE \"Number\" = 28)\n        THEN (SELECT MAX(\"Number\") + 1 FROM \"DocumentNumbers\") ELSE 28 END,\n    1309234102272000000\nWHERE NOT EXISTS (SELECT 1 FROM \"DocumentNumbers\" WHERE \"Id\" = 'D0C00000-0000-4000-8000-000000000028');");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // This deletes by Id alone, so it removes the row whichever number Up assigned.
            migrationBuilder.DeleteData(
                table: "DocumentNumbers",
                keyColumn: "Id",
                keyValue: new Guid("d0c00000-0000-4000-8000-000000000028"));
        }
    }
}
