/*
 * Schema migration for AppDbContext that adds a StructureLayout column to the Customers table when
 * applied and drops it again on rollback.
 */
using CustomerPortal.Data;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CustomerPortal.Data.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(AppDbContext))]
    [Migration("20261024141006_StructureLayout_structcanvas")]
    public partial class StructureLayout_structcanvas : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so existing customer rows need no default value; 20000 is recorded as the
            // column's maximum length.
            migrationBuilder.AddColumn<string>(
                name: "StructureLayout",
                table: "Customers",
                type: "TEXT",
                maxLength: 20000,
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column discards any layout data already stored in it.
            migrationBuilder.DropColumn(
                name: "StructureLayout",
                table: "Customers");
        }
    }
}
