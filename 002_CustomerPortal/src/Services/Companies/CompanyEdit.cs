using CustomerPortal.Data;

namespace CustomerPortal.Services.Companies;

/// <summary>
/// One edit moving through its steps. A carrier, not a builder: each step records
/// what it has covered in Keys.
/// </summary>
public sealed class CompanyEdit
{
    public HashSet<string> Keys { get; } = new();

    internal CompanyEdit(Customer customer, ProfileActor actor, string? source, bool isNew,
        Dictionary<string, string?> before)
    {
        // The Previous values are copied from the customer at construction, so build the edit
        // before any field changes.
        Customer = customer;
        Actor = actor;
        Source = source;
        IsNew = isNew;
        Before = before;
        PreviousName = customer.DisplayName;
        PreviousManagerId = customer.AccountManagerId;
        PreviousStatus = customer.Status;
        // A customer with no profile yet counts as LegalForm.Unknown.
        PreviousForm = customer.Profile?.LegalForm ?? LegalForm.Unknown;
    }

    public Customer Customer { get; }
    /// <summary>
    /// This throws on use if the customer has no profile.
    /// </summary>
    public CompanyProfile Profile => Customer.Profile!;
    public ProfileActor Actor { get; }
    public string? Source { get; }
    public bool IsNew { get; }

    /// <summary>Set when the save left a bank change waiting.</summary>
    public bool BankChangePending { get; internal set; }

    internal Dictionary<string, string?> Before { get; }
    internal string PreviousName { get; }
    internal Guid PreviousManagerId { get; }
    internal CustomerStatus PreviousStatus { get; }
    internal LegalForm PreviousForm { get; }

    internal bool AfterSaveDone { get; set; }
    /// <summary>
    /// The Given flags record which bank fields the request carried, so a field left out is not
    /// read as a request to clear it.
    /// </summary>
    internal bool BankGiven { get; set; }
    internal bool IbanGiven { get; set; }
    internal string? WantedIban { get; set; }
    internal bool HolderGiven { get; set; }
    internal string? WantedHolder { get; set; }
}
