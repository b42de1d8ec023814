/*
 * Builds an onboarding checklist by loading the customer's company, the contact person and the
 * company's proposals, then appending board items labelled with a localized group heading.
 */
using CustomerPortal.Data;

namespace CustomerPortal.Services.Onboarding;

public partial class OnboardingService
{
    public async Task<List<OnboardingItem>> BuildChecklistAsync(
        ClientOnboarding o, bool includeDraft = false, CancellationToken ct = default)
    {
        var c = await _clients.GetCompanyAsync(o.CustomerId, ct);
        var items = new List<OnboardingItem>();

        // ── person fields ── these proposals are the portal's own lists, read in bulk
        var self = await _clients.GetPersonAsync(o.ContactPersonId!.Value, includeSensitive: true, ct: ct);
        // With no company, the proposal list is empty, so Field returns Missing unless known is
        // set.
        var all = c is null ? new List<PersonProposal>() : await _clients.GetProposalsAsync(c.Id, cancel: ct);
        var mine = all.Where(p => p.PersonId == self.Id).ToList();
        ChecklistState Field(string field, bool known = false)
        {
            // Only proposals with neither PersonId nor NewPersonKey count; an approved one, or
            // known set to true, gives Known.
            if (!known && !all.Any(p => p.Field == field && p.PersonId is null && p.NewPersonKey is null && p.Status == ProposalStatus.Approved))
            {
                // Any other non-rejected proposal gives Waiting; only rejected ones, or none, give
                // Missing.
                if (!all.Any(p => p.Field == field && p.PersonId is null && p.NewPersonKey is null
                        && p.Status != ProposalStatus.Rejected))
                    return ChecklistState.Missing;
                return ChecklistState.Waiting;
            }
            return ChecklistState.Known;
        }
        ChecklistState Waiting(string field)
        {
            return Field(field);
        }

        var board = (string)_strings["Onboarding_Check_Board"];
        // Each board part's code gets a "structure:" prefix, and its text key is resolved through
        // _strings.
        items.AddRange((await BuildBoardPartAsync(o, ct))
            .Select(n => new OnboardingItem("structure:" + n.Code, board, _strings[n.Text], n.State)));

        return items;
    }
}
