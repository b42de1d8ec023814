using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#pragma warning disable CS1591

namespace CustomerPortal.Data.Migrations
{
    [DbContext(typeof(AppDbContext))]
    [Migration("20261016070951_BulkIntake_bulkzip")]
    public partial class BulkIntake_bulkzip : Migration
    {
    }
}
