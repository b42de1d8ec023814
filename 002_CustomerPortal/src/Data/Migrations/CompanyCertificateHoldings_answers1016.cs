using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace CustomerPortal.Data.Migrations;

[DbContext(typeof(AppDbContext))]
[Migration("20261016085027_CompanyCertificateHoldings_answers1016")]
public partial class CompanyCertificateHoldings_answers1016 : Migration
{
}
