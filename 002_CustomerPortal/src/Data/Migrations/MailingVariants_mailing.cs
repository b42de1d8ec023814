/*
 * Reverses a schema change on the mailing tables. It removes the period-month column and the
 * per-recipient variant and values columns, brings back single Dutch and English subject and body
 * columns on each mailing, and refills them from stored variants. The steps must run in order: add
 * the columns, copy the text into them, then drop the variant and template tables.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace CustomerPortal.Data.Migrations;

#nullable disable

[DbContext(typeof(AppDbContext))]
[Migration("20261018191858_MailingVariants_mailing")]
public partial class MailingVariants_mailing : Migration
{
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.DropColumn(name: "MonthOfPeriod", table: "Mailings");
        migrationBuilder.DropColumn(name: "ValuesJson", table: "MailingRecipients");
        migrationBuilder.DropColumn(name: "VariantKey", table: "MailingRecipients");
        // The restored text columns are nullable so they can be added to existing rows before any
        // value is copied into them.
        migrationBuilder.AddColumn<string>(name: "BodyEn", table: "Mailings", type: "TEXT", maxLength: 20000, nullable: true);
        migrationBuilder.AddColumn<string>(name: "BodyNl", table: "Mailings", type: "TEXT", maxLength: 20000, nullable: true);
        migrationBuilder.AddColumn<string>(name: "SubjectEn", table: "Mailings", type: "TEXT", maxLength: 200, nullable: true);
        migrationBuilder.AddColumn<string>(name: "SubjectNl", table: "Mailings", type: "TEXT", maxLength: 200, nullable: true);
        // Each mailing takes its four texts from its variant keyed 'general'. A mailing with no
        // such variant gets NULL in all four, and text held only in other variants is lost.
        migrationBuilder.Sql("""
        UPDATE "Mailings" SET
            "SubjectNl" = (SELECT v."SubjectNl" FROM "MailingVariants" v WHERE v."MailingId" = "Mailings"."Id" AND v."Key" = 'general'),
            "BodyNl" = (SELECT v."BodyNl" FROM "MailingVariants" v WHERE v."MailingId" = "Mailings"."Id" AND v."Key" = 'general'),
            "SubjectEn" = (SELECT v."SubjectEn" FROM "MailingVariants" v WHERE v."MailingId" = "Mailings"."Id" AND v."Key" = 'general'),
            "BodyEn" = (SELECT v."BodyEn" FROM "MailingVariants" v WHERE v."MailingId" = "Mailings"."Id" AND v."Key" = 'general');
        """);
        migrationBuilder.DropTable(name: "MailingTextTemplates");
        // This drop must come after the UPDATE above, because that copy reads from this table.
        migrationBuilder.DropTable(name: "MailingVariants");
    }
}
