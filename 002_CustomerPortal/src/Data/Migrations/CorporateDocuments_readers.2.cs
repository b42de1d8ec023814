using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
#nullable disable

namespace CustomerPortal.Data.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(AppDbContext))]
    [Migration("20261018152132_CorporateDocuments_readers")]
    public partial class CorporateDocuments_readers : Migration
    {
    }
}
