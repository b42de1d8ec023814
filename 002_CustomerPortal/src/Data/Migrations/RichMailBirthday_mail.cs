/*
 * Undoes a schema migration by dropping three tables, one index on Mailings and seven columns
 * spread over MailingVariants, MailingTextTemplates, Mailings and EmailOutbox, which loses any
 * data they hold.
 */
using Microsoft.EntityFrameworkCore.Migrations;
namespace CustomerPortal.Data.Migrations
{
    /// <inheritdoc />
    public partial class RichMailBirthday_mail : Microsoft.EntityFrameworkCore.Migrations.Migration
    {
        /// <inheritdoc />
        protected override void Down(Microsoft.EntityFrameworkCore.Migrations.MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable("BirthdayMailOptOuts");
            migrationBuilder.DropTable("BirthdayMailsSent");
            migrationBuilder.DropTable("MailingFiles");
            // The index is dropped before the Mailings column drops, so no column is removed while
            // an index on it may still exist.
            migrationBuilder.DropIndex("IX_Mailings_SystemKey", "Mailings");
            migrationBuilder.DropColumn("IsHtml", "MailingVariants");
            migrationBuilder.DropColumn("IsHtml", "MailingTextTemplates");
            migrationBuilder.DropColumn("ApprovedAt", "Mailings");
            migrationBuilder.DropColumn("ApprovedByName", "Mailings");
            migrationBuilder.DropColumn("SystemKey", "Mailings");
            // This drops whatever EmailOutbox rows held in these two columns.
            migrationBuilder.DropColumn("BodyHtml", "EmailOutbox");
            migrationBuilder.DropColumn("MailingFileIds", "EmailOutbox");
        }
    }
}
