/*
 * Moves five company fields from WwftFiles onto CompanyProfiles as one reversible schema step. Up
 * adds the target columns, creates a profile for each customer whose WwftFiles row carries any of
 * those values, copies the values across by CustomerId, and only then drops the old columns. Down
 * runs the same phases in the other direction. The order inside each method matters, because
 * dropping a column before copying from it would discard the data.
 */
#nullable disable

using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace CustomerPortal.Data.Migrations;

///
/// Centraliseert de bedrijfsgegevens op het CompanyProfile en neemt de nominee-
/// gegevens mee:
///   * Lei → CompanyProfiles.Lei,
///   * PrincipalPlaceOfBusiness → CompanyProfiles.PrincipalPlaceOfBusiness,
///   * SourceOfFunds / Nominees / NomineeNote → CompanyProfiles.
///
/// Bestaande ongekoppelde WwftFiles-rijen (geen CompanyProfile) krijgen er een;
/// daarna worden de gegevens gekopieerd en verwijderd van WwftFile, zodat het
/// CompanyProfile de enige bron is. Down zet de kolommen en de waarden terug
/// op WwftFiles.
///
[DbContext(typeof(AppDbContext))]
[Migration("20261018152153_CompanyData_central")]
public partial class CompanyData_central : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // The new columns must exist before the copy below. Their lengths match the ones Down
        // recreates on WwftFiles, so a round trip keeps the same limits.
        migrationBuilder.AddColumn<string>(
            name: "Lei",
            table: "CompanyProfiles",
            type: "TEXT",
            maxLength: 20,
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "NomineeNote",
            table: "CompanyProfiles",
            type: "TEXT",
            maxLength: 1000,
            nullable: true);

        // Nominees is NOT NULL, so existing profiles get false when the column is added. Profiles
        // without a WwftFiles row keep that value after the copy.
        migrationBuilder.AddColumn<bool>(
            name: "Nominees",
            table: "CompanyProfiles",
            type: "INTEGER",
            nullable: false,
            defaultValue: false);

        migrationBuilder.AddColumn<string>(
            name: "PrincipalPlaceOfBusiness",
            table: "CompanyProfiles",
            type: "TEXT",
            maxLength: 300,
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "SourceOfFunds",
            table: "CompanyProfiles",
            type: "TEXT",
            maxLength: 2000,
            nullable: true);

        // WwftFiles-rijen zonder gekoppelde CompanyProfile krijgen er een.
        migrationBuilder.Sql(@"
                INSERT INTO CompanyProfiles (CustomerId, LegalForm, Country, UpdatedAt)
                SELECT w.CustomerId, 0, 'NL', w.UpdatedAt FROM WwftFiles w
                WHERE NOT EXISTS (SELECT 1 FROM CompanyProfiles p WHERE p.CustomerId = w.CustomerId)
                  AND (w.Lei IS NOT NULL OR w.PrincipalPlaceOfBusiness IS NOT NULL OR w.Nominees IS NOT NULL OR w.NomineeNote IS NOT NULL OR w.SourceOfFunds IS NOT NULL);");

        // Each column is filled by a correlated subquery on CustomerId. WHERE EXISTS limits the
        // update to profiles that have a WwftFiles row. Without it, unmatched profiles would get
        // NULL from every subquery, and the NOT NULL Nominees column would reject that. The insert
        // above gives each WwftFiles row with any of the five values a profile to receive it.
        // Those new profiles start with LegalForm 0, Country 'NL' and the file's UpdatedAt.
        migrationBuilder.Sql(@"
                UPDATE CompanyProfiles SET
                    Lei = (SELECT w.Lei FROM WwftFiles w WHERE w.CustomerId = CompanyProfiles.CustomerId),
                    PrincipalPlaceOfBusiness = (SELECT w.PrincipalPlaceOfBusiness FROM WwftFiles w WHERE w.CustomerId = CompanyProfiles.CustomerId),
                    Nominees = (SELECT w.Nominees FROM WwftFiles w WHERE w.CustomerId = CompanyProfiles.CustomerId),
                    NomineeNote = (SELECT w.NomineeNote FROM WwftFiles w WHERE w.CustomerId = CompanyProfiles.CustomerId),
                    SourceOfFunds = (SELECT w.SourceOfFunds FROM WwftFiles w WHERE w.CustomerId = CompanyProfiles.CustomerId)
                WHERE EXISTS (SELECT 1 FROM WwftFiles w WHERE w.CustomerId = CompanyProfiles.CustomerId);");

        // These columns are dropped only after the copy has read them.
        migrationBuilder.DropColumn(name: "Lei", table: "WwftFiles");
        migrationBuilder.DropColumn(name: "NomineeNote", table: "WwftFiles");
        migrationBuilder.DropColumn(name: "Nominees", table: "WwftFiles");
        migrationBuilder.DropColumn(name: "PrincipalPlaceOfBusiness", table: "WwftFiles");
        migrationBuilder.DropColumn(name: "SourceOfFunds", table: "WwftFiles");
    }

    /// <summary>
    /// Down does not delete the profiles that Up inserted. After a rollback they remain, with
    /// LegalForm 0 and Country 'NL'.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.AddColumn<string>(
            name: "Lei",
            table: "WwftFiles",
            type: "TEXT",
            maxLength: 20,
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "NomineeNote",
            table: "WwftFiles",
            type: "TEXT",
            maxLength: 1000,
            nullable: true);

        // As in Up, the NOT NULL default gives existing WwftFiles rows false before values are
        // copied back.
        migrationBuilder.AddColumn<bool>(
            name: "Nominees",
            table: "WwftFiles",
            type: "INTEGER",
            nullable: false,
            defaultValue: false);

        migrationBuilder.AddColumn<string>(
            name: "PrincipalPlaceOfBusiness",
            table: "WwftFiles",
            type: "TEXT",
            maxLength: 300,
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "SourceOfFunds",
            table: "WwftFiles",
            type: "TEXT",
            maxLength: 2000,
            nullable: true);

        // WHERE EXISTS again keeps rows without a matching profile out of the update. Their
        // restored columns stay NULL or false instead of receiving NULL in Nominees.
        migrationBuilder.Sql(@"
                UPDATE WwftFiles SET
                    Lei = (SELECT p.Lei FROM CompanyProfiles p WHERE p.CustomerId = WwftFiles.CustomerId),
                    PrincipalPlaceOfBusiness = (SELECT p.PrincipalPlaceOfBusiness FROM CompanyProfiles p WHERE p.CustomerId = WwftFiles.CustomerId),
                    Nominees = (SELECT p.Nominees FROM CompanyProfiles p WHERE p.CustomerId = WwftFiles.CustomerId),
                    NomineeNote = (SELECT p.NomineeNote FROM CompanyProfiles p WHERE p.CustomerId = WwftFiles.CustomerId),
                    SourceOfFunds = (SELECT p.SourceOfFunds FROM CompanyProfiles p WHERE p.CustomerId = WwftFiles.CustomerId)
                WHERE EXISTS (SELECT 1 FROM CompanyProfiles p WHERE p.CustomerId = WwftFiles.CustomerId);");

        // The profile columns are dropped last so the copy above can still read them.
        migrationBuilder.DropColumn(name: "Lei", table: "CompanyProfiles");
        migrationBuilder.DropColumn(name: "NomineeNote", table: "CompanyProfiles");
        migrationBuilder.DropColumn(name: "Nominees", table: "CompanyProfiles");
        migrationBuilder.DropColumn(name: "PrincipalPlaceOfBusiness", table: "CompanyProfiles");
        migrationBuilder.DropColumn(name: "SourceOfFunds", table: "CompanyProfiles");
    }
}
