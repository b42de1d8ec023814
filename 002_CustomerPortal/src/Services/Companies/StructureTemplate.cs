/*
 * Structure templates numbered from one, so a zero value matches none of them.
 */
namespace CustomerPortal.Services.Companies;

public enum StructureTemplate
{
    HoldingOperating = 1,
    StakHoldingOperating = 2,
    Alone = 3,
    Custom = 4,
}
