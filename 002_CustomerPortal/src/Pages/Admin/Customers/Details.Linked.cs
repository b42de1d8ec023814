using Microsoft.EntityFrameworkCore;

namespace CustomerPortal.Pages.Admin.Customers;

public partial class DetailsModel
{
    /// <summary>
    /// Whether the recognised document belongs to this customer, or to a person whose client is
    /// this customer.
    /// </summary>
    private Task<bool> OwnOrLinkedAsync(Guid recognitionId) =>
        _db.DocumentRecognitions.AsNoTracking().AnyAsync(r => r.Id == recognitionId
            && (r.CustomerId == Id || _db.DocumentPersonLinks.Any(l => l.UploadId == r.UploadId
                && _db.Persons.Any(p => p.Id == l.PersonId && p.ClientCustomerId == Id))), HttpContext.RequestAborted);
}
