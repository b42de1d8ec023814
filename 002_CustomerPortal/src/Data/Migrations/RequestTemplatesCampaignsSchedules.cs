/*
 * Rolls back an Entity Framework Core schema migration. Its Down step drops five document-request
 * tables (batches, campaigns, schedule runs, schedules, templates) and removes columns added to
 * UploadSessions, DocumentRequestUploads, DocumentRequests and Customers.
 */
using Microsoft.EntityFrameworkCore.Migrations;

namespace CustomerPortal.Data.Migrations;

public partial class RequestTemplatesCampaignsSchedules : Migration
{
    /// <summary>
    /// EF Core runs this when the database is rolled back past this migration. All rows in the
    /// dropped tables and all values in the dropped columns are lost, and re-applying the migration
    /// restores only the schema.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.DropTable("DocumentRequestBatches");
        migrationBuilder.DropTable("DocumentRequestCampaigns");
        migrationBuilder.DropTable("DocumentRequestScheduleRuns");
        migrationBuilder.DropTable("DocumentRequestSchedules");
        migrationBuilder.DropTable("DocumentRequestTemplates");
        // Each DropColumn call takes the column name first and the table name second, so this one
        // removes TargetFolderItemId from UploadSessions.
        migrationBuilder.DropColumn("TargetFolderItemId", "UploadSessions");
        migrationBuilder.DropColumn("RejectReason", "DocumentRequestUploads");
        migrationBuilder.DropColumn("Review", "DocumentRequestUploads");
        migrationBuilder.DropColumn("ReviewedAt", "DocumentRequestUploads");
        migrationBuilder.DropColumn("ReviewedByName", "DocumentRequestUploads");
        migrationBuilder.DropColumn("ItemKey", "DocumentRequests");
        migrationBuilder.DropColumn("RejectReason", "DocumentRequests");
        migrationBuilder.DropColumn("ReviewedAt", "DocumentRequests");
        migrationBuilder.DropColumn("ReviewedByName", "DocumentRequests");
        migrationBuilder.DropColumn("Section", "DocumentRequests");
        migrationBuilder.DropColumn("SortOrder", "DocumentRequests");
        migrationBuilder.DropColumn("IsEmployer", "Customers");
        migrationBuilder.DropColumn("IsLandlord", "Customers");
        migrationBuilder.DropColumn("IsZzp", "Customers");
    }
}
