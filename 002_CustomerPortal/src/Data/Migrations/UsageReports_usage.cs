/*
 * Defines a schema migration whose Up step creates two tables and one index: a per-month summary
 * table keyed by its month text, and a report table keyed by a Guid whose month column is made
 * unique. The steps run in order, so the index is built only after the table it covers exists.
 * Columns use only TEXT and INTEGER types, so Guid and DateOnly values are stored as text, and int
 * and long values as integers. No foreign key links the two tables; they share only a month column
 * by value.
 */
#nullable disable

using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace CustomerPortal.Data.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(AppDbContext))]
    [Migration("20261023121357_UsageReports_usage")]
    public partial class UsageReports_usage : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Every column here is non-nullable, so each row must supply all nine values, and
            // Month is capped at 7 characters.
            migrationBuilder.CreateTable(
                name: "UsageMonths",
                columns: table => new
                {
                    Month = table.Column<string>(type: "TEXT", maxLength: 7, nullable: false),
                    DeveloperInstances = table.Column<int>(type: "INTEGER", nullable: false),
                    TenantInstances = table.Column<int>(type: "INTEGER", nullable: false),
                    DemoInstances = table.Column<int>(type: "INTEGER", nullable: false),
                    FirstReportDate = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    ActiveDeveloperDatabases = table.Column<int>(type: "INTEGER", nullable: false),
                    ActiveTenantDatabases = table.Column<int>(type: "INTEGER", nullable: false),
                    ActiveDemoDatabases = table.Column<int>(type: "INTEGER", nullable: false),
                    LastReportDate = table.Column<DateOnly>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // Month alone is the key, so the table holds at most one summary row per
                    // distinct month string, and inserting a duplicate month fails.
                    table.PrimaryKey("PK_UsageMonths", x => x.Month);
                });

            // Only ReplacedByReportId, ProcessingUnit and BatchsTotal accept null. ExecutionsTotal
            // and BatchsTotal are long, and the other counts are int.
            migrationBuilder.CreateTable(
                name: "UsageReports",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Month = table.Column<string>(type: "TEXT", maxLength: 7, nullable: false),
                    UploadUtc = table.Column<Guid>(type: "TEXT", nullable: false),
                    UploadedByUserId = table.Column<Guid>(type: "TEXT", nullable: false),
                    DeveloperInstances = table.Column<int>(type: "INTEGER", nullable: false),
                    TenantInstances = table.Column<int>(type: "INTEGER", nullable: false),
                    LicensedDeveloperUsers = table.Column<int>(type: "INTEGER", nullable: false),
                    LicensedClassicUsers = table.Column<int>(type: "INTEGER", nullable: false),
                    SourceFile = table.Column<string>(type: "TEXT", maxLength: 320, nullable: false),
                    ReportPeriodStart = table.Column<string>(type: "TEXT", maxLength: 2000, nullable: false),
                    ReportPeriodEnd = table.Column<string>(type: "TEXT", maxLength: 300, nullable: false),
                    GeneratedAt = table.Column<string>(type: "TEXT", nullable: false),
                    ReplacedByReportId = table.Column<Guid>(type: "TEXT", nullable: true),
                    MaxVisibleDemoDatabases = table.Column<int>(type: "INTEGER", nullable: false),
                    ProcessingUnit = table.Column<string>(type: "TEXT", maxLength: 1000, nullable: true),
                    ExecutionsTotal = table.Column<long>(type: "INTEGER", nullable: false),
                    BatchsTotal = table.Column<long>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_UsageReports", x => x.Id);
                });

            // Because this index is unique, UsageReports can hold just one row per Month value. A
            // second insert with a month already present is rejected, even when its Id differs.
            migrationBuilder.CreateIndex(
                name: "IX_UsageReports_Month",
                table: "UsageReports",
                column: "Month",
                unique: true);
        }
    }
}
