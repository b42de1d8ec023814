/*
 * Adds a required boolean CanViewDiving column to the PersonLinks table, stored as INTEGER, and
 * Down removes it again to reverse the change.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CustomerPortal.Data.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(AppDbContext))]
    [Migration("20261015150135_StatusfilterRequestsPersonLinks")]
    public partial class StatusfilterRequestsPersonLinks : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The false default fills the new non-nullable column for rows that already exist, so
            // each link starts without the permission.
            migrationBuilder.AddColumn<bool>(
                name: "CanViewDiving",
                table: "PersonLinks",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column discards any stored flags, so running Up again resets every row
            // to false.
            migrationBuilder.DropColumn(
                name: "CanViewDiving",
                table: "PersonLinks");
        }
    }
}
