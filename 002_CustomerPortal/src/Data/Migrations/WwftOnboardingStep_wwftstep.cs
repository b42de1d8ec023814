/*
 * Adds seven columns across the WwftQuestionnaires, WwftFiles and Uploads tables, and Down drops
 * exactly those seven again.
 */
#nullable disable

using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;


namespace CustomerPortal.Data.Migrations;

[DbContext(typeof(AppDbContext))]
[Migration("20261020143501_WwftOnboardingStep_wwftstep")]
public partial class WwftOnboardingStep_wwftstep : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Non-nullable with a default of false, so rows that already exist get false; booleans are
        // stored as INTEGER throughout.
        migrationBuilder.AddColumn<bool>(name: "FromOnboarding", table: "WwftQuestionnaires", type: "INTEGER", nullable: false, defaultValue: false);
        migrationBuilder.AddColumn<string>(name: "HighRiskCountries", table: "WwftQuestionnaires", type: "TEXT", nullable: true);
        // Unlike FromOnboarding this boolean is nullable, so rows already present hold null rather
        // than false.
        migrationBuilder.AddColumn<bool>(name: "HighRiskTies", table: "WwftQuestionnaires", type: "INTEGER", nullable: true);
        migrationBuilder.AddColumn<string>(name: "SourceOfFundsKinds", table: "WwftQuestionnaires", type: "TEXT", nullable: true);
        migrationBuilder.AddColumn<string>(name: "DeclaredHighRiskCountries", table: "WwftFiles", type: "TEXT", nullable: true);
        // The length limits of 40 and 500 are carried into the column definitions for
        // ClientCategory and ClientCategoryNote.
        migrationBuilder.AddColumn<string>(name: "ClientCategory", table: "Uploads", type: "TEXT", maxLength: 40, nullable: true);
        migrationBuilder.AddColumn<string>(name: "ClientCategoryNote", table: "Uploads", type: "TEXT", maxLength: 500, nullable: true);
    }

    /// <summary>
    /// Reverses Up column by column, so any values written into these seven columns are lost when
    /// rolling back.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.DropColumn(name: "FromOnboarding", table: "WwftQuestionnaires");
        migrationBuilder.DropColumn(name: "HighRiskCountries", table: "WwftQuestionnaires");
        migrationBuilder.DropColumn(name: "HighRiskTies", table: "WwftQuestionnaires");
        migrationBuilder.DropColumn(name: "SourceOfFundsKinds", table: "WwftQuestionnaires");
        migrationBuilder.DropColumn(name: "DeclaredHighRiskCountries", table: "WwftFiles");
        migrationBuilder.DropColumn(name: "ClientCategory", table: "Uploads");
        migrationBuilder.DropColumn(name: "ClientCategoryNote", table: "Uploads");
    }
}
