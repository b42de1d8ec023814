/*
 * An Entity Framework Core migration that adds review and reminder columns to the
 * WwftQuestionnaires and WwftFiles tables, with Down removing them again. Up adds four columns to
 * WwftQuestionnaires and five to WwftFiles, and Down drops the same nine columns, so applying and
 * then reverting it returns both tables to their earlier shape.
 */
using CustomerPortal.Data;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CustomerPortal.Data.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(AppDbContext))]
    [Migration("20261019145337_ReviewSteering_review")]
    public partial class ReviewSteering_review : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Booleans are stored as INTEGER. Because this column is nullable, rows that already
            // exist get null rather than false, so "not yet answered" stays distinct from
            // "answered no".
            migrationBuilder.AddColumn<bool>(
                name: "CompanyDataCorrect",
                table: "WwftQuestionnaires",
                type: "INTEGER",
                nullable: true);

            // This is the only added column that is not nullable, so it needs defaultValue false.
            // Without a default, adding a non-null column to a table that already has rows would
            // leave those rows with no legal value.
            migrationBuilder.AddColumn<bool>(
                name: "ForReview",
                table: "WwftQuestionnaires",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<bool>(
                name: "IdDocumentsValid",
                table: "WwftQuestionnaires",
                type: "INTEGER",
                nullable: true);

            // A long timestamp column stored as INTEGER. It is nullable, so existing
            // questionnaires start with no reminder time.
            migrationBuilder.AddColumn<long>(
                name: "RemindedAt",
                table: "WwftQuestionnaires",
                type: "INTEGER",
                nullable: true);

            // The 16000 maxLength is recorded in the model for this JSON text, while the other
            // review strings below use 8000 and 320.
            migrationBuilder.AddColumn<string>(
                name: "ReviewBaselineJson",
                table: "WwftFiles",
                type: "TEXT",
                maxLength: 16000,
                nullable: true);

            migrationBuilder.AddColumn<long>(
                name: "ReviewNeededAt",
                table: "WwftFiles",
                type: "INTEGER",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "ReviewNeededJson",
                table: "WwftFiles",
                type: "TEXT",
                maxLength: 8000,
                nullable: true);

            migrationBuilder.AddColumn<long>(
                name: "ReviewStartedAt",
                table: "WwftFiles",
                type: "INTEGER",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "ReviewStartedByName",
                table: "WwftFiles",
                type: "TEXT",
                maxLength: 320,
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rolling back drops these columns outright, so any review data written to them is
            // lost.
            migrationBuilder.DropColumn(
                name: "CompanyDataCorrect",
                table: "WwftQuestionnaires");

            migrationBuilder.DropColumn(
                name: "ForReview",
                table: "WwftQuestionnaires");

            migrationBuilder.DropColumn(
                name: "IdDocumentsValid",
                table: "WwftQuestionnaires");

            migrationBuilder.DropColumn(
                name: "RemindedAt",
                table: "WwftQuestionnaires");

            migrationBuilder.DropColumn(
                name: "ReviewBaselineJson",
                table: "WwftFiles");

            migrationBuilder.DropColumn(
                name: "ReviewNeededAt",
                table: "WwftFiles");

            migrationBuilder.DropColumn(
                name: "ReviewNeededJson",
                table: "WwftFiles");

            migrationBuilder.DropColumn(
                name: "ReviewStartedAt",
                table: "WwftFiles");

            migrationBuilder.DropColumn(
                name: "ReviewStartedByName",
                table: "WwftFiles");
        }
    }
}
