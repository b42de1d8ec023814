/*
 * Holds the string names written to the activity log for person records, family units, relations
 * and in-laws. Each one is a compile-time constant, so callers embed the string value itself.
 * Changing a value changes what is logged, while renaming a constant does not. Person events use
 * the "person." prefix, except ImportedFromKvkExtract and KvkExtractSaved, which use "persons.".
 * Family, relation, in-law and fiscal partner events all share "family.".
 */
namespace CustomerPortal.Services.Persons;

/// <summary>
/// Activity log event names for person records, the family unit and its relations.
/// </summary>
public static class PersonEvents
{
    public const string PersonCreated = "person.created";
    public const string PersonUpdated = "person.updated";
    public const string PersonDeleted = "person.deleted";
    public const string PersonLinkedToAccount = "person.linked_to_account";
    public const string AccountLinkRejected = "person.account_link_rejected";
    public const string PersonUnlinkedFromAccount = "person.unlinked_from_account";
    public const string RoleAdded = "person.role_added";
    public const string RoleChanged = "person.role_changed";
    public const string RoleRemoved = "person.role_removed";
    public const string PrivateClientCreated = "person.private_client_created";
    /// <summary>
    /// This value uses the plural "persons." prefix, as KvkExtractSaved does, so a filter on
    /// "person." misses both of them.
    /// </summary>
    public const string ImportedFromKvkExtract = "persons.imported_from_kvk_extract";
    public const string PersonReplacedFromKvk = "person.replaced_from_kvk";
    public const string KvkExtractSaved = "persons.kvk_extract_saved";
    public const string PhotoChanged = "person.photo_changed";
    public const string PhotoRemoved = "person.photo_removed";
    public const string HiddenFromLists = "person.hidden_from_lists";
    public const string ShownInLists = "person.shown_in_lists";

    public const string NationalityFromParents = "person.nationality_from_parents";

    public const string FamilyCreated = "family.created";
    public const string FamilyUpdated = "family.updated";
    public const string FamilyDeleted = "family.deleted";
    public const string FamilyMemberAdded = "family.member_added";
    public const string FamilyMemberRemoved = "family.member_removed";

    /// <summary>
    /// Relation events share the "family." prefix with the family-unit events above, so one prefix
    /// filter returns both.
    /// </summary>
    public const string RelationAdded = "family.relation_added";
    public const string RelationRemoved = "family.relation_removed";
    public const string RelationFiscalUpdated = "family.relation_fiscal_updated";

    // In-laws
    public const string InLawAdded = "family.inlaw_added";
    public const string InLawUpdated = "family.inlaw_updated";
    public const string InLawRemoved = "family.inlaw_removed";
    public const string InLawHidden = "family.inlaw_hidden";

    /// <summary>
    /// Fiscal partner events are also filed under "family.", not under a prefix of their own.
    /// </summary>
    public const string FiscalPartnerChanged = "family.fiscal_partner_changed";
    public const string FiscalPartnerCheckNeeded = "family.fiscal_partner_check_needed";
}
