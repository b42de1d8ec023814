/*
 * Adds columns to the WwftReviews, WwftPersonChecks and WwftFiles tables, then backfills
 * CompletedRegime on WwftFiles rows that already have CompletedAt set. Up adds the columns before
 * the backfill SQL runs because the UPDATE needs the new column to exist. Down drops the same ten
 * columns, discarding whatever they hold.
 */
using System;
using CustomerPortal.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CustomerPortal.Data.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(AppDbContext))]
    [Migration("20261016195129_AmlrRegime_amlr")]
    public partial class AmlrRegime_amlr : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Regime is the only new non-nullable column, so existing review rows need a value;
            // the "Wwft" default fills them when the column is added and also applies to later
            // inserts that omit it.
            migrationBuilder.AddColumn<string>(
                name: "Regime",
                table: "WwftReviews",
                type: "TEXT",
                maxLength: 10,
                nullable: false,
                defaultValue: "Wwft");

            // Nullable, so existing person checks simply get NULL here.
            migrationBuilder.AddColumn<string>(
                name: "OtherNationalities",
                table: "WwftPersonChecks",
                type: "TEXT",
                maxLength: 100,
                nullable: true);

            // Left NULL at first; the SQL at the end of Up sets it only for files that already
            // have CompletedAt.
            migrationBuilder.AddColumn<string>(
                name: "CompletedRegime",
                table: "WwftFiles",
                type: "TEXT",
                maxLength: 10,
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "Lei",
                table: "WwftFiles",
                type: "TEXT",
                maxLength: 20,
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "NomineeNote",
                table: "WwftFiles",
                type: "TEXT",
                maxLength: 1000,
                nullable: true);

            // The bool is stored as an INTEGER column and is nullable, so existing files read as
            // NULL rather than false.
            migrationBuilder.AddColumn<bool>(
                name: "Nominees",
                table: "WwftFiles",
                type: "INTEGER",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "PrincipalPlaceOfBusiness",
                table: "WwftFiles",
                type: "TEXT",
                maxLength: 300,
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "SeniorApprovalBy",
                table: "WwftFiles",
                type: "TEXT",
                maxLength: 200,
                nullable: true);

            // DateOnly values are stored in a TEXT column; existing rows get NULL.
            migrationBuilder.AddColumn<DateOnly>(
                name: "SeniorApprovalOn",
                table: "WwftFiles",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<DateOnly>(
                name: "UboDiscrepancyReportedOn",
                table: "WwftFiles",
                type: "TEXT",
                nullable: true);

            // Must run after the AddColumn calls above. For example, a file with a CompletedAt
            // value gets 'Wwft', and a file whose CompletedAt is NULL keeps a NULL
            // CompletedRegime.
            migrationBuilder.Sql("UPDATE WwftFiles SET CompletedRegime = 'Wwft' WHERE CompletedAt IS NOT NULL;");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping these columns loses their data; if Up is applied again, it restores only
            // the 'Wwft' backfill for completed files, and other values entered since are not
            // recovered.
            migrationBuilder.DropColumn(
                name: "Regime",
                table: "WwftReviews");

            migrationBuilder.DropColumn(
                name: "OtherNationalities",
                table: "WwftPersonChecks");

            migrationBuilder.DropColumn(
                name: "CompletedRegime",
                table: "WwftFiles");

            migrationBuilder.DropColumn(
                name: "Lei",
                table: "WwftFiles");

            migrationBuilder.DropColumn(
                name: "NomineeNote",
                table: "WwftFiles");

            migrationBuilder.DropColumn(
                name: "Nominees",
                table: "WwftFiles");

            migrationBuilder.DropColumn(
                name: "PrincipalPlaceOfBusiness",
                table: "WwftFiles");

            migrationBuilder.DropColumn(
                name: "SeniorApprovalBy",
                table: "WwftFiles");

            migrationBuilder.DropColumn(
                name: "SeniorApprovalOn",
                table: "WwftFiles");

            migrationBuilder.DropColumn(
                name: "UboDiscrepancyReportedOn",
                table: "WwftFiles");
        }
    }
}
