using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CustomerPortal.Data.Migrations
{
    [DbContext(typeof(AppDbContext))]
    [Migration("20261026133947_IdinTransactions_idincm")]
    public partial class IdinTransactions_idincm : Migration
    {
    }
}
