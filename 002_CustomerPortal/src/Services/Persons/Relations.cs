using CustomerPortal.Data;

namespace CustomerPortal.Services.Persons;

/// <summary>What person relationship kinds mean, and how to mirror a stored one.
/// <see cref="Inverse"/> names a relation as seen from the other side ("Child of" for a stored
/// "Parent of"); kinds without an entry read the same both ways. Pure, so the rule that keeps an
/// ancestry relation from closing a loop is testable on its own.</summary>
public static class Relations
{
    /// <summary>
    /// Keyed by kind, not label; the mirrored label is plain text, so a mirrored relation cannot be
    /// mirrored again.
    /// </summary>
    private static readonly Dictionary<RelationKind, string> Inverse = new()
    {
        [RelationKind.ParentOf] = "Child of",
        [RelationKind.StepParentOf] = "Stepchild of",
        [RelationKind.FosterParentOf] = "Foster child of",
        [RelationKind.GrandparentOf] = "Grandchild of",
        [RelationKind.GuardianOf] = "Ward of",
        [RelationKind.UncleOrAuntOf] = "Nephew or niece of",
        [RelationKind.ParentInLawOf] = "Child-in-law of",
    };

    /// <summary>The male and female wording of a relation label, looked up by the label itself.</summary>
    private static readonly Dictionary<string, (string Male, string Female)> Gendered = new()
    {
        ["Spouse"] = ("Husband of", "Wife of"),
        ["Former spouse"] = ("Former husband of", "Former wife of"),
        ["Parent of"] = ("Father of", "Mother of"),
        ["Step-parent of"] = ("Stepfather of", "Stepmother of"),
        ["Foster parent of"] = ("Foster father of", "Foster mother of"),
        ["Grandparent of"] = ("Grandfather of", "Grandmother of"),
        ["Brother or sister"] = ("Brother of", "Sister of"),
        ["Half-brother or half-sister"] = ("Half-brother of", "Half-sister of"),
        ["Uncle or aunt of"] = ("Uncle of", "Aunt of"),
        ["Brother- or sister-in-law"] = ("Brother-in-law of", "Sister-in-law of"),
        ["Parent-in-law of"] = ("Father-in-law of", "Mother-in-law of"),
        ["Child of"] = ("Son of", "Daughter of"),
        ["Stepchild of"] = ("Stepson of", "Stepdaughter of"),
        ["Foster child of"] = ("Foster son of", "Foster daughter of"),
        ["Grandchild of"] = ("Grandson of", "Granddaughter of"),
        ["Nephew or niece of"] = ("Nephew of", "Niece of"),
        ["Child-in-law of"] = ("Son-in-law of", "Daughter-in-law of"),
    };

    /// <summary>Kinds that orient down the ancestry tree, parent over child.</summary>
    public static bool IsAncestry(RelationKind kind) => kind is RelationKind.ParentOf or RelationKind.StepParentOf
        or RelationKind.FosterParentOf or RelationKind.GrandparentOf;

    /// <summary>Kinds whose label reads differently from the other side; the inverse of each is
    /// <see cref="Inverse"/>.</summary>
    public static bool IsDirected(RelationKind kind) => Inverse.ContainsKey(kind);

    /// <summary>The label of a relation, read from its first person or, mirrored, from the
    /// related one.</summary>
    public static string Label(RelationKind kind, bool fromFirstPerson) =>
        !fromFirstPerson && Inverse.TryGetValue(kind, out var inverse) ? inverse : EnumNames.Name(kind);

    /// <summary>The label of a relation in the wording of the subject's gender, where it has one.</summary>
    public static string Label(RelationKind kind, bool fromFirstPerson, Gender subject)
    {
        // Gendered wording is looked up by the finished label, so a kind whose display name
        // differs from the key here stays neutral.
        var label = Label(kind, fromFirstPerson);
        // The default gender means unknown and keeps the neutral label; any gender other than Male
        // takes the female wording.
        if (subject != default && Gendered.TryGetValue(label, out var gendered))
            return subject == Gender.Male ? gendered.Male : gendered.Female;
        return label;
    }

    /// <summary>The date a relation is attributed from when the operator gives none: when it
    /// became true, not when somebody typed it in. For siblings, half-siblings and cousins it is
    /// the younger of the two births, and a person with no recorded date cannot be defaulted to,
    /// which is why the parameters are nullable. Parent, grandparent and uncle or aunt relations
    /// take the related person's own birth date. Every other kind stays null.</summary>
    public static DateOnly? DefaultSince(RelationKind kind, DateOnly? personBorn, DateOnly? relatedBorn) => kind switch
    {
        RelationKind.Sibling or RelationKind.HalfSibling or RelationKind.Cousin
            => personBorn is { } a && relatedBorn is { } b ? (a > b ? a : b) : null,
        RelationKind.ParentOf or RelationKind.GrandparentOf or RelationKind.UncleOrAuntOf => relatedBorn,
        _ => null,
    };

    /// <summary>
    /// Names which person DefaultSince takes the date from, so it must list the same kinds as
    /// DefaultSince.
    /// </summary>
    public static string? DefaultSinceRule(RelationKind kind) => kind switch
    {
        RelationKind.Sibling or RelationKind.HalfSibling or RelationKind.Cousin => "youngest",
        RelationKind.ParentOf or RelationKind.GrandparentOf or RelationKind.UncleOrAuntOf => "related",
        _ => null,
    };

