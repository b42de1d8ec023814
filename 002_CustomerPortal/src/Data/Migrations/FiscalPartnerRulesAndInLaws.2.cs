using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CustomerPortal.Data.Migrations
{
    [DbContext(typeof(AppDbContext))]
    [Migration("20261012070256_FiscalPartnerRulesAndInLaws")]
    public partial class FiscalPartnerRulesAndInLaws : Migration
    {
    }
}
