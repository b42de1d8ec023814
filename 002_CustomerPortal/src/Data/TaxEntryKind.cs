namespace CustomerPortal.Data;

/// <summary>
/// What an <see cref="AnnualFilingEntry"/> row is. Extraction-derived rows are the reading-derived
/// state of a (form, box): replaced on every read. Override and Manual are advisor-decided values:
/// never replaced by a read. ExcludeDocument is a decision the staff made about a misclassified
/// document. Result marks the calculated case result (bedrag te betalen / terug te ontvangen / aangifte
/// langer gesloten of gedeeltelijke uitstel) that the calculation recalculates on every aangifte build.
/// AllowanceFact is the advisor's fact about an allowance (a mantelzorg activation), no amount.
/// </summary>
public enum TaxEntryKind
{
    /// <summary>Value typed by staff in the Calculation box (RecognitionKind.Override) — sticky.</summary>
    Override = 0,

    /// <summary>Value entered by staff for a data point that was never read from a document (Manual provenance) — sticky.</summary>
    Manual = 1,

    /// <summary>The section round-trip removed this document from its class (staff decision) — the document is never read.</summary>
    ExcludeDocument = 2,

    /// <summary>Reading-derived: a year total that was split between two families (Box 3 aangifte / schijf split), re-derived on every read.</summary>
    Box3Split = 3,

    /// <summary>Reading-derived: a child-detail slot (WEA 5.4 / StBIL 12.17 / JAN 5.7 child number) whose husband's worksheet is not supplied. Re-derived on every read.</summary>
    ChildNoUsufruct = 4,

    /// <summary>Calculated: the case result, recalculated on every calculation/aangifte build (never sticky).</summary>
    Result = 5,

    /// <summary>Reading- or advisor-derived entrepreneur/milieu fact for the mantelzorg investment allowance.</summary>
    Entrepreneur = 6,

    /// <summary>Advisor-decided allowance fact (mantelzorg activation), no amount; sticky.</summary>
    AllowanceFact = 7,

    /// <summary>Advisor-entered business result (profit) of a company for the year, with its source as label:
    /// the row the page's result form stores as <see cref="Result"/>.</summary>
    BusinessResult = Result,
}
