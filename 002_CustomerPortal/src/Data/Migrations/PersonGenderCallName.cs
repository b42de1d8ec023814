/*
 * Schema migration that adds a one-character Sex column to WwftIdDocuments and CallName and Gender
 * columns to Persons, with Down dropping the same three columns.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CustomerPortal.Data.Migrations
{
    /// <inheritdoc />
    public partial class PersonGenderCallName : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so document rows that already exist stay valid with no value.
            migrationBuilder.AddColumn<string>(
                name: "Sex",
                table: "WwftIdDocuments",
                type: "TEXT",
                maxLength: 1,
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "CallName",
                table: "Persons",
                type: "TEXT",
                maxLength: 100,
                nullable: true);

            // Gender cannot be null, so the default of 0 is what fills it in for every Person row
            // that already exists.
            migrationBuilder.AddColumn<int>(
                name: "Gender",
                table: "Persons",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping discards any stored values, so rolling back and reapplying leaves Gender at
            // 0 for every row.
            migrationBuilder.DropColumn(
                name: "Sex",
                table: "WwftIdDocuments");

            migrationBuilder.DropColumn(
                name: "CallName",
                table: "Persons");

            migrationBuilder.DropColumn(
                name: "Gender",
                table: "Persons");
        }
    }
}
