using CustomerPortal.Data;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

#nullable disable

namespace CustomerPortal.Data.Migrations
{
    [DbContext(typeof(AppDbContext))]
    [Migration("20261020143501_WwftOnboardingStep_wwftstep")]
    public partial class WwftOnboardingStep_wwftstep : Migration
    {
    }
}
