using Microsoft.EntityFrameworkCore.Infrastructure; using Microsoft.EntityFrameworkCore.Migrations;

namespace CustomerPortal.Data.Migrations
{
    public partial class BulkIntake_wizaddr_chosen_address : Migration
    {
    }
}
