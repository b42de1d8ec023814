using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace CustomerPortal.Data.Migrations
{
    [DbContext(typeof(AppDbContext))]
    [Migration("20261022080834_TerrorismList_ntl1022")]
    public partial class TerrorismList_ntl1022 : Migration
    {
    }
}
