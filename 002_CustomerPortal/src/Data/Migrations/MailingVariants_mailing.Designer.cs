using System;
using CustomerPortal.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

#nullable disable

namespace CustomerPortal.Data.Migrations
{
    [DbContext(typeof(AppDbContext))]
    [Migration("20261018191858_MailingVariants_mailing")]
    public partial class MailingVariants_mailing : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.AddColumn<int>(
                name: "MonthOfPeriod",
                table: "Mailings",
                type: "INTEGER",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "ValuesJson",
                table: "MailingRecipients",
                type: "TEXT",
                maxLength: 4000,
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "VariantKey",
                table: "MailingRecipients",
                type: "TEXT",
                maxLength: 20,
                nullable: true);

            migrationBuilder.CreateTable(
                name: "MailingTextTemplates",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    SubjectNl = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                    BodyNl = table.Column<string>(type: "TEXT", maxLength: 20000, nullable: true),
                    SubjectEn = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                    BodyEn = table.Column<string>(type: "TEXT", maxLength: 20000, nullable: true),
                    CreatedAt = table.Column<long>(type: "INTEGER", nullable: false),
                    CreatedByUserId = table.Column<Guid>(type: "TEXT", nullable: true),
                    CreatedByName = table.Column<string>(type: "TEXT", maxLength: 320, nullable: true),
                    UpdatedAt = table.Column<long>(type: "INTEGER", nullable: false),
                    UpdatedByName = table.Column<string>(type: "TEXT", maxLength: 320, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_MailingTextTemplates", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "MailingVariants",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    MailingId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Key = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    SubjectNl = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                    BodyNl = table.Column<string>(type: "TEXT", maxLength: 20000, nullable: true),
                    SubjectEn = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                    BodyEn = table.Column<string>(type: "TEXT", maxLength: 20000, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_MailingVariants", x => x.Id);
                    table.ForeignKey(
                        name: "FK_MailingVariants_Mailings_MailingId",
                        column: x => x.MailingId,
                        principalTable: "Mailings",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateIndex(
                name: "IX_MailingTextTemplates_Name",
                table: "MailingTextTemplates",
                column: "Name",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_MailingVariants_MailingId_Key",
                table: "MailingVariants",
                columns: new[] { "MailingId", "Key" },
                unique: true);

            // Backfill one 'general' variant per existing mailing from its legacy per-language columns.
            migrationBuilder.Sql(@"INSERT INTO ""MailingVariants"" (""Id"", ""MailingId"", ""Key"", ""SubjectNl"", ""BodyNl"", ""SubjectEn"", ""BodyEn"")
SELECT hex(randomblob(4)) || '-' || hex(randomblob(2)) || '-4' || substr(hex(randomblob(2)), 2) || '-'
       || substr('89AB', 1 + (abs(random()) % 4), 1) || substr(hex(randomblob(2)), 2) || '-' || hex(randomblob(6)),
       ""Id"", 'general', ""SubjectNl"", ""BodyNl"", ""SubjectEn"", ""BodyEn""
FROM ""Mailings""
WHERE ""SubjectNl"" IS NOT NULL OR ""BodyNl"" IS NOT NULL OR ""SubjectEn"" IS NOT NULL OR ""BodyEn"" IS NOT NULL;");

            migrationBuilder.DropColumn(
                name: "BodyEn",
                table: "Mailings");

            migrationBuilder.DropColumn(
                name: "BodyNl",
                table: "Mailings");

            migrationBuilder.DropColumn(
                name: "SubjectEn",
                table: "Mailings");

            migrationBuilder.DropColumn(
                name: "SubjectNl",
                table: "Mailings");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.AddColumn<string>(
                name: "BodyEn",
                table: "Mailings",
                type: "TEXT",
                maxLength: 20000,
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "BodyNl",
                table: "Mailings",
                type: "TEXT",
                maxLength: 20000,
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "SubjectEn",
                table: "Mailings",
                type: "TEXT",
                maxLength: 200,
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "SubjectNl",
                table: "Mailings",
                type: "TEXT",
                maxLength: 200,
                nullable: true);

            // Restore the legacy per-language columns from each mailing's 'general' variant, or else its first variant.
            migrationBuilder.Sql(@"UPDATE ""Mailings"" SET
    ""SubjectNl"" = (SELECT v.""SubjectNl"" FROM ""MailingVariants"" v WHERE v.""MailingId"" = ""Mailings"".""Id"" ORDER BY CASE WHEN v.""Key"" = 'general' THEN 0 ELSE 1 END, v.""Key"" LIMIT 1),
    ""BodyNl"" = (SELECT v.""BodyNl"" FROM ""MailingVariants"" v WHERE v.""MailingId"" = ""Mailings"".""Id"" ORDER BY CASE WHEN v.""Key"" = 'general' THEN 0 ELSE 1 END, v.""Key"" LIMIT 1),
    ""SubjectEn"" = (SELECT v.""SubjectEn"" FROM ""MailingVariants"" v WHERE v.""MailingId"" = ""Mailings"".""Id"" ORDER BY CASE WHEN v.""Key"" = 'general' THEN 0 ELSE 1 END, v.""Key"" LIMIT 1),
    ""BodyEn"" = (SELECT v.""BodyEn"" FROM ""MailingVariants"" v WHERE v.""MailingId"" = ""Mailings"".""Id"" ORDER BY CASE WHEN v.""Key"" = 'general' THEN 0 ELSE 1 END, v.""Key"" LIMIT 1)
WHERE EXISTS (SELECT 1 FROM ""MailingVariants"" v WHERE v.""MailingId"" = ""Mailings"".""Id"");");

            migrationBuilder.DropTable(
                name: "MailingTextTemplates");

            migrationBuilder.DropTable(
                name: "MailingVariants");

            migrationBuilder.DropColumn(
                name: "MonthOfPeriod",
                table: "Mailings");

            migrationBuilder.DropColumn(
                name: "ValuesJson",
                table: "MailingRecipients");

            migrationBuilder.DropColumn(
                name: "VariantKey",
                table: "MailingRecipients");
        }
    }
}
