/*
 * Adds eight columns to the existing PersonRelations table and removes the same eight when rolled
 * back. Up adds five true/false flags, two whole-number fields and one optional date. Down drops
 * each column that Up created. The flags are stored as INTEGER, and the date is stored as TEXT.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CustomerPortal.Data.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(AppDbContext))]
    [Migration("20261012070256_FiscalPartnerRulesAndInLaws")]
    public partial class FiscalPartnerRulesAndInLaws : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Every non-nullable column here has a default, so the ALTER can fill rows that
            // already exist. Here those rows start with AutoEnded set to false, and the next flags
            // get the same treatment.
            migrationBuilder.AddColumn<bool>(
                name: "AutoEnded",
                table: "PersonRelations",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<bool>(
                name: "Automatic",
                table: "PersonRelations",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);

            // Conditions is a plain int column, so any existing row gets 0 until the application
            // writes a value.
            migrationBuilder.AddColumn<int>(
                name: "Conditions",
                table: "PersonRelations",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0);

            migrationBuilder.AddColumn<bool>(
                name: "FiscalCheckNeeded",
                table: "PersonRelations",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<bool>(
                name: "FiscalWholeYearChoice",
                table: "PersonRelations",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);

            // SeparatedSince is the only nullable column and has no default. Existing rows
            // therefore hold null, which stands for no date set.
            migrationBuilder.AddColumn<DateOnly>(
                name: "SeparatedSince",
                table: "PersonRelations",
                type: "TEXT",
                nullable: true);

            // Separation is another int column, and existing rows start at 0 like Conditions.
            migrationBuilder.AddColumn<int>(
                name: "Separation",
                table: "PersonRelations",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0);

            migrationBuilder.AddColumn<bool>(
                name: "Suppressed",
                table: "PersonRelations",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Down reverses Up by dropping each added column. Any values written into these
            // columns after the upgrade are lost when it runs.
            migrationBuilder.DropColumn(
                name: "AutoEnded",
                table: "PersonRelations");

            migrationBuilder.DropColumn(
                name: "Automatic",
                table: "PersonRelations");

            migrationBuilder.DropColumn(
                name: "Conditions",
                table: "PersonRelations");

            migrationBuilder.DropColumn(
                name: "FiscalCheckNeeded",
                table: "PersonRelations");

            migrationBuilder.DropColumn(
                name: "FiscalWholeYearChoice",
                table: "PersonRelations");

            migrationBuilder.DropColumn(
                name: "SeparatedSince",
                table: "PersonRelations");

            migrationBuilder.DropColumn(
                name: "Separation",
                table: "PersonRelations");

            migrationBuilder.DropColumn(
                name: "Suppressed",
                table: "PersonRelations");
        }
    }
}
