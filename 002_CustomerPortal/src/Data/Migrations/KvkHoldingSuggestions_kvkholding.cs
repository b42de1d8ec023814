using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using CustomerPortal.Data;
#nullable disable
namespace CustomerPortal.Data.Migrations
{
[DbContext(typeof(AppDbContext))]
[Migration("20261020121428_KvkHoldingSuggestions_kvkholding")]
public partial class KvkHoldingSuggestions_kvkholding : Migration { }
}
