/*
 * Schema migration for AppDbContext that adds four required double columns, CutX, CutY, CutW and
 * CutH, to the TrainingDocuments table, and removes them when rolled back.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using CustomerPortal.Data;

#nullable disable

namespace CustomerPortal.Data.Migrations
{
    [DbContext(typeof(AppDbContext))]
    [Migration("20261022094940_TrainingPictureCut_docedit1022")]
    public partial class TrainingPictureCut_docedit1022 : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The columns are non-nullable, so rows that already exist get the default: CutH and
            // CutW start at 1.0.
            migrationBuilder.AddColumn<double>(name: "CutH", table: "TrainingDocuments", type: "REAL", nullable: false, defaultValue: 1.0);

            migrationBuilder.AddColumn<double>(name: "CutW", table: "TrainingDocuments", type: "REAL", nullable: false, defaultValue: 1.0);

            // CutX and CutY start at 0.0 on rows that already exist.
            migrationBuilder.AddColumn<double>(name: "CutX", table: "TrainingDocuments", type: "REAL", nullable: false, defaultValue: 0.0);

            migrationBuilder.AddColumn<double>(name: "CutY", table: "TrainingDocuments", type: "REAL", nullable: false, defaultValue: 0.0);
        }

        /// <summary>
        /// Reverses Up by dropping the same four columns, which discards any values stored in them.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropColumn(name: "CutH", table: "TrainingDocuments");

            migrationBuilder.DropColumn(name: "CutW", table: "TrainingDocuments");

            migrationBuilder.DropColumn(name: "CutX", table: "TrainingDocuments");

            migrationBuilder.DropColumn(name: "CutY", table: "TrainingDocuments");
        }
    }
}
