/*
 * Adds two nullable text columns to SigningCertificates when applied and drops both when rolled
 * back, so Up and Down mirror each other.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CustomerPortal.Data.Migrations;

/// <inheritdoc />
[DbContext(typeof(AppDbContext))]
[Migration("20261016214038_WindowsTokenSigning_token")]
public partial class WindowsTokenSigning_token : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Nullable, so existing rows stay valid and simply hold null here.
        migrationBuilder.AddColumn<string>(
            name: "ProtectedTokenPin",
            table: "SigningCertificates",
            type: "TEXT",
            nullable: true);

        // Declares a maximum length of 20; also nullable, so existing rows need no default.
        migrationBuilder.AddColumn<string>(
            name: "StoreLocation",
            table: "SigningCertificates",
            type: "TEXT",
            maxLength: 20,
            nullable: true);
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Rolling back discards any values stored in both columns.
        migrationBuilder.DropColumn(
            name: "ProtectedTokenPin",
            table: "SigningCertificates");

        migrationBuilder.DropColumn(
            name: "StoreLocation",
            table: "SigningCertificates");
    }
}
