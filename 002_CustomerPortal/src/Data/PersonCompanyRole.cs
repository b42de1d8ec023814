using System.ComponentModel.DataAnnotations;
using CustomerPortal.Data;
using Microsoft.EntityFrameworkCore;

namespace CustomerPortal.Data;

/// <summary>
/// A person's role within a customer company.
/// </summary>
public class PersonCompanyRole
{
    public Guid Id { get; set; }

    public Guid PersonId { get; set; }
    public Person Person { get; set; } = null!;

    public Guid CustomerId { get; set; }
    public Customer Customer { get; set; } = null!;

    public CompanyRole Role { get; set; }

    public decimal? SharePercent { get; set; }

    public bool IsUbo { get; set; }

    public string? Title { get; set; }

    public DateOnly? StartDate { get; set; }

    /// <summary>
    /// A null end date means the role is still running.
    /// </summary>
    public DateOnly? EndDate { get; set; }

    public DateTimeOffset CreatedAt { get; set; }

    public string? CreatedByName { get; set; }

    /// <summary>Set on a row that stands today when it was made; EndDate decides what is current.</summary>
    public bool IsCurrent { get; set; }

    /// <summary>Where the row came from, e.g. "register-redeem".</summary>
    public string? Source { get; set; }
}
