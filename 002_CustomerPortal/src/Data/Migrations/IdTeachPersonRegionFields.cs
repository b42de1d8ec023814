/*
 * Adds two nullable columns to the WwftIdDocuments table when the migration is applied and drops
 * them when it is rolled back, so Up and Down mirror each other column for column.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CustomerPortal.Data.Migrations
{
    [DbContext(typeof(AppDbContext))]
    [Migration("20261015114149_IdTeachPersonRegionFields")]
    /// <inheritdoc />
    public partial class IdTeachPersonRegionFields : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so rows that already exist keep a null height and need no default value.
            migrationBuilder.AddColumn<int>(
                name: "HeightCm",
                table: "WwftIdDocuments",
                type: "INTEGER",
                nullable: true);

            // Capped at 100 characters and nullable, like the height column.
            migrationBuilder.AddColumn<string>(
                name: "PlaceOfBirth",
                table: "WwftIdDocuments",
                type: "TEXT",
                maxLength: 100,
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the columns discards every stored height and place of birth, so a rollback
            // loses that data.
            migrationBuilder.DropColumn(
                name: "HeightCm",
                table: "WwftIdDocuments");

            migrationBuilder.DropColumn(
                name: "PlaceOfBirth",
                table: "WwftIdDocuments");
        }
    }
}
