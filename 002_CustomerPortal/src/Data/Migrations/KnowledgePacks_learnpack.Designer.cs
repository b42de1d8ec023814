#pragma warning disable 1591
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace CustomerPortal.Data.Migrations;

[DbContext(typeof(AppDbContext))]
[Migration("20261017153404_KnowledgePacks_learnpack")]
public partial class KnowledgePacks_learnpack : Migration
{
}
