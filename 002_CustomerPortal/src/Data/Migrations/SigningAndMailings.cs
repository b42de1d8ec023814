/*
 * Rolls back this migration by dropping nine tables for document signing, mailings, opt-outs and
 * outbox attachments, and their data with them.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CustomerPortal.Data.Migrations
{
    /// <inheritdoc />
    public partial class SigningAndMailings : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "EmailOutboxAttachments");

            migrationBuilder.DropTable(
                name: "MailingOptOuts");

            migrationBuilder.DropTable(
                name: "MailingRecipients");

            migrationBuilder.DropTable(
                name: "SigningCertificates");

            migrationBuilder.DropTable(
                name: "SigningDocuments");

            migrationBuilder.DropTable(
                name: "SigningSigners");

            // Any table named by a foreign key can only be dropped after the tables that reference
            // it, so moving MailingRuns, SigningRequests or Mailings earlier may make rollback
            // fail.
            migrationBuilder.DropTable(
                name: "MailingRuns");

            migrationBuilder.DropTable(
                name: "SigningRequests");

            migrationBuilder.DropTable(
                name: "Mailings");
        }
    }
}
