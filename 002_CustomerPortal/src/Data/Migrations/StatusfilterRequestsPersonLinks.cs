/*
 * Links document requests and document request schedules to persons by adding a nullable PersonId
 * column, an index and a foreign key to Persons.Id on each table. Up builds the pieces in
 * dependency order: columns, then indexes, then keys. Down removes them in reverse.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CustomerPortal.Data.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(AppDbContext))]
    [Migration("20261015150135_StatusfilterRequestsPersonLinks")]
    public partial class StatusfilterRequestsPersonLinks : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is nullable, so rows that already exist get null and need no person. The
            // Guid is stored as TEXT.
            migrationBuilder.AddColumn<Guid>(
                name: "PersonId",
                table: "DocumentRequestSchedules",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<Guid>(
                name: "PersonId",
                table: "DocumentRequests",
                type: "TEXT",
                nullable: true);

            // These indexes serve lookups by PersonId on each table.
            migrationBuilder.CreateIndex(
                name: "IX_DocumentRequestSchedules_PersonId",
                table: "DocumentRequestSchedules",
                column: "PersonId");

            migrationBuilder.CreateIndex(
                name: "IX_DocumentRequests_PersonId",
                table: "DocumentRequests",
                column: "PersonId");

            // SetNull means deleting a person keeps that person's requests but clears their
            // PersonId.
            migrationBuilder.AddForeignKey(
                name: "FK_DocumentRequests_Persons_PersonId",
                table: "DocumentRequests",
                column: "PersonId",
                principalTable: "Persons",
                principalColumn: "Id",
                onDelete: ReferentialAction.SetNull);

            // Cascade differs from the requests key above: deleting a person also deletes every
            // schedule linked to that person.
            migrationBuilder.AddForeignKey(
                name: "FK_DocumentRequestSchedules_Persons_PersonId",
                table: "DocumentRequestSchedules",
                column: "PersonId",
                principalTable: "Persons",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The keys are dropped first because they refer to the PersonId columns removed
            // further down.
            migrationBuilder.DropForeignKey(
                name: "FK_DocumentRequests_Persons_PersonId",
                table: "DocumentRequests");

            migrationBuilder.DropForeignKey(
                name: "FK_DocumentRequestSchedules_Persons_PersonId",
                table: "DocumentRequestSchedules");

            migrationBuilder.DropIndex(
                name: "IX_DocumentRequestSchedules_PersonId",
                table: "DocumentRequestSchedules");

            migrationBuilder.DropIndex(
                name: "IX_DocumentRequests_PersonId",
                table: "DocumentRequests");

            // Dropping the columns discards every stored person link, so rolling back loses that
            // data.
            migrationBuilder.DropColumn(
                name: "PersonId",
                table: "DocumentRequestSchedules");

            migrationBuilder.DropColumn(
                name: "PersonId",
                table: "DocumentRequests");
        }
    }
}
