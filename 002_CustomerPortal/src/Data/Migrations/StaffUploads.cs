using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;

#nullable disable

namespace CustomerPortal.Data.Migrations
{
    [DbContext(typeof(CustomerPortal.Data.AppDbContext))]
    [Migration("20261012091814_StaffUploads")]
    public partial class StaffUploads : Migration
    {
    }
}
