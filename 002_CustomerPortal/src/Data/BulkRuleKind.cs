namespace CustomerPortal.Data;

/// <summary>
/// What a spelling rule was taught about — who sends the documents, which document type an inbox is,
/// whose name a document carries, which variant belongs to a title, or a distinctive wording.
/// </summary>
public enum BulkRuleKind
{
    /// <summary>The subject is a sender address (the rule is about who sends).</summary>
    Sender = 0,

    /// <summary>The subject is a document-type name (the rule is about what kind of document).</summary>
    DocumentType = 1,

    /// <summary>The subject is a person name in the text of the documents (the rule is about whose name it is —
    /// when that name is also a sender address of a known spouse, the name's document-type rule decides).</summary>
    Person = 2,

    /// <summary>The subject is an abbreviated variant (the rule is about what the variant stands for —
    /// the document-type name itself, or the more specific title of one inbox).</summary>
    Variant = 3,

    /// <summary>The subject is a distinctive wording taken from a document's text (a phrase such as
    /// "Polisblad Vermogensopbouw"): whose taught name it carries decides whose document it is.</summary>
    Keywords = 4,
}
