using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;
using CustomerPortal.Data;

#nullable disable

namespace CustomerPortal.Data.Migrations
{
    public partial class DoubtMarks_solraria : Migration
    {
    }
}
