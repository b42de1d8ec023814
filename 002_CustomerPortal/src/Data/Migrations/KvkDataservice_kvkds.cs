/*
 * Reverses this database migration by dropping the KvkDataserviceFetches table when the migration
 * is rolled back.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;
using CustomerPortal.Data;

#nullable disable

namespace CustomerPortal.Data.Migrations
{
    public partial class KvkDataservice_kvkds : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the table also deletes every row stored in it.
            migrationBuilder.DropTable(
                name: "KvkDataserviceFetches");
        }
    }
}
