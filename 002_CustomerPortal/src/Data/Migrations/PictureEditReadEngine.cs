/*
 * Adds two nullable TEXT columns to the DocumentRecognitions table, and drops both again when the
 * migration is rolled back.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CustomerPortal.Data.Migrations;

/// <summary>
/// v1.7.2: per-recognition picture-edit attachment + OCR engine.
/// </summary>
[DbContext(typeof(AppDbContext))]
[Migration("20261015162149_PictureEditReadEngine")]
public partial class PictureEditReadEngine : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Nullable, so rows that already exist need no default value and simply read null here.
        migrationBuilder.AddColumn<string>(
            name: "PictureEditJson",
            table: "DocumentRecognitions",
            type: "TEXT",
            nullable: true);

        // Also nullable TEXT; existing recognitions hold null until something writes a value.
        migrationBuilder.AddColumn<string>(
            name: "ReadEngine",
            table: "DocumentRecognitions",
            type: "TEXT",
            nullable: true);
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Rolling back discards whatever data these two columns hold.
        migrationBuilder.DropColumn(
            name: "PictureEditJson",
            table: "DocumentRecognitions");

        migrationBuilder.DropColumn(
            name: "ReadEngine",
            table: "DocumentRecognitions");
    }
}
