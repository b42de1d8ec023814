using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using CustomerPortal.Data;

#nullable disable

namespace CustomerPortal.Data.Migrations
{
    [DbContext(typeof(AppDbContext))]
    [Migration("20261013211532_CustomerStructureKind")]
    public partial class CustomerStructureKind : Migration
    {
    }
}
