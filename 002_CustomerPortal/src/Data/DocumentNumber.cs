/*
 * A numbered entry with Name and NameEn, an optional category and document type, and an Active
 * flag.
 */
namespace CustomerPortal.Data;

public class DocumentNumber
{
    public Guid Id { get; set; }
    public int Number { get; set; }
    public string Name { get; set; } = "";
    public string? NameEn { get; set; }
    public string? Category { get; set; }
    public string? DocumentType { get; set; }
    public bool Active { get; set; }
    public string? Description { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
}
