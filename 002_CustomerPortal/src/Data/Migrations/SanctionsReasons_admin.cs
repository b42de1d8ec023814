/*
 * Adds three optional text columns to the sanctions tables when applied and removes them when
 * rolled back: match reasons on hits, and citizenships and countries on entries.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CustomerPortal.Data.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(AppDbContext))]
    [Migration("20261022002821_SanctionsReasons_admin")]
    public partial class SanctionsReasons_admin : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so existing hit rows need no default and read as null until a value is
            // written; the 2000-character limit is recorded in the model metadata.
            migrationBuilder.AddColumn<string>(
                name: "MatchReasons",
                table: "WwftSanctionsHits",
                type: "TEXT",
                maxLength: 2000,
                nullable: true);

            // Citizenships and Countries share a 200-character limit and are also nullable, so
            // existing entries stay valid.
            migrationBuilder.AddColumn<string>(
                name: "Citizenships",
                table: "WwftSanctionsEntries",
                type: "TEXT",
                maxLength: 200,
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "Countries",
                table: "WwftSanctionsEntries",
                type: "TEXT",
                maxLength: 200,
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Down reverses Up column by column; rolling back discards whatever these columns
            // hold.
            migrationBuilder.DropColumn(
                name: "MatchReasons",
                table: "WwftSanctionsHits");

            migrationBuilder.DropColumn(
                name: "Citizenships",
                table: "WwftSanctionsEntries");

            migrationBuilder.DropColumn(
                name: "Countries",
                table: "WwftSanctionsEntries");
        }
    }
}
