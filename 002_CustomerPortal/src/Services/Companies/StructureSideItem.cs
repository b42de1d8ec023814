using CustomerPortal.Data;

namespace CustomerPortal.Services.Companies
{
    /// <summary>Ein Gesellschafter auf der Schmalseite (Person oder Firma).</summary>
    public sealed record StructureSideItem(
        string Key,
        bool IsPerson,
        string Name,
        string Detail,
        bool InDrawing,
        LegalForm Form = LegalForm.Unknown);
}
