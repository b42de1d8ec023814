/*
 * Adds list metadata to the sanctions hit and entry tables: a required source tag, a nullable
 * listed-on string and, on hits only, a nullable list date. Up adds the five columns and an index
 * on the entry source. Down reverses this by dropping the index first and then each added column.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CustomerPortal.Data.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(AppDbContext))]
    [Migration("20261022080834_TerrorismList_ntl1022")]
    public partial class TerrorismList_ntl1022 : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // ListDate is nullable, so existing hit rows get no value; the DateOnly value is
            // stored in a TEXT column.
            migrationBuilder.AddColumn<DateOnly>(
                name: "ListDate",
                table: "WwftSanctionsHits",
                type: "TEXT",
                nullable: true);

            // The listed-on value is kept as text of up to 20 characters and may be null.
            migrationBuilder.AddColumn<string>(
                name: "ListListedOn",
                table: "WwftSanctionsHits",
                type: "TEXT",
                maxLength: 20,
                nullable: true);

            // ListSource is required, so every existing hit row is filled with "eu" when the
            // column is added.
            migrationBuilder.AddColumn<string>(
                name: "ListSource",
                table: "WwftSanctionsHits",
                type: "TEXT",
                maxLength: 20,
                nullable: false,
                defaultValue: "eu");

            migrationBuilder.AddColumn<string>(
                name: "ListedOn",
                table: "WwftSanctionsEntries",
                type: "TEXT",
                maxLength: 20,
                nullable: true);

            // Like ListSource, Source is required, so every existing entry is tagged "eu".
            migrationBuilder.AddColumn<string>(
                name: "Source",
                table: "WwftSanctionsEntries",
                type: "TEXT",
                maxLength: 20,
                nullable: false,
                defaultValue: "eu");

            // This index is non-unique, so many entries can share one source value.
            migrationBuilder.CreateIndex(
                name: "IX_WwftSanctionsEntries_Source",
                table: "WwftSanctionsEntries",
                column: "Source");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The index goes first so that the Source column is no longer indexed when it is
            // dropped below.
            migrationBuilder.DropIndex(
                name: "IX_WwftSanctionsEntries_Source",
                table: "WwftSanctionsEntries");

            migrationBuilder.DropColumn(
                name: "ListDate",
                table: "WwftSanctionsHits");

            migrationBuilder.DropColumn(
                name: "ListListedOn",
                table: "WwftSanctionsHits");

            migrationBuilder.DropColumn(
                name: "ListSource",
                table: "WwftSanctionsHits");

            migrationBuilder.DropColumn(
                name: "ListedOn",
                table: "WwftSanctionsEntries");

            // Dropping Source and ListSource discards the stored tags, and running Up again sets
            // every row back to "eu".
            migrationBuilder.DropColumn(
                name: "Source",
                table: "WwftSanctionsEntries");
        }
    }
}
