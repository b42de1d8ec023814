/*
 * Adds four nullable columns across three tables when the migration is applied, and drops the same
 * four when it is rolled back. Up and Down mirror each other column for column, so a rollback
 * returns these tables to their earlier shape. Any values written to these columns in the meantime
 * are lost on rollback.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CustomerPortal.Data.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(AppDbContext))]
    [Migration("20261016164324_BulkIntake_wizard3")]
    public partial class BulkIntake_wizard3 : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Being nullable, existing Customers rows simply get null here and need no default
            // value; the DateOnly value is stored in a TEXT column.
            migrationBuilder.AddColumn<DateOnly>(
                name: "ClientSince",
                table: "Customers",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "QuestionsDone",
                table: "BulkIntakes",
                type: "TEXT",
                maxLength: 100,
                nullable: true);

            // This is a plain integer column; the migration declares no foreign key or index for
            // it.
            migrationBuilder.AddColumn<int>(
                name: "SetAsideFrom",
                table: "BulkIntakeItems",
                type: "INTEGER",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "SetAsideReason",
                table: "BulkIntakeItems",
                type: "TEXT",
                maxLength: 100,
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The drops run in the same order as the adds; these columns do not depend on one
            // another, so order has no effect.
            migrationBuilder.DropColumn(
                name: "ClientSince",
                table: "Customers");

            migrationBuilder.DropColumn(
                name: "QuestionsDone",
                table: "BulkIntakes");

            migrationBuilder.DropColumn(
                name: "SetAsideFrom",
                table: "BulkIntakeItems");

            migrationBuilder.DropColumn(
                name: "SetAsideReason",
                table: "BulkIntakeItems");
        }
    }
}
