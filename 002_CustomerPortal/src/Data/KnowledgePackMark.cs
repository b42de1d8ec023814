/*
 * Entity marking that a record was imported from a dated knowledge pack; the unique index on Part
 * and RecordId allows one mark per record within each part.
 */
using System.ComponentModel.DataAnnotations;

using Microsoft.EntityFrameworkCore;

namespace CustomerPortal.Data;

[Index(nameof(Part), nameof(RecordId), IsUnique = true)]
public class KnowledgePackMark
{
    public Guid Id { get; set; }

    public Guid RecordId { get; set; }

    [MaxLength(40)]
    public string Part { get; set; } = "";

    public DateOnly PackDate { get; set; }

    public DateOnly ImportedOn { get; set; }

    [MaxLength(100)]
    public string PackName { get; set; } = "";
}
