/*
 * Entity for a relation between two persons, with its kind, dates and fiscal-partner details such
 * as separation, cohabitation conditions and the whole-year choice. Flags record whether the row
 * was made automatically, is suppressed, or was ended automatically. Both persons are required
 * navigations.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.EntityFrameworkCore;

namespace CustomerPortal.Data;

public class PersonRelation
{
    public Guid Id { get; set; }

    public Guid PersonId { get; set; }
    public Person Person { get; set; } = null!;

    public Guid RelatedPersonId { get; set; }
    public Person RelatedPerson { get; set; } = null!;

    public RelationKind Kind { get; set; }

    public bool FiscalPartner { get; set; }

    public FiscalSeparation Separation { get; set; }

    public DateOnly? SeparatedSince { get; set; }

    public CohabitationConditions Conditions { get; set; }

    public bool FiscalWholeYearChoice { get; set; }

    public bool FiscalCheckNeeded { get; set; }

    public DateOnly? Since { get; set; }

    /// <summary>
    /// Since and Until are both optional, so either end of the relation may be open.
    /// </summary>
    public DateOnly? Until { get; set; }

    public bool Automatic { get; set; }

    public bool Suppressed { get; set; }

    public bool AutoEnded { get; set; }

    public string? Description { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public string? CreatedByName { get; set; }
}
