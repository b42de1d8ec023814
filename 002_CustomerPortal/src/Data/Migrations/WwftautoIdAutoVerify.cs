/*
 * An Entity Framework Core migration that adds a nullable TEXT column IdAutoJson to the WwftFiles
 * table and drops it again on rollback.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace CustomerPortal.Data.Migrations
{
    [DbContext(typeof(AppDbContext))]
    [Migration("20261015173629_WwftautoIdAutoVerify")]
    public partial class WwftautoIdAutoVerify : Migration
    {
        /// <summary>
        /// Nullable, so existing rows take null and need no default value.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
            => migrationBuilder.AddColumn<string>("IdAutoJson", "WwftFiles", type: "TEXT", nullable: true);
        /// <summary>
        /// Dropping the column discards any data stored in it.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
            => migrationBuilder.DropColumn("IdAutoJson", "WwftFiles");
    }
}
