/*
 * Adds two nullable columns to the WwftIdDocuments table when the migration is applied and drops
 * both when it is reverted, so Up and Down mirror each other exactly.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using System.Text.Json;

#nullable disable

namespace CustomerPortal.Data.Migrations
{
    public partial class PaddleAutoapplyIdAutoApply : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so rows that already exist get null here rather than needing a default
            // value.
            migrationBuilder.AddColumn<long>(
                name: "AutoAppliedAt",
                table: "WwftIdDocuments",
                type: "INTEGER",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "AutoAppliedJson",
                table: "WwftIdDocuments",
                type: "TEXT",
                nullable: true);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping these columns discards whatever values they hold, so reverting loses that
            // data.
            migrationBuilder.DropColumn(
                name: "AutoAppliedAt",
                table: "WwftIdDocuments");

            migrationBuilder.DropColumn(
                name: "AutoAppliedJson",
                table: "WwftIdDocuments");
        }
    }
}
