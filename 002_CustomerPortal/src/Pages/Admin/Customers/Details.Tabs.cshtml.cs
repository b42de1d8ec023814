/*
 * Holds the tab identifier strings for the customer details page and a check on whether a document
 * recognition can be reviewed for the current customer. The check runs two queries in order, and
 * the second runs only when the first finds the recognition under this customer.
 */
using System.ComponentModel.DataAnnotations;
using System.Linq.Expressions;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using CustomerPortal.Data;
using CustomerPortal.Pages.Shared;
using CustomerPortal.Services;
using CustomerPortal.Services.Companies;
using CustomerPortal.Services.M365;

namespace CustomerPortal.Pages.Admin.Customers;

public partial class DetailsModel : PageModel
{
    /// <summary>
    /// Each constant is a string id for one section of the details page; the document sub-tabs
    /// share the "tab-documents" prefix.
    /// </summary>
    public static class Tabs
    {
        public const string Overview = "tab-overview";
        public const string People = "tab-people";
        public const string Documents = "tab-documents";
        public const string DocumentsAdd = "tab-documents-add";
        public const string DocumentsSigning = "tab-documents-signing";
        public const string DocumentsRecent = "tab-documents-recent";
        public const string Requests = "tab-documents-requests";
        public const string DocumentsAll = "tab-documents-all";
        public const string Locations = "tab-locations";
        public const string Structure = "tab-structure";
        public const string Wwft = "tab-wwft";
        public const string Emails = "tab-emails";
        public const string Messages = "tab-messages";
        public const string Settings = "tab-settings";
        public const string Tax = "tab-tax";
    }
    /// <summary>
    /// Returns true only when the recognition belongs to customer Id and at least one person link
    /// on it points to a person whose ClientCustomerId is also Id.
    /// </summary>
    private async Task<bool> ReviewsRecognitionAsync(Guid recognitionId)
    {
        // A recognition id that belongs to another customer, or does not exist, returns false here
        // without querying the person links.
        if (!await _db.DocumentRecognitions.AnyAsync(r => r.Id == recognitionId && r.CustomerId == Id))
            return false;
        // The nested Persons test keeps links to people of other customers from counting, even
        // when the recognition itself belongs to this customer.
        return await _db.DocumentPersonLinks.AnyAsync(l => l.RecognitionId == recognitionId
                                                            && _db.Persons.Any(p => p.Id == l.PersonId && p.ClientCustomerId == Id));
    }
}
