/*
 * EF Core migration that adds a nullable BlocksJson text column to RecognitionTemplates in Up and
 * removes it again in Down, so the two methods are exact inverses.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CustomerPortal.Data.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(AppDbContext))]
    [Migration("20261016205642_RepeatingBlocks_blocks")]
    public partial class RepeatingBlocks_blocks : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable means existing template rows need no default value and simply hold null
            // after the upgrade.
            migrationBuilder.AddColumn<string>(
                name: "BlocksJson",
                table: "RecognitionTemplates",
                type: "TEXT",
                maxLength: 8000,
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rolling back drops the column together with any JSON already stored in it.
            migrationBuilder.DropColumn(
                name: "BlocksJson",
                table: "RecognitionTemplates");
        }
    }
}
