/*
 * Entity Framework Core migration that adds two nullable text columns, ChosenAddress and
 * ChosenAddressBy, to the BulkIntakes table; Down drops both to reverse it.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CustomerPortal.Data.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(AppDbContext))]
    [Migration("20261017175407_BulkIntake_wizaddr_chosen_address")]
    public partial class BulkIntake_wizaddr_chosen_address : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so existing rows need no default value; the declared maximum length is
            // 400.
            migrationBuilder.AddColumn<string>(
                name: "ChosenAddress",
                table: "BulkIntakes",
                type: "TEXT",
                maxLength: 400,
                nullable: true);

            // Also nullable for existing rows, with a declared maximum length of 256.
            migrationBuilder.AddColumn<string>(
                name: "ChosenAddressBy",
                table: "BulkIntakes",
                type: "TEXT",
                maxLength: 256,
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the columns discards any values stored in them since Up ran.
            migrationBuilder.DropColumn(
                name: "ChosenAddress",
                table: "BulkIntakes");

            migrationBuilder.DropColumn(
                name: "ChosenAddressBy",
                table: "BulkIntakes");
        }
    }
}
