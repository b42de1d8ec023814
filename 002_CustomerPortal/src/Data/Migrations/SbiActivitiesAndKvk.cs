/*
 * Migration that adds a nullable text column to the existing KvkQueryCounts table and creates
 * three tables: KvkQueryCounts2, KvkNameCache and SbiActivities. Up applies these changes and Down
 * undoes them in reverse order. The column types TEXT and INTEGER also hold the DateTime, DateOnly
 * and bool properties.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CustomerPortal.Data.Migrations
{
    [DbContext(typeof(AppDbContext))]
    [Migration("20261011085000_SbiActivitiesAndKvk")]
    public partial class SbiActivitiesAndKvk : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Because the column is nullable and has no default, rows already in KvkQueryCounts
            // get null here instead of needing a value.
            migrationBuilder.AddColumn<string>(
                name: "LangCounts",
                table: "KvkQueryCounts",
                type: "TEXT",
                nullable: true);

            migrationBuilder.CreateTable(
                name: "KvkQueryCounts2",
                columns: table => new
                {
                    Month = table.Column<int>(type: "INTEGER", nullable: false),
                    Api = table.Column<int>(type: "INTEGER", nullable: false),
                    Environment = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    // The composite key allows one row per distinct combination of Month, Api and
                    // Environment, so inserting the same triple twice fails.
                    table.PrimaryKey("PK_KvkQueryCounts", x => new { x.Month, x.Api, x.Environment });
                });

            // Rows are keyed by NormalizedName alone, so two names that normalize to the same
            // string share one row. When an insert omits TimesObserved or the timestamps, the
            // database supplies 1 and CURRENT_TIMESTAMP.
            migrationBuilder.CreateTable(
                name: "KvkNameCache",
                columns: table => new
                {
                    NormalizedName = table.Column<string>(type: "TEXT", maxLength: 300, nullable: false),
                    KvkNummer = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    Handelsnaam = table.Column<string>(type: "TEXT", maxLength: 300, nullable: false),
                    IeNummer = table.Column<string>(type: "TEXT", maxLength: 40, nullable: true),
                    TimesObserved = table.Column<int>(type: "INTEGER", nullable: false, defaultValue: 1),
                    FirstObservedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false, defaultValueSql: "CURRENT_TIMESTAMP"),
                    LastObservedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false, defaultValueSql: "CURRENT_TIMESTAMP")
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_KvkNameCache", x => x.NormalizedName);
                });

            // SbiCode and Taal together form the key, so the same SbiCode can appear once per Taal
            // value. IncludesListJson and ExcludesListJson have no length limit, unlike the other
            // text columns.
            migrationBuilder.CreateTable(
                name: "SbiActivities",
                columns: table => new
                {
                    SbiCode = table.Column<string>(type: "TEXT", maxLength: 10, nullable: false),
                    Taal = table.Column<string>(type: "TEXT", maxLength: 5, nullable: false),
                    OmschrijvingActiviteit = table.Column<string>(type: "TEXT", maxLength: 300, nullable: false),
                    Code = table.Column<string>(type: "TEXT", maxLength: 50, nullable: true),
                    PrincipaleActiviteitIndicatie = table.Column<bool>(type: "INTEGER", nullable: true),
                    Categorie = table.Column<string>(type: "TEXT", maxLength: 5, nullable: true),
                    IntroductieDatum = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    IncludesListJson = table.Column<string>(type: "TEXT", nullable: true),
                    ExcludesListJson = table.Column<string>(type: "TEXT", nullable: true),
                    FirstObservedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false, defaultValueSql: "CURRENT_TIMESTAMP"),
                    LastObservedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false, defaultValueSql: "CURRENT_TIMESTAMP")
                },
                constraints: table =>
                {
                    // For example, one SbiCode stored with two different Taal values gives two
                    // rows, but repeating a pair is rejected.
                    table.PrimaryKey("PK_SbiActivities", x => new { x.SbiCode, x.Taal });
                });
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Each table that Up creates is dropped here, along with all its rows.
            migrationBuilder.DropTable(
                name: "SbiActivities");

            migrationBuilder.DropTable(
                name: "KvkNameCache");

            migrationBuilder.DropTable(
                name: "KvkQueryCounts2");

            // Dropping the column loses any values stored in LangCounts, while the rest of
            // KvkQueryCounts stays unchanged.
            migrationBuilder.DropColumn(
                name: "LangCounts",
                table: "KvkQueryCounts");
        }
    }
}
