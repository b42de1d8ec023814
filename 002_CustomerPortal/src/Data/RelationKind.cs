using System.ComponentModel.DataAnnotations;

namespace CustomerPortal.Data;

/// <summary>
/// Kind of relation, from the viewer's perspective. Symmetric kinds (e.g. partner) store one row;
/// directional kinds (parent) store two mirrored rows (see Phase 12).
/// </summary>
public enum RelationKind
{
    /// <summary>
    /// No member is zero, so a relation kind left unset matches none. Numbers are grouped: 1–5
    /// partners, 10–14 parent-like, 20–25 other family, 99 other. Add new kinds within their group.
    /// </summary>
    [Display(Name = "Spouse")]              Spouse = 1,
    [Display(Name = "Registered partner")]  RegisteredPartner = 2,
    [Display(Name = "Partner (living together)")] Partner = 3,
    [Display(Name = "Former spouse")]       FormerSpouse = 4,
    [Display(Name = "Former partner")]      FormerPartner = 5,
    [Display(Name = "Parent of")]           ParentOf = 10,
    [Display(Name = "Step-parent of")]      StepParentOf = 11,
    [Display(Name = "Foster parent of")]    FosterParentOf = 12,
    [Display(Name = "Grandparent of")]      GrandparentOf = 13,
    [Display(Name = "Guardian of")]         GuardianOf = 14,
    [Display(Name = "Brother or sister")]   Sibling = 20,
    [Display(Name = "Half-brother or half-sister")] HalfSibling = 21,
    [Display(Name = "Uncle or aunt of")]    UncleOrAuntOf = 22,
    [Display(Name = "Cousin")]              Cousin = 23,
    [Display(Name = "Brother- or sister-in-law")] InLawSibling = 24,
    [Display(Name = "Parent-in-law of")]    ParentInLawOf = 25,
    [Display(Name = "Other")]               Other = 99,
}
