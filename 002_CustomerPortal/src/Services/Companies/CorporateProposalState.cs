/*
 * The four states a corporate proposal can be in: Open, Check, Done, Info.
 */
namespace CustomerPortal.Services.Companies;

public enum CorporateProposalState
{
    Open,
    Check,
    Done,
    Info,
}
