/*
 * Adds nullable OpensOn, ClosesOn and Status columns to the RvoSchemes table and drops them again
 * on rollback, as an Entity Framework Core migration bound to AppDbContext.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CustomerPortal.Data.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(AppDbContext))]
    [Migration("20261015181721_RvoSchemeStatus_rvostatus")]
    public partial class RvoSchemeStatus_rvostatus : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // DateOnly values are kept in a TEXT column, and nullable: true lets rows that already
            // exist stay without a value, so no default is needed.
            migrationBuilder.AddColumn<DateOnly>(
                name: "ClosesOn",
                table: "RvoSchemes",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<DateOnly>(
                name: "OpensOn",
                table: "RvoSchemes",
                type: "TEXT",
                nullable: true);

            // Like the dates, Status starts out null on every existing row.
            migrationBuilder.AddColumn<string>(
                name: "Status",
                table: "RvoSchemes",
                type: "TEXT",
                maxLength: 100,
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Down removes the same three columns that Up added, so any values stored in them are
            // lost on rollback.
            migrationBuilder.DropColumn(
                name: "ClosesOn",
                table: "RvoSchemes");

            migrationBuilder.DropColumn(
                name: "OpensOn",
                table: "RvoSchemes");

            migrationBuilder.DropColumn(
                name: "Status",
                table: "RvoSchemes");
        }
    }
}
