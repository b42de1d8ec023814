using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CustomerPortal.Data.Migrations
{
    [DbContext(typeof(AppDbContext))]
    [Migration("20261022072208_TrainingAngle_idpage1022")]
    public partial class TrainingAngle_idpage1022 : Migration
    {
    }
}
