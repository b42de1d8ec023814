using System.Text.Json;
using System.Text.Json.Nodes;

namespace CustomerPortal.Services.Recognition.KnowledgePacks;

/// <summary>Which parts, and from whose tickets, a pack sends.
///
/// The parts a customer does not need are the ones they would never work out from a label:
/// the way folders are reached, the address of the web service, the stored login behind a
/// report, the column that rewrites a chosen field. <see cref="Off"/> names the records
/// and columns among the taken parts that are harmful, deprecated, or reached by nothing
/// in the pack; the default names none, which is the whole pack as it stands.
///
/// <see cref="Senders"/> narrows a content part to the tickets a pack was built on. Every
/// record is its ticket's sender, so that is the filter; a record the source holds no
/// sender for is never held back by one. An empty filter sends everything, and a chosen
/// part is never sent empty for want of a sender: a customer who ticked a part expects to
/// find the page that does the job, and where no sender was picked that is every record.</summary>
public sealed record ExportChoice(bool Chosen,
    IReadOnlySet<string> Parts, IReadOnlySet<string> Senders, IReadOnlySet<string> Off)
{
    /// <summary>
    /// The default: nothing chosen and every set empty, so no part, sender or record is narrowed
    /// and the whole pack goes as it stands. Each field gets its own set, so the three never share
    /// one instance.
    /// </summary>
    public static readonly ExportChoice Everything = new(false, new HashSet<string>(),
        new HashSet<string>(), new HashSet<string>());
}

/// <summary>One sender across a pack's sources, with how many of the pack's records came
/// from it. <see cref="Key"/> identifies the sender.</summary>
public sealed record ExportSender(string Key, string Name, int Count, bool Selected);

/// <summary>A content part with how many of its records would be sent, and its senders:
/// the tick box beside each one for the customer to pick from. <see cref="WithoutSender"/>
/// is the share no ticket remembers, the reports and any column the find was the customer's
/// own to say where was, so uncertain it gave them no sender at all.</summary>
public sealed record ExportPartView(KnowledgePart Part, bool Selected, int Total, int Going,
    IReadOnlyList<ExportSender> Senders, int WithoutSender);

/// <summary>A ticket whose schema the portal will not accept: it names a column the picker
/// does not offer, so copying it would leave those rows where the copy cannot reach them.
/// A pack names the problem and offers the one way out, which is writing it again against
/// the columns that exist.</summary>
public sealed record ExportProblem(string ItemKey, KnowledgePart Part, string Label,
    string? Sender, IReadOnlyList<ScanHit> Hits);

/// <summary>What the source holds under a choice, and what of it would travel: every part
/// with its senders, the tickets the portal would refuse, how many records go and how many
/// reach past them, and the records as the packs for each part would carry them. The page
/// and the file read one plan, so they cannot disagree about the size of what is sent.</summary>
public sealed record ExportPlan(IReadOnlyList<ExportPartView> Parts,
    IReadOnlyList<ExportProblem> Problems, int ClientBound, int Dependent,
    IReadOnlyList<(string Part, IReadOnlyList<JsonObject> Records)> Records)
{
    /// <summary>
    /// Counted from the records that will actually be written rather than from the per-part views,
    /// so the figure the page shows is the size of the exported file. Summing over the part lists
    /// gives zero when no part is taken, and a part listed twice would be counted twice.
    /// </summary>
    public int Going => Records.Sum(r => r.Records.Count);
}
