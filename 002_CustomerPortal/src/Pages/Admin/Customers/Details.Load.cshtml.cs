/*
 * Gathers everything the admin customer details page shows for one customer, and holds the input
 * rules for its invite and tax forms. LoadAsync reads the customer first and stops with false when
 * no row matches. Otherwise it fills page properties one query or service call at a time, with
 * every entity read without change tracking. File counts and deletion job state are loaded only
 * when MayDeleteAllFiles is true.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using CustomerPortal.Data;
using CustomerPortal.Services;
using CustomerPortal.Services.BulkIntake;
using CustomerPortal.Services.Companies;
using CustomerPortal.Services.Documents;
using CustomerPortal.Services.Localization;
using CustomerPortal.Services.Recognition;
using CustomerPortal.Services.Tax;
using CustomerPortal.Services.Uploads;

namespace CustomerPortal.Pages.Admin.Customers;

public partial class DetailsModel : PageModel
{
    /// <summary>
    /// Signed counts only signers whose status is Signed, Signers is the total, and SignerNames
    /// follows each signer's Order.
    /// </summary>
    public sealed record SigningRow(Guid Id, string Title, SigningRequestStatus Status, int Signed, int Signers,
        IReadOnlyList<string> SignerNames, string CreatedBy, DateTimeOffset CreatedAt);

    private async Task<bool> LoadAsync()
    {
        var customer = await _db.Customers.AsNoTracking()
            .Include(c => c.AccountManager).Include(c => c.ParentCustomer)
            .SingleOrDefaultAsync(c => c.Id == Id);
        // False means no customer has this Id, and no other property is loaded.
        if (customer is null) return false;
        Customer = customer;
        Now = _clock.GetUtcNow();
        HasOwnUploadRules = await _db.UploadPolicies.AnyAsync(p => p.CustomerId == Id);

        var profile = await _db.CompanyProfiles.AsNoTracking().SingleOrDefaultAsync(p => p.CustomerId == Id);
        Profile = profile;
        // A missing profile is treated as LegalForm.Unknown when deriving the kind.
        Kind = ClientKinds.Of(profile?.LegalForm ?? LegalForm.Unknown, customer.IsZzp);

        // The main activity comes first, and the rest follow by Position.
        SbiActivities = await _db.CompanySbiActivities.AsNoTracking()
            .Where(a => a.CustomerId == Id).OrderByDescending(a => a.IsMain).ThenBy(a => a.Position).ToListAsync();
        Subsidiaries = await _db.Customers.AsNoTracking().Where(c => c.ParentCustomerId == Id)
            .OrderBy(c => c.DisplayName).ToListAsync();

        // Only the newest SigningRows requests are kept, and the signer counts and names are built
        // inside the query projection rather than by loading signer entities.
        SigningRequests = (await _db.SigningRequests.AsNoTracking().Where(r => r.CustomerId == Id)
            .OrderByDescending(r => r.CreatedAt).Take(SigningRows)
            .Select(r => new SigningRow(r.Id, r.Title, r.Status,
                r.Signers.Count(x => x.Status == SignerStatus.Signed), r.Signers.Count,
                r.Signers.OrderBy(x => x.Order).Select(x => x.Name).ToList(), r.CreatedByName, r.CreatedAt))
            .ToListAsync());

        Locations = await _db.CompanyLocations.AsNoTracking()
            .Where(l => l.CustomerId == Id && l.IsActive)
            .OrderByDescending(l => l.IsMain).ThenBy(l => l.City).ThenBy(l => l.Name).ToListAsync();

        // Only the number of possible pairs is kept for display.
        var pairs = await DuplicateLocations.PossibleAsync(_db, Id);
        PossibleDuplicateLocations = pairs.Count;

        RecognitionsToConfirm = await RecognitionToConfirm.Query(_db, Id).CountAsync();
        DuplicatesRemoved = await DuplicateUploadCleanup.RemovedCountAsync(_db, Id);
        IntakeRecognition = await HttpContext.RequestServices.GetRequiredService<BulkIntakeRecognitionProgress>().ForCustomerAsync(Id);
        await LoadUploadsAsync();
        // File counts and the running deletion job are fetched only for users who may delete all
        // files.
        if (MayDeleteAllFiles)
        {
            FileCounts = await HttpContext.RequestServices.GetRequiredService<DocumentDeletion>().CountAsync(Id);
            FileDeletion = HttpContext.RequestServices.GetRequiredService<FileDeletionJobs>().Get(Id);
        }
        return true;
    }

    /// <summary>
    /// SendEmail defaults to true, and Language may stay null.
    /// </summary>
    public class InviteInput
    {
        [Required, StringLength(200), Display(Name = "Contact name")]
        public string DisplayName { get; set; } = "";
        [Required, EmailAddress, StringLength(320), Display(Name = "Email address")]
        public string Email { get; set; } = "";
        [Display(Name = "Invitation language")]
        public string? Language { get; set; }
        [Display(Name = "Send the invitation by email")]
        public bool SendEmail { get; set; } = true;
    }

    /// <summary>
    /// A dated balance key must be at most 40 characters: jan1:, two capitals, two digits, then 8
    /// to 30 capitals or digits, so jan1:AB12 fails.
    /// </summary>
    private static class TaxInput
    {
        /// <summary>
        /// Both bounds are inclusive.
        /// </summary>
        public static bool ValidYear(int year) => year is >= 2000 and <= 2100;

        /// <summary>The accepted keys: the fixed ones, the financing cost keys, and a dated
        /// balance on an account, written as jan1:&lt;account number&gt;.</summary>
        public static bool ValidFactKey(string? key) => key switch
        {
            "fiscal-wage" or "wage-tax" or "labour-credit" or "interest-paid" or "woz-value"
                or "debt" or "jan1" or "not-reimbursed" or "premium-paid" => true,
            _ => TaxSections.FinancingCostKeys.Contains(key!)
                || (key?.Length <= 40 && Regex.IsMatch(key!, "^jan1:[A-Z]{2}[0-9]{2}[A-Z0-9]{8,30}$")),
        };

        /// <summary>
        /// Blank or whitespace input gives null, and other input is trimmed then cut, so "  abcdef
        /// " with max 3 gives "abc".
        /// </summary>
        public static string? Cut(string? v, int max) => string.IsNullOrWhiteSpace(v) ? null
            : v.Trim().Length <= max ? v.Trim() : v.Trim()[..max];
    }
}
