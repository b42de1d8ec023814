/*
 * Adds a nullable PersonLinkRemovedAt column to DocumentRecognitions and a required Automatic flag
 * to DocumentPersonLinks; Down drops both.
 */
#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CustomerPortal.Data.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(AppDbContext))]
    [Migration("20261022094846_StatementAutoLink_jaarlink1022")]
    public partial class StatementAutoLink_jaarlink1022 : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so existing recognition rows need no value and stay null.
            migrationBuilder.AddColumn<long>(
                name: "PersonLinkRemovedAt",
                table: "DocumentRecognitions",
                type: "INTEGER",
                nullable: true);

            // The false default fills this non-null column in rows already in the table; without
            // it the NOT NULL column could not be added to them.
            migrationBuilder.AddColumn<bool>(
                name: "Automatic",
                table: "DocumentPersonLinks",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the columns discards their stored values, and reapplying Up does not bring
            // them back.
            migrationBuilder.DropColumn(
                name: "PersonLinkRemovedAt",
                table: "DocumentRecognitions");

            migrationBuilder.DropColumn(
                name: "Automatic",
                table: "DocumentPersonLinks");
        }
    }
}
