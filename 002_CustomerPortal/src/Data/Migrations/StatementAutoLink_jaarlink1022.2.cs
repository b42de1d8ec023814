using Microsoft.EntityFrameworkCore.Infrastructure;

namespace CustomerPortal.Data.Migrations
{
    [DbContext(typeof(AppDbContext))]
    [global::Microsoft.EntityFrameworkCore.Migrations.Migration("20261022094846_StatementAutoLink_jaarlink1022")]
    public partial class StatementAutoLink_jaarlink1022 : global::Microsoft.EntityFrameworkCore.Migrations.Migration
    { }
}
