using CustomerPortal.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

#nullable disable

namespace CustomerPortal.Data.Migrations
{
    [DbContext(typeof(AppDbContext))]
    [Migration("20261010063101_SigningAndMailings")]
    public partial class SigningAndMailings : Migration
    {
    }
}
