/*
 * Extends the BulkIntakes table with six new columns and creates a BulkIntakeChanges child table
 * that references it, along with two indexes; Down reverses both steps. Up adds the columns before
 * creating the table. Down drops the table before the columns, so the dependent table never
 * outlives what it points at. Guids and strings are stored as TEXT, and ints, longs and bools as
 * INTEGER.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CustomerPortal.Data.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(AppDbContext))]
    [Migration("20261019184710_ZipExistingCompany_zipexisting")]
    public partial class ZipExistingCompany_zipexisting : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so rows already in BulkIntakes need no value and read as null after the
            // upgrade.
            migrationBuilder.AddColumn<Guid>(
                name: "BannerHiddenForUserId",
                table: "BulkIntakes",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "BannerHiddenStatus",
                table: "BulkIntakes",
                type: "INTEGER",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "Mode",
                table: "BulkIntakes",
                type: "INTEGER",
                nullable: true);

            // TracksChanges is non-nullable, so a defaultValue of false is required to fill every
            // row that already exists in BulkIntakes.
            migrationBuilder.AddColumn<bool>(
                name: "TracksChanges",
                table: "BulkIntakes",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);

            // UndoneAt is stored as a 64-bit INTEGER column rather than a date/time type.
            migrationBuilder.AddColumn<long>(
                name: "UndoneAt",
                table: "BulkIntakes",
                type: "INTEGER",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "UndoneByName",
                table: "BulkIntakes",
                type: "TEXT",
                maxLength: 256,
                nullable: true);

            // Each row belongs to one BulkIntake through BulkIntakeId. TargetId and
            // TraineeUsername are required, while the email and name columns may be null.
            migrationBuilder.CreateTable(
                name: "BulkIntakeChanges",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    BulkIntakeId = table.Column<Guid>(type: "TEXT", nullable: false),
                    TargetId = table.Column<string>(type: "TEXT", maxLength: 40, nullable: false),
                    TraineeUserId = table.Column<Guid>(type: "TEXT", nullable: false),
                    TraineeEmail = table.Column<string>(type: "TEXT", maxLength: 60, nullable: true),
                    TraineeFirstName = table.Column<string>(type: "TEXT", maxLength: 500, nullable: true),
                    TraineeLastName = table.Column<string>(type: "TEXT", maxLength: 500, nullable: true),
                    TraineeUsername = table.Column<string>(type: "TEXT", maxLength: 300, nullable: false),
                    Kind = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_BulkIntakeChanges", x => x.Id);
                    // Cascade delete means that removing a BulkIntakes row also removes all of its
                    // BulkIntakeChanges rows.
                    table.ForeignKey(
                        name: "FK_BulkIntakeChanges_BulkIntakes_BulkIntakeId",
                        column: x => x.BulkIntakeId,
                        principalTable: "BulkIntakes",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // BulkIntakeId comes first in this composite index, so it serves lookups by
            // BulkIntakeId alone as well as by BulkIntakeId together with Kind.
            migrationBuilder.CreateIndex(
                name: "IX_BulkIntakeChanges_BulkIntakeId_Kind",
                table: "BulkIntakeChanges",
                columns: new[] { "BulkIntakeId", "Kind" });

            // Supports lookups by TargetId across all intakes, independent of the owning
            // BulkIntake.
            migrationBuilder.CreateIndex(
                name: "IX_BulkIntakeChanges_TargetId",
                table: "BulkIntakeChanges",
                column: "TargetId");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropped first because its foreign key depends on BulkIntakes.
            migrationBuilder.DropTable(
                name: "BulkIntakeChanges");

            migrationBuilder.DropColumn(
                name: "BannerHiddenForUserId",
                table: "BulkIntakes");

            migrationBuilder.DropColumn(
                name: "BannerHiddenStatus",
                table: "BulkIntakes");

            migrationBuilder.DropColumn(
                name: "Mode",
                table: "BulkIntakes");

            // Dropping these columns discards their data, and a later Up restores TracksChanges as
            // false and the other columns as null.
            migrationBuilder.DropColumn(
                name: "TracksChanges",
                table: "BulkIntakes");

            migrationBuilder.DropColumn(
                name: "UndoneAt",
                table: "BulkIntakes");

            migrationBuilder.DropColumn(
                name: "UndoneByName",
                table: "BulkIntakes");
        }
    }
}
