using CustomerPortal.Data;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CustomerPortal.Data.Migrations
{
    public partial class ZipExistingCompany_zipexisting : Migration
    {
    }
}
