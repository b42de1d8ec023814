/*
 * Five kinds of structure fix: remove or add a link, change role, legal form, or percentage.
 */
namespace CustomerPortal.Services.Companies;

public enum StructureFixKind
{
    RemoveLink,
    ChangeRole,
    AddLink,
    ChangeLegalForm,
    SetPercent,
}
