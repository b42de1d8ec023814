/*
 * Reverts a schema change by dropping the WwftIdDocuments table, then removing an index and four
 * columns from the Uploads table.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CustomerPortal.Data.Migrations
{
    /// <inheritdoc />
    public partial class DocumentCategoriesAndIdDocuments : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "WwftIdDocuments");

            // The index goes before the columns, because a database can refuse to drop a column
            // that an index still includes.
            migrationBuilder.DropIndex(
                name: "IX_Uploads_CustomerId_Category",
                table: "Uploads");

            migrationBuilder.DropColumn(
                name: "Category",
                table: "Uploads");

            migrationBuilder.DropColumn(
                name: "CategoryManual",
                table: "Uploads");

            migrationBuilder.DropColumn(
                name: "FiledAt",
                table: "Uploads");

            migrationBuilder.DropColumn(
                name: "SharePointPath",
                table: "Uploads");
        }
    }
}
