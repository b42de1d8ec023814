using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CustomerPortal.Data.Migrations
{
    /// <summary>
    /// v1.7.2: Request-Templates, Portal-Kampagnen, Wiederholungs-Planung.
    /// </summary>
    public partial class RequestTemplatesCampaignsSchedules : Migration
    {
    }
}
