/*
 * Up creates the RecognitionDoubtMarks table with a Guid key and a non-unique index on MarkedAt,
 * and Down reverses this by dropping the table.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CustomerPortal.Data.Migrations;

/// <inheritdoc />
[DbContext(typeof(AppDbContext))]
[Migration("20261017114939_DoubtMarks_solraria")]
public partial class DoubtMarks_solraria : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Id is stored as TEXT, so Guid values are kept as strings; Source is required and capped
        // at 10 characters, while MarkedAt may be null.
        migrationBuilder.CreateTable(
            name: "RecognitionDoubtMarks",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "TEXT", nullable: false),
                Source = table.Column<string>(type: "TEXT", maxLength: 10, nullable: false),
                Validity = table.Column<int>(type: "INTEGER", nullable: false),
                ProductionBatchCode = table.Column<long>(type: "INTEGER", nullable: false),
                MarkedAt = table.Column<string>(type: "TEXT", maxLength: 320, nullable: true),
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_RecognitionDoubtMarks", x => x.Id);
            });

        // The index is not unique, so several rows may share a MarkedAt value, including null.
        migrationBuilder.CreateIndex(
            name: "IX_RecognitionDoubtMarks_MarkedAt",
            table: "RecognitionDoubtMarks",
            column: "MarkedAt");
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Dropping the table also removes its index, so no separate DropIndex call comes first.
        migrationBuilder.DropTable(
            name: "RecognitionDoubtMarks");
    }
}
