/*
 * Extends the Uploads table with four nullable columns and an index on IdFrontUploadId; Down drops
 * the index and then those columns, returning the table to its earlier shape.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using CustomerPortal.Data;

#nullable disable

namespace CustomerPortal.Data.Migrations
{
    [DbContext(typeof(AppDbContext))]
    [Migration("20261019145806_IdSides_iddocs")]
    public partial class IdSides_iddocs : Migration
    {
        /// <summary>
        /// Every added column is nullable, so existing Uploads rows receive null and no default
        /// value has to be supplied.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The Guid is stored in a TEXT column; only an index is added for it, with no foreign
            // key constraint declared here.
            migrationBuilder.AddColumn<Guid>(
                name: "IdFrontUploadId",
                table: "Uploads",
                type: "TEXT",
                nullable: true);

            // This and the next two string columns each declare a maximum length of 8.
            migrationBuilder.AddColumn<string>(
                name: "IdPairBy",
                table: "Uploads",
                type: "TEXT",
                maxLength: 8,
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "IdSide",
                table: "Uploads",
                type: "TEXT",
                maxLength: 8,
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "IdSideBy",
                table: "Uploads",
                type: "TEXT",
                maxLength: 8,
                nullable: true);

            migrationBuilder.CreateIndex(
                name: "IX_Uploads_IdFrontUploadId",
                table: "Uploads",
                column: "IdFrontUploadId");
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The index covers IdFrontUploadId, so it is dropped before that column is removed.
            migrationBuilder.DropIndex(
                name: "IX_Uploads_IdFrontUploadId",
                table: "Uploads");

            migrationBuilder.DropColumn(
                name: "IdFrontUploadId",
                table: "Uploads");

            migrationBuilder.DropColumn(
                name: "IdPairBy",
                table: "Uploads");

            migrationBuilder.DropColumn(
                name: "IdSide",
                table: "Uploads");

            migrationBuilder.DropColumn(
                name: "IdSideBy",
                table: "Uploads");
        }
    }
}
