/*
 * Reverts a schema change by dropping five message and contact tables and then removing the
 * ExternalContactId column from the Invitations table.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CustomerPortal.Data.Migrations;

/// <inheritdoc />
public partial class SecureMessages_securemsg : Migration
{
    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.DropTable(
            name: "ExternalContacts");

        migrationBuilder.DropTable(
            name: "SecureMessageFiles");

        migrationBuilder.DropTable(
            name: "SecureMessageItems");

        migrationBuilder.DropTable(
            name: "SecureMessageRecipients");

        migrationBuilder.DropTable(
            name: "SecureMessages");

        // The column goes last, after all five tables are dropped, and any values stored in it are
        // lost.
        migrationBuilder.DropColumn(
            name: "ExternalContactId",
            table: "Invitations");
    }
}
