/*
 * Renumbers thirty seeded document-number rows to new fixed numbers, but only on a database that
 * still holds exactly the untouched seed. Up runs two SQL updates in order: the first negates the
 * seeded numbers, and the second uses that negative sign to find those rows and set their new
 * values.
 */
using System.Linq;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace CustomerPortal.Data.Migrations
{
    [DbContext(typeof(AppDbContext))]
    [Migration("20261017190830_DocumentNumbersAlphabetical_alpha")]
    public partial class DocumentNumbersAlphabetical_alpha : Migration
    {
        // New number of each seeded document, in seed order (first entry is seed 1).
        private static readonly int[] AlphabeticalNumbers =
        {
            14, 4, 18, 12, 21, 1, 2, 28, 7, 29,
            15, 19, 22, 11, 30, 23, 3, 6, 20, 10,
            24, 17, 13, 26, 8, 27, 5, 25, 16, 9
        };

        /// <summary>
        /// Pads the index to twelve digits, so seed 7 becomes D0C00000-0000-4000-8000-000000000007;
        /// the SQL compares it against upper("Id").
        /// </summary>
        private static string SeedId(int index) => $"D0C00000-0000-4000-8000-{index:D12}";

        /// <summary>
        /// Builds one line for each seed index from 1 to 30, joined by the separator.
        /// </summary>
        private static string SeedLines(System.Func<int, string> line, string separator) =>
            string.Join(separator, Enumerable.Range(1, AlphabeticalNumbers.Length).Select(line));

        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Step 1 runs only if there are no customers and no audit events, and all 30 Id:number
            // pairs still match their seed index.
            var seedIds = SeedLines(i => $"    '{SeedId(i)}'", ",\n");

            // Step 1: only on an untouched seed database, move the seeded numbers out of the way.
            migrationBuilder.Sql(
                "UPDATE \"DocumentNumbers\" SET \"Number\" = -\"Number\"\n" +
                "WHERE NOT EXISTS (SELECT 1 FROM \"Customers\")\n" +
                "  AND NOT EXISTS (SELECT 1 FROM \"AuditEvents\")\n" +
                "  AND (SELECT COUNT(*) FROM \"DocumentNumbers\" WHERE upper(\"Id\") || ':' || \"Number\" IN (\n" +
                SeedLines(i => $"    '{SeedId(i)}:{i}'", ",\n") +
                ")) = " + AlphabeticalNumbers.Length + "\n" +
                "  AND upper(\"Id\") IN (\n" +
                seedIds +
                ");", false);

            // Step 2: give the moved rows their alphabetical numbers.
            migrationBuilder.Sql(
                "UPDATE \"DocumentNumbers\" SET \"Number\" = CASE upper(\"Id\")\n" +
                SeedLines(i => $"    WHEN '{SeedId(i)}' THEN {AlphabeticalNumbers[i - 1]}", "\n") +
                "\n    END\n" +
                "WHERE \"Number\" < 0 AND upper(\"Id\") IN (\n" +
                seedIds +
                ");", false);
        }

        /// <summary>
        /// Rolling back leaves the numbers as Up set them.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
        }
    }
}
