using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using CustomerPortal.Data;

#nullable disable

namespace CustomerPortal.Data.Migrations
{
/// <inheritdoc />
[DbContext(typeof(AppDbContext))]
[Migration("20261018082154_OnboardingAdvisorStep_newcompany")]
public partial class OnboardingAdvisorStep_newcompany : Migration
{
}
}
