/*
 * Adds a non-nullable integer AdvisorStep column to the Onboardings table when applied, and
 * removes it again when rolled back.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CustomerPortal.Data.Migrations
{
    /// <inheritdoc />
    public partial class OnboardingAdvisorStep_newcompany : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Existing rows receive 0, the default a non-nullable column needs when the table
            // already holds data.
            migrationBuilder.AddColumn<int>(
                name: "AdvisorStep",
                table: "Onboardings",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping discards every stored AdvisorStep value, so reapplying Up resets each row
            // to 0.
            migrationBuilder.DropColumn(
                name: "AdvisorStep",
                table: "Onboardings");
        }
    }
}
