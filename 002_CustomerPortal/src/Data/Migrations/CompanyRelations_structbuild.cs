using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;
using CustomerPortal.Data;

#nullable disable

namespace CustomerPortal.Data.Migrations
{
    public partial class CompanyRelations_structbuild : Migration
    {
    }
}
