/*
 * Schema migration for AppDbContext that adds two nullable columns to the
 * WwftIdentityVerifications table in Up and drops the same two in Down, so the schema can step
 * forward or back once.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CustomerPortal.Data.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(AppDbContext))]
    [Migration("20261022071044_IdinIdentification_ux1022")]
    public partial class IdinIdentification_ux1022 : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so rows that already exist need no default and hold null until a value is
            // written.
            migrationBuilder.AddColumn<int>(
                name: "RiskLevel",
                table: "WwftIdentityVerifications",
                type: "INTEGER",
                nullable: true);

            // Limited to 300 characters; existing rows also start as null.
            migrationBuilder.AddColumn<string>(
                name: "VerifiedAddress",
                table: "WwftIdentityVerifications",
                type: "TEXT",
                maxLength: 300,
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping discards any stored values, so rolling back and forward again leaves both
            // columns null.
            migrationBuilder.DropColumn(
                name: "RiskLevel",
                table: "WwftIdentityVerifications");

            migrationBuilder.DropColumn(
                name: "VerifiedAddress",
                table: "WwftIdentityVerifications");
        }
    }
}
