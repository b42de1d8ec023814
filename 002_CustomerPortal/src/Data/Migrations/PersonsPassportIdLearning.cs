/*
 * Entity Framework Core migration that adds three nullable text columns to WwftIdDocuments and
 * creates a MrzLearnedCorrections table with a Guid key and a unique index over four of its
 * columns. Down undoes Up, dropping the table and then the three columns.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#pragma warning disable CA1814 // prefer jagged arrays over multidimensional
#pragma warning disable CA1861 // files with huge arrays should be ok

namespace CustomerPortal.Data.Migrations;

/// <inheritdoc />
[Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(AppDbContext))]
[Migration("20261015060808_PersonsPassportIdLearning")]
public partial class PersonsPassportIdLearning : Migration
{
	/// <inheritdoc />
	protected override void Up(MigrationBuilder migrationBuilder)
	{
		// All three new columns are nullable, so rows already in WwftIdDocuments need no default
		// value.
		migrationBuilder.AddColumn<string>(
			name: "CorrectedFields",
			table: "WwftIdDocuments",
			type: "TEXT",
			maxLength: 200,
			nullable: true);

		migrationBuilder.AddColumn<string>(
			name: "FailedChecks",
			table: "WwftIdDocuments",
			type: "TEXT",
			maxLength: 100,
			nullable: true);

		migrationBuilder.AddColumn<string>(
			name: "LearnedFields",
			table: "WwftIdDocuments",
			type: "TEXT",
			maxLength: 200,
			nullable: true);

		// Every column here is required; the Guid key is stored as TEXT and Occurrences as a
		// 64-bit INTEGER.
		migrationBuilder.CreateTable(
			name: "MrzLearnedCorrections",
			columns: table => new
			{
				Id = table.Column<Guid>(type: "TEXT", nullable: false),
				Kind = table.Column<string>(type: "TEXT", maxLength: 10, nullable: false),
				Field = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
				ReadValue = table.Column<string>(type: "TEXT", maxLength: 10, nullable: false),
				CorrectValue = table.Column<string>(type: "TEXT", maxLength: 10, nullable: false),
				LearnSource = table.Column<int>(type: "INTEGER", nullable: false),
				Occurrences = table.Column<long>(type: "INTEGER", nullable: false)
			},
			constraints: table =>
			{
				table.PrimaryKey("PK_MrzLearnedCorrections", x => x.Id);
			});

		// Unique over Kind, Field, ReadValue and CorrectValue, so a second row with the same four
		// values is rejected by the database.
		migrationBuilder.CreateIndex(
			name: "IX_MrzLearnedCorrections_Kind_Field_ReadValue_CorrectValue",
			table: "MrzLearnedCorrections",
			columns: new[] { "Kind", "Field", "ReadValue", "CorrectValue" },
			unique: true);
	}

	/// <inheritdoc />
	protected override void Down(MigrationBuilder migrationBuilder)
	{
		// Dropping the table also removes its unique index, so no separate DropIndex call is
		// needed.
		migrationBuilder.DropTable(
			name: "MrzLearnedCorrections");

		// The three column drops mirror the AddColumn calls in Up.
		migrationBuilder.DropColumn(
			name: "CorrectedFields",
			table: "WwftIdDocuments");

		migrationBuilder.DropColumn(
			name: "FailedChecks",
			table: "WwftIdDocuments");

		migrationBuilder.DropColumn(
			name: "LearnedFields",
			table: "WwftIdDocuments");
	}
}
