using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using CustomerPortal.Data;

namespace CustomerPortal.Data.Migrations
{
    [DbContext(typeof(AppDbContext))]
    [Migration("20261019145337_ReviewSteering_review")]
    public partial class ReviewSteering_review : Migration
    {
    }
}
