/*
 * Adds content-hash columns to UploadSessions and Uploads and creates the DocumentReadings table,
 * with indexes for lookups by hash and by read time. Down reverses each step, removing the indexes
 * before the columns they cover.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CustomerPortal.Data.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(AppDbContext))]
    [Migration("20261022003949_UploadContentHash_uploads")]
    public partial class UploadContentHash_uploads : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Content-Hash-Duplikat-Erkennung. Beide Spalten sind nullable, weil
            // bestehende Rows keinen Hash haben koennen — der Duplikat-Check
            // schliesst NULLs automatisch aus.
            migrationBuilder.AddColumn<string>(
                name: "ContentSha256",
                table: "UploadSessions",
                type: "TEXT",
                maxLength: 64,
                nullable: true);

            // 64 characters is exactly the length of a SHA-256 digest written in hexadecimal.
            migrationBuilder.AddColumn<string>(
                name: "ContentSha256",
                table: "Uploads",
                type: "TEXT",
                maxLength: 64,
                nullable: true);

            // Unlike the hash, this flag is non-nullable, so the default false is written into
            // every existing upload row when the column is added.
            migrationBuilder.AddColumn<bool>(
                name: "ContentSha256Verified",
                table: "Uploads",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);

            // Holds at most one reading per recognition, because the key column is also the
            // foreign key.
            migrationBuilder.CreateTable(
                name: "DocumentReadings",
                columns: table => new
                {
                    RecognitionId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Data = table.Column<byte[]>(type: "BLOB", nullable: false),
                    ReadAt = table.Column<long>(type: "INTEGER", nullable: false),
                    ReadMs = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    // RecognitionId serves as both primary and foreign key, making this a
                    // one-to-one extension of DocumentRecognitions.
                    table.PrimaryKey("PK_DocumentReadings", x => x.RecognitionId);
                    // Cascade means deleting a recognition also deletes its reading row.
                    table.ForeignKey(
                        name: "FK_DocumentReadings_DocumentRecognitions_RecognitionId",
                        column: x => x.RecognitionId,
                        principalTable: "DocumentRecognitions",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Not unique, so the database itself does not reject duplicate hashes; with CustomerId
            // leading, it serves hash lookups scoped to one customer.
            migrationBuilder.CreateIndex(
                name: "IX_Uploads_CustomerId_ContentSha256",
                table: "Uploads",
                columns: new[] { "CustomerId", "ContentSha256" });

            migrationBuilder.CreateIndex(
                name: "IX_Uploads_PrivatePersonId_ContentSha256",
                table: "Uploads",
                columns: new[] { "PrivatePersonId", "ContentSha256" });

            // Supports queries that filter or sort readings by ReadAt.
            migrationBuilder.CreateIndex(
                name: "IX_DocumentReadings_ReadAt",
                table: "DocumentReadings",
                column: "ReadAt");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(name: "DocumentReadings");

            // These indexes must be dropped before the ContentSha256 column, because a column
            // still referenced by an index cannot be dropped.
            migrationBuilder.DropIndex(
                name: "IX_Uploads_CustomerId_ContentSha256",
                table: "Uploads");

            migrationBuilder.DropIndex(
                name: "IX_Uploads_PrivatePersonId_ContentSha256",
                table: "Uploads");

            // Rolling back discards all stored hashes and verification flags, and reapplying Up
            // does not restore them.
            migrationBuilder.DropColumn(name: "ContentSha256", table: "UploadSessions");
            migrationBuilder.DropColumn(name: "ContentSha256", table: "Uploads");
            migrationBuilder.DropColumn(name: "ContentSha256Verified", table: "Uploads");
        }
    }
}
