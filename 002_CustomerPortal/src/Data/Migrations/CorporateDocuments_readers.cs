/*
 * Adds an optional text column to company profiles and, on a database with no customers or audit
 * events whose seven listed rows still hold numbers 24 to 30, moves those seven document numbers
 * up to free 24, 25 and 27 for three new document types in category kvk-wwft. Each renumbering
 * uses two statements: the first sets the rows to negated numbers only when every guard holds, and
 * the second maps negative rows to their targets, so a failed guard leaves both without effect.
 * Down deletes the new rows and column, then reverses the shift the same way.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CustomerPortal.Data.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(AppDbContext))]
    [Migration("20261018152132_CorporateDocuments_readers")]
    public partial class CorporateDocuments_readers : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so existing profile rows need no value.
            migrationBuilder.AddColumn<string>(
                name: "StatutorySeat",
                table: "CompanyProfiles",
                type: "TEXT",
                maxLength: 100,
                nullable: true);

            // The count must be exactly 7, so every listed Id:Number pair has to match and a
            // single moved or edited row blocks the whole shift. upper() matches the Id whatever
            // case it is stored in. For example, row 021 with Number 24 becomes -24.
            migrationBuilder.Sql(
                @"UPDATE ""DocumentNumbers"" SET ""Number"" = -""Number""
WHERE NOT EXISTS (SELECT 1 FROM ""Customers"")
  AND NOT EXISTS (SELECT 1 FROM ""AuditEvents"")
  AND NOT EXISTS (SELECT 1 FROM ""DocumentNumbers"" WHERE ""Number"" > 30)
  AND (SELECT COUNT(*) FROM ""DocumentNumbers"" WHERE upper(""Id"") || ':' || ""Number"" IN (
    'D0C00000-0000-4000-8000-000000000021:24',
    'D0C00000-0000-4000-8000-000000000028:25',
    'D0C00000-0000-4000-8000-000000000024:26',
    'D0C00000-0000-4000-8000-000000000026:27',
    'D0C00000-0000-4000-8000-000000000008:28',
    'D0C00000-0000-4000-8000-000000000010:29',
    'D0C00000-0000-4000-8000-000000000015:30')) = 7
  AND upper(""Id"") IN (
    'D0C00000-0000-4000-8000-000000000021',
    'D0C00000-0000-4000-8000-000000000028',
    'D0C00000-0000-4000-8000-000000000024',
    'D0C00000-0000-4000-8000-000000000026',
    'D0C00000-0000-4000-8000-000000000008',
    'D0C00000-0000-4000-8000-000000000010',
    'D0C00000-0000-4000-8000-000000000015');"
            );

            // Only rows negated above satisfy Number < 0, so -24 on row 021 becomes 26. The
            // targets 26 and 28 to 33 leave 24, 25 and 27 for the seeds below.
            migrationBuilder.Sql(
                @"UPDATE ""DocumentNumbers"" SET ""Number"" = CASE upper(""Id"")
    WHEN 'D0C00000-0000-4000-8000-000000000021' THEN 26
    WHEN 'D0C00000-0000-4000-8000-000000000028' THEN 28
    WHEN 'D0C00000-0000-4000-8000-000000000024' THEN 29
    WHEN 'D0C00000-0000-4000-8000-000000000026' THEN 30
    WHEN 'D0C00000-0000-4000-8000-000000000008' THEN 31
    WHEN 'D0C00000-0000-4000-8000-000000000010' THEN 32
    WHEN 'D0C00000-0000-4000-8000-000000000015' THEN 33
    ELSE ""Number"" END
WHERE ""Number"" < 0 AND upper(""Id"") IN (
    'D0C00000-0000-4000-8000-000000000021',
    'D0C00000-0000-4000-8000-000000000028',
    'D0C00000-0000-4000-8000-000000000024',
    'D0C00000-0000-4000-8000-000000000026',
    'D0C00000-0000-4000-8000-000000000008',
    'D0C00000-0000-4000-8000-000000000010',
    'D0C00000-0000-4000-8000-000000000015');");

            (string id, int career, string slug, string nl, string en)[] seeds =
            [
                ("D0C00000-0000-4000-8000-000000000031", 24, "shareholder-register", "Register van aandeelhouders", "Register of shareholders"),
                ("D0C00000-0000-4000-8000-000000000032", 27, "ubo-extract", "UBO-uittreksel", "UBO register extract"),
                ("D0C00000-0000-4000-8000-000000000033", 25, "articles", "Statuten", "Articles of association"),
            ];
            // Each seed takes its preferred number unless some row already holds it, in which case
            // it takes the current maximum plus one. For example, if the shift was skipped, row
            // 021 still holds 24, so the shareholder register gets MAX+1. The inserts run one
            // after another, so a later fallback also counts seeds added before it. The outer
            // WHERE skips a seed whose Id already exists, so rerunning adds no duplicate.
            foreach (var (id, career, slug, nl, en) in seeds)
                migrationBuilder.Sql(
                    $@"INSERT INTO ""DocumentNumbers"" (""Id"", ""Active"", ""Category"", ""Description"", ""DocumentType"", ""Name"", ""NameEn"", ""Number"", ""UpdatedAt"")
SELECT '{id}', 1, 'kvk-wwft', NULL, '{slug}', '{nl}', '{en}',
    CASE WHEN EXISTS (SELECT 1 FROM ""DocumentNumbers"" WHERE ""Number"" = {career})
        THEN (SELECT MAX(""Number"") + 1 FROM ""DocumentNumbers"") ELSE {career} END,
    1309234102272000000
WHERE NOT EXISTS (SELECT 1 FROM ""DocumentNumbers"" WHERE upper(""Id"") = '{id}');");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The seeded rows are removed first so that 24, 25 and 27 are free before the seven
            // rows move back below.
            migrationBuilder.DeleteData(
                table: "DocumentNumbers",
                keyColumn: "Id",
                keyValue: new Guid("d0c00000-0000-4000-8000-000000000031"));

            migrationBuilder.DeleteData(
                table: "DocumentNumbers",
                keyColumn: "Id",
                keyValue: new Guid("d0c00000-0000-4000-8000-000000000032"));

            migrationBuilder.DeleteData(
                table: "DocumentNumbers",
                keyColumn: "Id",
                keyValue: new Guid("d0c00000-0000-4000-8000-000000000033"));

            // Any values stored in the column are lost.
            migrationBuilder.DropColumn(
                name: "StatutorySeat",
                table: "CompanyProfiles");

            // The only guard is that all seven rows still hold 26 and 28 to 33. If Up skipped its
            // shift, this count fails and neither statement changes anything.
            migrationBuilder.Sql(
                @"UPDATE ""DocumentNumbers"" SET ""Number"" = -""Number""
WHERE (SELECT COUNT(*) FROM ""DocumentNumbers"" WHERE upper(""Id"") || ':' || ""Number"" IN (
    'D0C00000-0000-4000-8000-000000000021:26',
    'D0C00000-0000-4000-8000-000000000028:28',
    'D0C00000-0000-4000-8000-000000000024:29',
    'D0C00000-0000-4000-8000-000000000026:30',
    'D0C00000-0000-4000-8000-000000000008:31',
    'D0C00000-0000-4000-8000-000000000010:32',
    'D0C00000-0000-4000-8000-000000000015:33')) = 7
  AND upper(""Id"") IN (
    'D0C00000-0000-4000-8000-000000000021',
    'D0C00000-0000-4000-8000-000000000028',
    'D0C00000-0000-4000-8000-000000000024',
    'D0C00000-0000-4000-8000-000000000026',
    'D0C00000-0000-4000-8000-000000000008',
    'D0C00000-0000-4000-8000-000000000010',
    'D0C00000-0000-4000-8000-000000000015');"
            );

            // Moves the rows negated just above back to 24 to 30, so -26 on row 021 returns to 24.
            migrationBuilder.Sql(
                @"UPDATE ""DocumentNumbers"" SET ""Number"" = CASE upper(""Id"")
    WHEN 'D0C00000-0000-4000-8000-000000000021' THEN 24
    WHEN 'D0C00000-0000-4000-8000-000000000028' THEN 25
    WHEN 'D0C00000-0000-4000-8000-000000000024' THEN 26
    WHEN 'D0C00000-0000-4000-8000-000000000026' THEN 27
    WHEN 'D0C00000-0000-4000-8000-000000000008' THEN 28
    WHEN 'D0C00000-0000-4000-8000-000000000010' THEN 29
    WHEN 'D0C00000-0000-4000-8000-000000000015' THEN 30
    ELSE ""Number"" END
WHERE ""Number"" < 0 AND upper(""Id"") IN (
    'D0C00000-0000-4000-8000-000000000021',
    'D0C00000-0000-4000-8000-000000000028',
    'D0C00000-0000-4000-8000-000000000024',
    'D0C00000-0000-4000-8000-000000000026',
    'D0C00000-0000-4000-8000-000000000008',
    'D0C00000-0000-4000-8000-000000000010',
    'D0C00000-0000-4000-8000-000000000015');");
        }
    }
}
