using CustomerPortal.Data;

namespace CustomerPortal.Services.DocumentRequests;

/// <summary>What a campaign creation left behind: the record itself, and what was let alone.</summary>
public record CampaignResult(DocumentRequestCampaign Campaign, int Created, int Skipped, int NoAddress = 0);
