namespace CustomerPortal.Data.Migrations
{
    [global::Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(global::CustomerPortal.Data.AppDbContext))]
    [global::Microsoft.EntityFrameworkCore.Migrations.Migration("20261012113935_LearnedLayouts")]
    public partial class LearnedLayouts : global::Microsoft.EntityFrameworkCore.Migrations.Migration
    {
        /// <inheritdoc />
        protected override void Up(global::Microsoft.EntityFrameworkCore.Migrations.MigrationBuilder migrationBuilder)
        {
            migrationBuilder.AddColumn<string>(
                name: "ScoresJson",
                table: "DocumentRecognitions",
                type: "TEXT",
                maxLength: 1000,
                nullable: true);

            migrationBuilder.AddColumn<global::System.Guid>(
                name: "TemplateId",
                table: "DocumentRecognitions",
                type: "TEXT",
                nullable: true);

            migrationBuilder.CreateTable(
                name: "RecognitionTemplates",
                columns: table => new
                {
                    Id = table.Column<global::System.Guid>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    DocumentType = table.Column<string>(type: "TEXT", maxLength: 40, nullable: true),
                    Category = table.Column<string>(type: "TEXT", maxLength: 40, nullable: true),
                    IdsJson = table.Column<string>(type: "TEXT", maxLength: 2000, nullable: true),
                    HeaderWordsJson = table.Column<string>(type: "TEXT", maxLength: 4000, nullable: true),
                    FieldsJson = table.Column<string>(type: "TEXT", maxLength: 8000, nullable: true),
                    ExamplesJson = table.Column<string>(type: "TEXT", maxLength: 8000, nullable: true),
                    Examples = table.Column<int>(type: "INTEGER", nullable: false),
                    TimesUsed = table.Column<int>(type: "INTEGER", nullable: false),
                    LastUsedAt = table.Column<long>(type: "INTEGER", nullable: true),
                    CreatedAt = table.Column<long>(type: "INTEGER", nullable: false),
                    UpdatedAt = table.Column<long>(type: "INTEGER", nullable: false),
                    UpdatedByName = table.Column<string>(type: "TEXT", maxLength: 320, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_RecognitionTemplates", x => x.Id);
                });
        }

        /// <inheritdoc />
        protected override void Down(global::Microsoft.EntityFrameworkCore.Migrations.MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "RecognitionTemplates");

            migrationBuilder.DropColumn(
                name: "ScoresJson",
                table: "DocumentRecognitions");

            migrationBuilder.DropColumn(
                name: "TemplateId",
                table: "DocumentRecognitions");
        }
    }
}
