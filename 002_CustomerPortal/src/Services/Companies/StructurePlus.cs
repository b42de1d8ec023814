using CustomerPortal.Data;
using static CustomerPortal.Services.Companies.RuleHolder;

namespace CustomerPortal.Services.Companies;

/// <summary>What may be added where, drawn from the rules. Every answer comes
/// from LegalStructureRules for the holder asked about, so the menu decides
/// nothing of its own.</summary>
public static class StructurePlus
{
    /// <summary>Every legal form except the private individual.</summary>
    public static IEnumerable<LegalForm> CompanyForms =>
        Enum.GetValues<LegalForm>().Where(f => f != LegalForm.PrivateIndividual);

    /// <summary>Which holders may be placed above a target, and in which
    /// ownership roles: a natural person first, then every company form. Where
    /// the holder may also be director, that comes along as the extra role.</summary>
    public static List<PlusOption> Above(
        RuleTarget target,
        bool ownerTaken = false)
    {
        var list = new List<PlusOption>();

        // an eenmanszaak that has its owner takes no more
        if (ownerTaken && target.Form == LegalForm.SoleProprietorship)
            return list;

        // a natural person first, then every company form
        foreach (var h in new[] { Person("") }
            .Concat(CompanyForms.Select(f => new RuleHolder(false, f, ""))))
        {
            var allowed = LegalStructureRules.AllowedStructural(h, target);

            // ownership roles only; certificate holders only on a STAK
            var roles = allowed
                .Where(r => OwnerRoles.Contains(r)
                    && (r != CompanyRole.CertificateHolder || target.IsStak))
                .ToList();

            // A holder with no ownership role left is not offered at all, even if it may be
            // director.
            if (roles.Count > 0)
                list.Add(new PlusOption(h.IsPerson, h.Form, roles,
                    allowed.Contains(CompanyRole.Director) ? CompanyRole.Director : null));
        }

        return list;
    }

    /// <summary>The roles that count as ownership here.</summary>
    public static readonly IReadOnlyList<CompanyRole> OwnerRoles =
    [
        CompanyRole.Shareholder,
        CompanyRole.CertificateHolder,
        CompanyRole.Partner,
        CompanyRole.LimitedPartner,
        CompanyRole.Member,
        CompanyRole.Owner,
    ];

    /// <summary>Roles that hold a stake: shares, partnership or membership.</summary>
    public static readonly IReadOnlyList<CompanyRole> HoldingRoles =
    [
        CompanyRole.Shareholder,
        CompanyRole.Partner,
        CompanyRole.LimitedPartner,
        CompanyRole.Member,
    ];

    /// <summary>Which company forms a holder may hold below it, and in which ownership roles;
    /// the mirror of <see cref="Above"/>.</summary>
    public static List<PlusOption> Below(RuleHolder holder)
    {
        var list = new List<PlusOption>();
        foreach (var form in CompanyForms)
        {
            var target = new RuleTarget(form, "");
            var allowed = LegalStructureRules.AllowedStructural(holder, target);
            var roles = allowed
                .Where(r => OwnerRoles.Contains(r) && (r != CompanyRole.CertificateHolder || target.IsStak))
                .ToList();
            if (roles.Count > 0)
                list.Add(new PlusOption(false, form, roles,
                    allowed.Contains(CompanyRole.Director) ? CompanyRole.Director : null));
        }
        return list;
    }

    /// <summary>Whether the menu at <paramref name="spot"/> of <paramref name="box"/> offers a new
    /// person or company of <paramref name="form"/> in every one of <paramref name="roles"/>.</summary>
    public static bool Allows(PlusSpot spot, RuleTarget box, bool isPerson, LegalForm form,
        IReadOnlyCollection<CompanyRole> roles, bool ownerTaken)
    {
        bool Offers(PlusOption o) => o.IsPerson == isPerson && (isPerson || o.Form == form)
            && roles.All(r => o.Roles.Contains(r) || o.Also == r);
        return spot switch
        {
            PlusSpot.Above => Above(box, ownerTaken).Any(Offers),
            PlusSpot.Below => !isPerson && Below(new RuleHolder(false, box.Form, box.Name)).Any(Offers),
            PlusSpot.Side => isPerson && roles.All(Side(box, ownerTaken).Contains),
            _ => false,
        };
    }

    /// <summary>The roles from the target's checklist that a natural person may
    /// take on it; the owner of an eenmanszaak is left out once it has one.</summary>
    public static List<CompanyRole> Side(RuleTarget target, bool ownerTaken = false) =>
        LegalStructureRules.ChecklistRoles(target.Form, target.Kind)
            .Where(r => LegalStructureRules.Check(Person(""), target, r).Allowed)
            .Where(r => !(ownerTaken
                && target.Form == LegalForm.SoleProprietorship
                && r == CompanyRole.Owner))
            .ToList();
}

/// <summary>One holder that may be added above a box: a natural person or a
/// company form, the ownership roles it may take, and a further role it may
/// also hold.</summary>
public sealed record PlusOption(
    bool IsPerson,
    LegalForm Form,
    IReadOnlyList<CompanyRole> Roles,
    CompanyRole? Also = null);

/// <summary>A person suggested for a contact, with the text to show and an
/// e-mail address where one is known.</summary>
public sealed record ContactSuggestion(Guid PersonId, string Name, string Text, string? Email);
