/*
 * Entity Framework Core migration that adds two nullable columns to the DocumentRecognitions
 * table, and drops them again when rolled back.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CustomerPortal.Data.Migrations;

/// <inheritdoc />
[DbContext(typeof(AppDbContext))]
[Migration("20261013134518_RecognitionRereadChanges")]
public partial class RecognitionRereadChanges : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Because the column is nullable, rows that already exist get NULL and need no default
        // value.
        migrationBuilder.AddColumn<long>(
            name: "RereadChangedAt",
            table: "DocumentRecognitions",
            type: "INTEGER",
            nullable: true);

        // The TEXT column is nullable too, so existing rows also get NULL here.
        migrationBuilder.AddColumn<string>(
            name: "RereadChangesJson",
            table: "DocumentRecognitions",
            type: "TEXT",
            nullable: true);
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Rolling back drops both columns that Up added, and any data stored in them is lost.
        migrationBuilder.DropColumn(
            name: "RereadChangedAt",
            table: "DocumentRecognitions");

        migrationBuilder.DropColumn(
            name: "RereadChangesJson",
            table: "DocumentRecognitions");
    }
}
