/*
 * Migration that moves two seeded DocumentNumbers rows into the 'payslips' and 'annual-overviews'
 * categories and adds rows for those categories when they are missing. Up uses raw SQL so that
 * each statement can check the row's current state first, which leaves rows that were already
 * moved or edited unchanged. Down removes the annual-overviews row and puts the two moved rows
 * back in their earlier categories.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CustomerPortal.Data.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(AppDbContext))]
    [Migration("20261017080742_AnnualOverviews_recog")]
    public partial class AnnualOverviews_recog : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Repoint the seeded payslip and investment-statement rows from
            // 'payroll' / 'bank' to the 'payslips' / 'annual-overviews'
            // categories, and add those categories, guarded on their absence.
            migrationBuilder.Sql(
                "UPDATE \"DocumentNumbers\" SET \"Category\" = 'payslips'\n" +
                "WHERE \"Id\" = 'D0C00000-0000-4000-8000-000000000005' " +
                "AND \"DocumentType\" = 'payslip' AND \"Category\" = 'payroll';");
            // Like the payslip update above, this only matches while the row still has type
            // 'investment-statement' and category 'bank', so a row that has already been moved or
            // changed is left alone.
            migrationBuilder.Sql(
                "UPDATE \"DocumentNumbers\" SET \"Category\" = 'annual-overviews'\n" +
                "WHERE \"Id\" = 'D0C00000-0000-4000-8000-000000000018' " +
                "AND \"DocumentType\" = 'investment-statement' AND \"Category\" = 'bank';");
            // The number is 5 unless 5 is already in use, in which case it is MAX+1. For example,
            // if numbers 1 to 28 exist, this row gets 29.
            migrationBuilder.Sql(
                "INSERT INTO \"DocumentNumbers\" (\"Id\", \"Active\", \"Category\", \"Description\", \"DocumentType\", \"Name\", \"NameEn\", \"Number\", \"UpdatedAt\")\n" +
                "SELECT 'D0C00000-0000-4000-8000-000000000005', 1, 'payslips', NULL, 'payslip', 'Loonstroken', 'Payslips',\n" +
                "    CASE WHEN EXISTS (SELECT 1 FROM \"DocumentNumbers\" WHERE \"Number\" = 5)\n" +
                "        THEN (SELECT MAX(\"Number\") + 1 FROM \"DocumentNumbers\") ELSE 5 END,\n" +
                "    1309234102272000000\n" +
                "WHERE NOT EXISTS (SELECT 1 FROM \"DocumentNumbers\" WHERE \"Id\" = 'D0C00000-0000-4000-8000-000000000005')\n" +
                "    AND NOT EXISTS (SELECT 1 FROM \"DocumentNumbers\" WHERE \"DocumentType\" = 'payslip' OR \"Category\" = 'payslips');");
            // This is guarded only on its own Id and has no DocumentType. Because it runs after
            // the payslip insert, a payslip row numbered 29 there makes this row get 30.
            migrationBuilder.Sql(
                "INSERT INTO \"DocumentNumbers\" (\"Id\", \"Active\", \"Category\", \"Description\", \"DocumentType\", \"Name\", \"NameEn\", \"Number\", \"UpdatedAt\")\n" +
                "SELECT 'D0C00000-0000-4000-8000-000000000029', 1, 'annual-overviews', NULL, NULL, 'Jaaropgaven', 'Annual overviews of banks and investments',\n" +
                "    CASE WHEN EXISTS (SELECT 1 FROM \"DocumentNumbers\" WHERE \"Number\" = 29)\n" +
                "        THEN (SELECT MAX(\"Number\") + 1 FROM \"DocumentNumbers\") ELSE 29 END,\n" +
                "    1309234102272000000\n" +
                "WHERE NOT EXISTS (SELECT 1 FROM \"DocumentNumbers\" WHERE \"Id\" = 'D0C00000-0000-4000-8000-000000000029');");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Deletes by Id, so the row goes whatever number Up gave it.
            migrationBuilder.DeleteData(
                table: "DocumentNumbers",
                keyColumn: "Id",
                keyValue: new Guid("d0c00000-0000-4000-8000-000000000029"));

            // Unlike Up's updates, this reset has no condition and overwrites the category
            // whatever it currently is.
            migrationBuilder.UpdateData(
                table: "DocumentNumbers",
                keyColumn: "Id",
                keyValue: new Guid("d0c00000-0000-4000-8000-000000000005"),
                column: "Category",
                value: "payroll");

            migrationBuilder.UpdateData(
                table: "DocumentNumbers",
                keyColumn: "Id",
                keyValue: new Guid("d0c00000-0000-4000-8000-000000000018"),
                column: "Category",
                value: "bank");
        }
    }
}
