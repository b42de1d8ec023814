using CustomerPortal.Data;

namespace CustomerPortal.Services.Companies;

/// <summary>
/// The example structures a company's drawing can start from: dashed boxes around the company,
/// each to be filled with an existing or a new person or company.
/// </summary>
public static class StructureTemplates
{
    /// <summary>
    /// The draft for <paramref name="template"/> around the company under <paramref name="anchorKey"/>.
    /// A company that is itself a holding gets its operating company drawn below it.
    /// </summary>
    public static StructureDraft Build(StructureTemplate template, string anchorKey, string anchorName,
        LegalForm form, StructureKind kind)
    {
        var draft = new StructureDraft { Started = true };
        var owner = new DraftBox("owner", true, "Shareholder");
        switch (template)
        {
            case StructureTemplate.Alone:
                draft.Boxes.Add(owner);
                draft.Links.Add(new DraftLink(StructureKeys.Draft(owner.Key), anchorKey, CompanyRole.Shareholder, 100m));
                break;
            case StructureTemplate.HoldingOperating:
            case StructureTemplate.StakHoldingOperating:
                string top;
                if (kind == StructureKind.Holding)
                {
                    var operating = new DraftBox("operating", false, "Operating company", LegalForm.PrivateLimitedCompany, StructureKind.OperatingCompany);
                    draft.Boxes.Add(operating);
                    draft.Links.Add(new DraftLink(anchorKey, StructureKeys.Draft(operating.Key), CompanyRole.Shareholder, 100m));
                    top = anchorKey;
                }
                else
                {
                    var holding = new DraftBox("holding", false, "Holding", LegalForm.PrivateLimitedCompany, StructureKind.Holding);
                    draft.Boxes.Add(holding);
                    draft.Links.Add(new DraftLink(StructureKeys.Draft(holding.Key), anchorKey, CompanyRole.Shareholder, 100m));
                    top = StructureKeys.Draft(holding.Key);
                }
                if (template == StructureTemplate.StakHoldingOperating)
                {
                    var stak = new DraftBox("stak", false, "STAK", LegalForm.StichtingAdministratiekantoor, StructureKind.Stak);
                    draft.Boxes.Add(stak);
                    draft.Links.Add(new DraftLink(StructureKeys.Draft(stak.Key), top, CompanyRole.Shareholder, 100m));
                    draft.Boxes.Add(owner);
                    draft.Links.Add(new DraftLink(StructureKeys.Draft(owner.Key), StructureKeys.Draft(stak.Key), CompanyRole.Director, null));
                }
                else
                {
                    draft.Boxes.Add(owner);
                    draft.Links.Add(new DraftLink(StructureKeys.Draft(owner.Key), top, CompanyRole.Shareholder, 100m));
                }
                break;
        }
        return draft;
    }
}
