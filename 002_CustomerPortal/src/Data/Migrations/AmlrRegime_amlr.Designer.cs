using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CustomerPortal.Data.Migrations;

public partial class AmlrRegime_amlr : Migration
{
}
