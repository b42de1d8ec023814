using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;

#nullable disable

namespace CustomerPortal.Data.Migrations
{
    [DbContext(typeof(CustomerPortal.Data.AppDbContext))]
    [Migration("20261017190830_DocumentNumbersAlphabetical_alpha")]
    public partial class DocumentNumbersAlphabetical_alpha : Migration
    {
    }
}
