#pragma warning disable CS8618
#pragma warning disable CS8601
#pragma warning disable CS8625
#pragma warning disable CS8600

using CustomerPortal.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

namespace CustomerPortal.Data.Migrations
{
    public partial class IdinTransactions_idincm : Migration
    {
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "IdinTransactions");
        }
    }
}
