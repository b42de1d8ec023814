/*
 * Adds one document-number row for the financial annual overview type and removes it on rollback,
 * keyed by a fixed Id so both directions target the same row.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

namespace CustomerPortal.Data.Migrations
{
    /// <summary>
    /// Registreert het nieuwe documentnummertype <c>financial-annual-overview</c>.
    ///
    /// Idempotent via raw SQL: de rij wordt alleen toegevoegd als die nog niet bestaat.
    /// </summary>
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(AppDbContext))]
    [Migration("20261017175407_FinancialOverview_finyear")]
    public partial class FinancialOverview_finyear : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Number prefers 30; if 30 is already taken it becomes the current highest Number plus
            // one, so a highest value of 41 gives 42. The WHERE NOT EXISTS on Id makes a rerun
            // insert nothing.
            migrationBuilder.Sql(@"INSERT INTO ""DocumentNumbers"" (""Id"", ""Active"", ""Category"", ""Description"", ""DocumentType"", ""Name"", ""NameEn"", ""Number"", ""UpdatedAt"")
SELECT 'D0C00000-0000-4000-8000-000000000030', 1, 'annual-overviews', NULL, 'financial-annual-overview', 'Financieel jaaroverzicht',
    'Financial annual overview',
    CASE WHEN EXISTS (SELECT 1 FROM ""DocumentNumbers"" WHERE ""Number"" = 30)
        THEN (SELECT MAX(""Number"") + 1 FROM ""DocumentNumbers"") ELSE 30 END,
    1309234102272000000
WHERE NOT EXISTS (SELECT 1 FROM ""DocumentNumbers"" WHERE ""Id"" = 'D0C00000-0000-4000-8000-000000000030');");
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Deletes by the same Id that the insert in Up uses.
            migrationBuilder.DeleteData("DocumentNumbers", "Id", new Guid("d0c00000-0000-4000-8000-000000000030"));
        }
    }
}
