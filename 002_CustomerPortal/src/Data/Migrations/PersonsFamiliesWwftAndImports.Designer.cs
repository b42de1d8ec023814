using CustomerPortal.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;

#nullable disable

namespace CustomerPortal.Data.Migrations
{
	[DbContext(typeof(AppDbContext))]
	[Migration("20261010153034_PersonsFamiliesWwftAndImports")]
	public partial class PersonsFamiliesWwftAndImports : Migration
	{
	}
}
