/*
 * Creates a DocumentNumbers lookup table, seeds it with 27 fixed rows and then puts a unique index
 * on Number; Down removes the table again. Up runs three steps in order: the table must exist
 * before the rows are inserted, and the index is built last, so the seeded numbers are checked
 * against it when it is created. Each row links a unique Number to a label, an English label, a
 * category and a document type key.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CustomerPortal.Data.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(AppDbContext))]
    [Migration("20261013195931_DocumentNumbers")]
    public partial class DocumentNumbers : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Column types are given as TEXT or INTEGER, so the Guid key is stored as text and the
            // bool and long fields as integers. Only Name, Number, Active and UpdatedAt are
            // required. Number has no generated default, so every insert must supply it. Text
            // limits are 100 for the two names, 40 for Category and DocumentType, and 500 for
            // Description.
            migrationBuilder.CreateTable(
                name: "DocumentNumbers",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Number = table.Column<int>(type: "INTEGER", nullable: false),
                    Name = table.Column<string>(type: "TEXT", maxLength: 100, nullable: false),
                    NameEn = table.Column<string>(type: "TEXT", maxLength: 100, nullable: true),
                    Category = table.Column<string>(type: "TEXT", maxLength: 40, nullable: true),
                    DocumentType = table.Column<string>(type: "TEXT", maxLength: 40, nullable: true),
                    Active = table.Column<bool>(type: "INTEGER", nullable: false),
                    Description = table.Column<string>(type: "TEXT", maxLength: 500, nullable: true),
                    UpdatedAt = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    // Id is the only key and has no default value, so each row must bring its own
                    // Guid, as the seed rows below do.
                    table.PrimaryKey("PK_DocumentNumbers", x => x.Id);
                });

            // The values in each row follow this columns array, not the order the table declares.
            // For example, the first row reads Id, Active = true, Category = "payroll",
            // Description = null, DocumentType = "annual-statement", Name = "Jaaropgaaf", NameEn =
            // "Annual income statement", Number = 1, then UpdatedAt. Every row is active, has a
            // null Description and carries the same UpdatedAt value. Categories repeat, with "tax"
            // on numbers 6 to 9 and 19 to 21. Row 27 leaves DocumentType null, which the nullable
            // column allows. The Ids are fixed, so later migrations can find these rows by key.
            migrationBuilder.InsertData(
                table: "DocumentNumbers",
                columns: new[] { "Id", "Active", "Category", "Description", "DocumentType", "Name", "NameEn", "Number", "UpdatedAt" },
                values: new object[,]
                {
                    { new Guid("d0c00000-0000-4000-8000-000000000001"), true, "payroll", null, "annual-statement", "Jaaropgaaf", "Annual income statement", 1, 1309234102272000000L },
                    { new Guid("d0c00000-0000-4000-8000-000000000002"), true, "bank", null, "bank-statement", "Bankafschriften", "Bank statements", 2, 1309234102272000000L },
                    { new Guid("d0c00000-0000-4000-8000-000000000003"), true, "kvk-wwft", null, "kvk-extract", "KvK-inschrijving", "Chamber of Commerce registration", 3, 1309234102272000000L },
                    { new Guid("d0c00000-0000-4000-8000-000000000004"), true, "identity", null, "id-document", "Identiteitsbewijs", "Identity document", 4, 1309234102272000000L },
                    { new Guid("d0c00000-0000-4000-8000-000000000005"), true, "payroll", null, "payslip", "Loonstroken", "Payslips", 5, 1309234102272000000L },
                    { new Guid("d0c00000-0000-4000-8000-000000000006"), true, "tax", null, "income-tax-return", "Aangifte inkomstenbelasting", "Income tax return", 6, 1309234102272000000L },
                    { new Guid("d0c00000-0000-4000-8000-000000000007"), true, "tax", null, "income-tax-assessment", "Aanslag inkomstenbelasting", "Income tax assessment", 7, 1309234102272000000L },
                    { new Guid("d0c00000-0000-4000-8000-000000000008"), true, "tax", null, "provisional-assessment", "Voorlopige aanslag", "Provisional assessment", 8, 1309234102272000000L },
                    { new Guid("d0c00000-0000-4000-8000-000000000009"), true, "tax", null, "vat-return", "Btw-aangifte", "VAT return", 9, 1309234102272000000L },
                    { new Guid("d0c00000-0000-4000-8000-000000000010"), true, "home-woz", null, "woz", "WOZ-beschikking", "WOZ decision", 10, 1309234102272000000L },
                    { new Guid("d0c00000-0000-4000-8000-000000000011"), true, "mortgage-loans", null, "mortgage-statement", "Jaaropgaaf hypotheek", "Mortgage annual statement", 11, 1309234102272000000L },
                    { new Guid("d0c00000-0000-4000-8000-000000000012"), true, "mortgage-loans", null, "loan-statement", "Leningen en schulden", "Loans and debts", 12, 1309234102272000000L },
                    { new Guid("d0c00000-0000-4000-8000-000000000013"), true, "mortgage-loans", null, "notary-settlement", "Notarisafrekening", "Notary's settlement", 13, 1309234102272000000L },
                    { new Guid("d0c00000-0000-4000-8000-000000000014"), true, "home-woz", null, "rental-contract", "Huurcontract", "Rental agreement", 14, 1309234102272000000L },
                    { new Guid("d0c00000-0000-4000-8000-000000000015"), true, "healthcare", null, "healthcare", "Zorgkosten", "Healthcare costs", 15, 1309234102272000000L },
                    { new Guid("d0c00000-0000-4000-8000-000000000016"), true, "payroll", null, "pension-overview", "Pensioenoverzicht", "Pension overview", 16, 1309234102272000000L },
                    { new Guid("d0c00000-0000-4000-8000-000000000017"), true, "payroll", null, "employment-contract", "Arbeidscontract", "Employment contract", 17, 1309234102272000000L },
                    { new Guid("d0c00000-0000-4000-8000-000000000018"), true, "bank", null, "investment-statement", "Beleggingsoverzicht", "Investment overview", 18, 1309234102272000000L },
                    { new Guid("d0c00000-0000-4000-8000-000000000019"), true, "tax", null, "annuity-statement", "Lijfrente", "Annuity", 19, 1309234102272000000L },
                    { new Guid("d0c00000-0000-4000-8000-000000000020"), true, "tax", null, "gift", "Giften", "Gifts", 20, 1309234102272000000L },
                    { new Guid("d0c00000-0000-4000-8000-000000000021"), true, "tax", null, "allowance", "Toeslagen en uitkeringen", "Allowances and benefits", 21, 1309234102272000000L },
                    { new Guid("d0c00000-0000-4000-8000-000000000022"), true, "annual-accounts", null, "annual-accounts", "Jaarrekening", "Annual accounts", 22, 1309234102272000000L },
                    { new Guid("d0c00000-0000-4000-8000-000000000023"), true, "invoices", null, "purchase-invoice", "Inkoopfacturen", "Purchase invoices", 23, 1309234102272000000L },
                    { new Guid("d0c00000-0000-4000-8000-000000000024"), true, "invoices", null, "sales-invoice", "Verkoopfacturen", "Sales invoices", 24, 1309234102272000000L },
                    { new Guid("d0c00000-0000-4000-8000-000000000025"), true, "invoices", null, "invoice", "Facturen", "Invoices", 25, 1309234102272000000L },
                    { new Guid("d0c00000-0000-4000-8000-000000000026"), true, "other", null, "insurance-policy", "Verzekeringspolis", "Insurance policy", 26, 1309234102272000000L },
                    { new Guid("d0c00000-0000-4000-8000-000000000027"), true, "business-bank", null, null, "Bedrijfsrekening", "Business account", 27, 1309234102272000000L }
                });

            // The index is built after the seed rows are inserted, so it fails if any two of them
            // share a Number; here they run 1 to 27 with no gaps or repeats. After this step, any
            // insert or update that reuses an existing Number is rejected. Name, Category and
            // DocumentType get no such constraint.
            migrationBuilder.CreateIndex(
                name: "IX_DocumentNumbers_Number",
                table: "DocumentNumbers",
                column: "Number",
                unique: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the table also removes its index and the seeded rows, undoing everything Up
            // did. Any rows added after the migration are lost as well.
            migrationBuilder.DropTable(
                name: "DocumentNumbers");
        }
    }
}