    /// <summary>Only a couple can be fiscal partners: marriage, civil union or a life
    /// partnership.</summary>
    public static bool CanBeFiscalPartner(RelationKind kind) => FiscalPartnerKinds.Contains(kind);

    /// <summary>The kinds <see cref="CanBeFiscalPartner"/> admits, for database queries.</summary>
    public static readonly RelationKind[] FiscalPartnerKinds =
        [RelationKind.Spouse, RelationKind.RegisteredPartner, RelationKind.Partner];

    /// <summary>A couple for the generation layout, kept on one level.</summary>
    private static bool IsCouple(RelationKind kind) => kind is RelationKind.Spouse
        or RelationKind.FormerSpouse or RelationKind.RegisteredPartner
        or RelationKind.Partner or RelationKind.FormerPartner;

    /// <summary>How many generations a kind carries: a child is one generation below, a
    /// grandparent two. The ranks the tree is laid out in.</summary>
    private static readonly Dictionary<RelationKind, int> GenerationsUp = new()
    {
        [RelationKind.ParentOf] = 1,
        [RelationKind.StepParentOf] = 1,
        [RelationKind.FosterParentOf] = 1,
        [RelationKind.ParentInLawOf] = 1,
        [RelationKind.UncleOrAuntOf] = 1,
        [RelationKind.GrandparentOf] = 2,
    };

    /// <summary>The generation position of each person of the tree, counted down from zero at
    /// the top: a related person sits at least as many levels below the relation's person as the
    /// kind carries, and a couple shares one level. The passes only raise a level and stop once a
    /// full pass changes nothing, or after one pass per person; levels are capped at 10.</summary>
    public static Dictionary<Guid, int> Generations(IReadOnlyCollection<Guid> persons, IReadOnlyCollection<PersonRelation> relations)
    {
        // Every person starts at zero; levels are only ever raised, so the result depends on
        // reaching a fixed point.
        var level = persons.ToDictionary(p => p, _ => 0);
        // Relations to people outside the tree are dropped, so the level lookups below never miss
        // a key.
        var edges = relations.Where(r => level.ContainsKey(r.PersonId) && level.ContainsKey(r.RelatedPersonId)).ToList();
        // A loop would never settle; this bound keeps a malformed pair from hanging the request.
        for (var pass = 0; pass < persons.Count + 2; pass++)
        {
            // Stays false only when no level moved in a whole pass, which ends the loop early.
            var raised = false;
            foreach (var relation in edges)
            {
                // A kind with a generation count pushes the related person down; any other kind is
                // a couple or is ignored.
                if (GenerationsUp.TryGetValue(relation.Kind, out var up))
                {
                    // Raises only, never lowers: a child of parents at levels 0 and 2 ends at 3.
                    if (level[relation.RelatedPersonId] < level[relation.PersonId] + up)
                    {
                        level[relation.RelatedPersonId] = level[relation.PersonId] + up;
                        raised = true;
                    }
                }
                else if (IsCouple(relation.Kind) && level[relation.PersonId] != level[relation.RelatedPersonId])
                {
                    // The couple meets at the lower of the two positions, so neither partner moves
                    // up past a parent.
                    var couple = Math.Max(level[relation.PersonId], level[relation.RelatedPersonId]);
                    level[relation.PersonId] = level[relation.RelatedPersonId] = couple;
                    // Counted as a change so a later relation that depends on the moved partner is
                    // revisited next pass.
                    raised = true;
                }
            }
            if (!raised) break;
        }
        // Shifts so the highest person sits at zero; an empty tree has no minimum, hence the
        // guard.
        var top = level.Count == 0 ? 0 : level.Values.Min();
        // Levels 0, 3 and 14 become 0, 3 and 10 after the shift and the cap.
        return level.ToDictionary(kv => kv.Key, kv => Math.Min(kv.Value - top, 10));
    }

    /// <summary>Whether adding "<paramref name="ancestor"/> is an ancestor of <paramref name="descendant"/>"
    /// would close a circle in the family tree, given what the saved ancestry links already
    /// make true.</summary>
    public static bool WouldLoop(Guid ancestor, Guid descendant, IEnumerable<(Guid Parent, Guid Child)> ancestry)
    {
        // A person as their own ancestor is a loop of length one.
        if (ancestor == descendant) return true;
        // A lookup returns an empty sequence for a parent with no children, so leaves need no
        // check.
        var childrenOf = ancestry.ToLookup(edge => edge.Parent, edge => edge.Child);
        // Searches downward from the proposed descendant; reaching the proposed ancestor means the
        // new link closes a circle.
        var reached = new HashSet<Guid> { descendant };
        var frontier = new Queue<Guid>([descendant]);
        while (frontier.TryDequeue(out var current))
        {
            foreach (var child in childrenOf[current])
            {
                if (child == ancestor) return true;
                // The visited set keeps an already looping saved tree from making the search run
                // forever.
                if (reached.Add(child)) frontier.Enqueue(child);
            }
        }
        return false;
    }
}
