using System.Text.Json;
using System.Text.Json.Serialization;

namespace CustomerPortal.Services.Wwft;

/// <summary>
/// The decision exactly as it stood when someone clicked approve.
///
/// This is the answer to "on what day had we actually verified the
/// representative's authority, and who did we ask" — read it straight off the
/// record instead of hoping someone kept a PDF of Mastiff's response.
///
/// <para>DELIBERATELY NOT HASHED. Committing the same decision twice should
/// report the same hash — that is the whole point of hashing it — but only if
/// the JSON is fully deterministic: same field order, same enum strings, same
/// date formatting, forever. That is true today and then somebody adds a field
/// and every historical file drifts. So this stays what it is: evidence, frozen
/// at the moment of approval, good in court. The screening HASH covers the
/// screening lists, which are the moving part that actually needs pinning.</para>
///
/// <para>Built directly from the file rather than through the payload. A
/// payload is the input to a decision, this is the record of one; they are the
/// same fields today and they will not be next quarter. Routing the snapshot
/// through <c>ToPayload()</c> would mean a silent change of input shows up,
/// uninvited, as a change in both the decision replay and the evidence file at
/// once. Lives as <c>wwft/.snapshot.json</c>: dotfile, so another container
/// version's reconciliation never reads it as a question file and quarantines
/// it — which is what a cabinet-search entry must not be.</para>
/// </summary>
public class WwftSnapshot
{
    public string? Regime { get; set; }
    public string? LegalBasis { get; set; }
    public SnapshotApproval? SeniorApproval { get; set; }
    public SnapshotCompany? Company { get; set; }
    public string? Risk { get; set; }
    /// <summary>
    /// Initialized empty so that JSON without this property still yields an empty list to iterate.
    /// An explicit JSON null would still overwrite it with null.
    /// </summary>
    public List<string> RiskReasons { get; set; } = new();
    public string? Suggested { get; set; }
    /// <summary>
    /// Kept as its own field next to Suggested and Risk, so the record shows both what was proposed
    /// and what was set instead.
    /// </summary>
    public string? Override { get; set; }
    /// <summary>
    /// The stated reason that goes with Override. It is null when there was no override.
    /// </summary>
    public string? RiskOverrideReason { get; set; }
    public SnapshotClient? Client { get; set; }
    public SnapshotRepresentative? Representative { get; set; }
    public List<SnapshotUbo> Ubos { get; set; } = new();
    /// <summary>
    /// Absent in stored JSON means false, which is the same as an explicit "not confirmed".
    /// </summary>
    public bool UbosConfirmed { get; set; }
    public SnapshotUboRegister? UboRegister { get; set; }
    public string? Purpose { get; set; }
    public string? SourceOfFunds { get; set; }
    public List<string> HighRiskCountries { get; set; } = new();
    /// <summary>
    /// DateOnly values round-trip through System.Text.Json as "yyyy-MM-dd", for example
    /// "2024-03-01", with no time or offset attached.
    /// </summary>
    public DateOnly? HighRiskCountriesCheckedOn { get; set; }
    /// <summary>
    /// Nullable on purpose, unlike the other flags. Null means the file says nothing about whether
    /// a list was loaded, and that stays distinct from an explicit false.
    /// </summary>
    public bool? SanctionsListLoaded { get; set; }
    /// <summary>
    /// The only list here with no initializer. Null means "not recorded", while an empty list means
    /// "recorded, and no lists were used". Code that enumerates this list must handle null first.
    /// </summary>
    public List<string>? SanctionsLists { get; set; }
    public List<SnapshotPerson> People { get; set; } = new();
    public List<SnapshotHit> Sanctions { get; set; } = new();
    public string? Notes { get; set; }
    public List<SnapshotVerification> Verifications { get; set; } = new();
    /// <summary>Null for a file committed before the questionnaire existed —
    ///  an old approval is not retro-judged against a questionnaire that was
    ///  not yet in the product.</summary>
    public SnapshotQuestionnaire? Questionnaire { get; set; }
    /// <summary>Null for a decision committed before the drawing existed.
    ///  An old approval is not retro-judged against a drawing that was not
    ///  yet in the product — same reasoning as the questionnaire above.</summary>
    public SnapshotStructure? Structure { get; set; }

    // ── company ──────────────────────────────────
    /// <summary>May be null, deliberately. When company
    /// verification is off there is no register extract and
    /// nothing populates this; a null here reads as "no
    /// extract on file" and the consumer's fallback block —
    /// which already renders null as an empty string and
    /// writes the literal text "null" for a missing nominee
    /// declaration — keeps working unchanged. Semantics are
    /// the same as <see cref="SnapshotVerification"/>'s
    /// <c>NameMatched</c> and <c>ClientVerifiedOn</c>:
    /// nothing performed → nothing recorded, and absence is
    /// honest where a false reads as evidence.</summary>
    public class SnapshotCompany
    {
        public string? DisplayName { get; set; }
        public string? LegalName { get; set; }
        public string? LegalForm { get; set; }
        public string? KvkNumber { get; set; }
        public string? Country { get; set; }
        public string? Rsin { get; set; }
        public string? RegisteredOffice { get; set; }
        public string? Lei { get; set; }
        public string? PrincipalPlaceOfBusiness { get; set; }
        /// <summary>
        /// A tri-state flag. True or false is a recorded declaration, while null is no declaration
        /// at all.
        /// </summary>
        public bool? Nominees { get; set; }
        public string? NomineeNote { get; set; }
    }

    // ── approval + client ────────────────────────
    public class SnapshotApproval
    {
        /// <summary>
        /// A calendar day without a time. Pair it with By to know who approved and on which day.
        /// </summary>
        public DateOnly? On { get; set; }
        public string? By { get; set; }
    }

    public class SnapshotClient
    {
        public string? Method { get; set; }
        /// <summary>
        /// A day only. Anything that has to order events within a day uses the DateTimeOffset
        /// fields elsewhere in the snapshot.
        /// </summary>
        public DateOnly? ClientVerifiedOn { get; set; }
        public string? ClientVerificationNote { get; set; }
    }
    public class SnapshotRepresentative
    {
        public string? Name { get; set; }
        /// <summary>
        /// Non-nullable flags load as false when the property is absent from older JSON. Here,
        /// false covers both "checked and not verified" and "not recorded".
        /// </summary>
        public bool   Verified { get; set; }
        /// <summary>
        /// Same load rule as Verified: absent means false, with no separate state for "never
        /// recorded".
        /// </summary>
        public bool   AuthorityChecked { get; set; }
        /// <summary>Whether the form was built by ConfirmRepresentative,
        ///  not chosen by the reviewer. Load-bearing: confirming from the
        ///  register under an n8n row MOVES the link to our row (0035's
        ///  own-row rule) while leaving PartyKey behind, and a saved
        ///  form carrying that stale key fails CheckRepresentative's
        ///  PartyKey-first lookup — decisions that had just succeeded
        ///  would start failing (review, 2026-05-18). So the page sends
        ///  PartyId instead and this flag tells the service it may
        ///  resolve by email.</summary>
        public bool   AutoFilled { get; set; }
        /// <summary>WHEN the representative was confirmed — a flag says a
        ///  representative was confirmed, the timestamp says when, and
        ///  that timestamp is what an evidence dossier is judged by
        ///  (review, 2026-07-18). DateTimeOffset, not DateOnly: a day is
        ///  too coarse to tell a same-day confirmation from one done
        ///  last night. Null when nobody was confirmed.</summary>
        public DateTimeOffset? ConfirmedAt { get; set; }
        /// <summary>Who confirmed — WHO+WHEN is one fact, and a dossier
        ///  needs both; reading UpdatedBy over here would be wrong the
        ///  moment anything else edits the row. Null when unconfirmed.
        ///  Pinned at commit time all the same, because this snapshot
        ///  records the decision as it stood AT approval and nothing
        ///  about it may change afterwards (review, 2026-07-18).</summary>
        public string? ConfirmedBy { get; set; }
    }

    public class SnapshotUbo
    {
        public string? Name { get; set; }
        /// <summary>
        /// Null means no stake was recorded, which is different from 0%. A pseudo-UBO (IsPseudo)
        /// may legitimately carry no percentage.
        /// </summary>
        public decimal? Percent { get; set; }
        public string? Reason { get; set; }
        public bool IsPseudo { get; set; }
        /// <summary>How we know the ownership stake, when we did not
        ///  take the structure from the applicant's own questionnaire:
        ///  S = shareholders' register, P = partnership agreement,
        ///  A = annual accounts. Null where the applicant typed the
        ///  structure in themselves — that is not a verification and
        ///  claims none.</summary>
        public string? Basis { get; set; }
        /// <summary>"Not verifiable from these documents" — the basis
        ///  was taken and nothing said what anyone holds. Distinct from
        ///  PseudoUboBasis (control without ownership), which is what a
        ///  pseudo-UBO IS; this is ownership we checked and could not
        ///  place. Approving over it was permitted, end to end, while
        ///  the risk matrix scored it a green route to Low — and an
        ///  unverifiable person is subject CDD turns on with no path
        ///  (2026-07-16 review, finding 2).</summary>
        public bool ShareUnknown { get; set; }
    }


    public class SnapshotUboRegister
    {
        public DateOnly? CheckedOn { get; set; }
        /// <summary>
        /// Absent in older files means false. Null is not available to mean "register not checked";
        /// CheckedOn carries that instead.
        /// </summary>
        public bool Discrepancy { get; set; }
        public string? Note { get; set; }
        /// <summary>
        /// Nullable so a discrepancy that was found but not yet reported keeps ReportedOn null,
        /// rather than showing an invented date.
        /// </summary>
        public DateOnly? ReportedOn { get; set; }
    }

    // ── people ───────────────────────────────────
    /// <summary>A person's roles are a set, not one slot: the
    /// same human commonly holds several at once and a single
    /// Role could only ever record one of them — quietly
    /// behind an exclusion that had no right to exist.</summary>
    public class SnapshotPerson
    {
        public string? Name { get; set; }
        /// <summary>
        /// Initialized empty so that a person loaded without roles enumerates as having none,
        /// rather than hitting a null.
        /// </summary>
        public List<string> Roles { get; set; } = new();
        public DateOnly? DateOfBirth { get; set; }
        public string? PlaceOfBirth { get; set; }
        public string? Nationalities { get; set; }
        public string? Address { get; set; }
        /// <summary>
        /// Starts empty for the same reason as Roles. A person with no documents on file is an
        /// empty list.
        /// </summary>
        public List<SnapshotIdDocument> IdDocuments { get; set; } = new();
        /// <summary>
        /// Nullable for the same reason as SnapshotUbo.Percent: an unrecorded share and a 0% share
        /// must stay distinguishable.
        /// </summary>
        public decimal? Share { get; set; }
        public bool Ubo { get; set; }
        public string? Pep { get; set; }
        public DateOnly? PepCheckedOn { get; set; }
        public string? PepNote { get; set; }
        public string? Identity { get; set; }
        public DateOnly? IdentityVerifiedOn { get; set; }
    }

    public class SnapshotIdDocument
    {
        public string? Kind { get; set; }
        public string? Country { get; set; }
        public DateOnly? Expiry { get; set; }
        /// <summary>Last four of a number, never the whole of it in evidence
        ///  meant to be shared like this.</summary>
        public string? Last4 { get; set; }
    }

    // ── screening + verification ─────────────────
    public class SnapshotHit
    {
        public string? SubjectName { get; set; }
        public string? ListName { get; set; }
        public string? ListSource { get; set; }
        /// <summary>
        /// A plain int, so a hit stored without a score loads as 0. That looks exactly like a real
        /// score of zero.
        /// </summary>
        public int Score { get; set; }
        public string? Status { get; set; }
        public string? ReviewNote { get; set; }
        /// <summary>Hit reviewer + timestamp, snapshotted so dossiers that
        ///  reference the hit still reconstruct who dismissed it and when
        ///  even after RetireHitsBelowFloor (which nulls ReviewedByUserId —
        ///  that's by design, per the named-individual ruling).</summary>
        public string? ReviewedByName { get; set; }
        /// <summary>
        /// Written together with ReviewedByName as one who-and-when fact. A hit with a reviewer
        /// name but no time, or the reverse, was stored that way and is not completed on load.
        /// </summary>
        public DateTimeOffset? ReviewedAt { get; set; }
    }

    public class SnapshotVerification
    {
        public string? Provider { get; set; }
        /// <summary>
        /// Recorded alongside Provider so that evidence from a simulated check can never be read as
        /// a live one after the fact.
        /// </summary>
        public bool Simulated { get; set; }
        public string? VerifiedName { get; set; }
        public DateOnly? DateOfBirth { get; set; }
        /// <summary>
        /// Not nullable, so a stored verification without this property loads as
        /// default(DateTimeOffset), 0001-01-01T00:00:00+00:00, rather than null. A reader that has
        /// to tell "no timestamp" from a real one can only do so by comparing against that default
        /// value.
        /// </summary>
        public DateTimeOffset VerifiedAt { get; set; }
        /// <summary>
        /// Stored as received, for tracing the check back with the provider. Null is possible when
        /// nothing was returned.
        /// </summary>
        public string? TransactionId { get; set; }
        /// <summary>Defaults false and is written false: the live path never
        /// matches the returned name to the declared one, so it does not consult
        /// the supplied date of birth either — TryAcceptResult accepts on
        /// PersonFound alone — and persists no adequacy decision. Recording an
        /// unperformed match as "matched" would be a false dossier entry. The
        /// fakeid name-gate lineage helpers are the retained match one-liner
        /// (dormant against the live product, exercised only by their own test);
        /// a future mode that genuinely matches names wires its own decision and
        /// sets this true.</summary>
        public bool NameMatched { get; set; } = false;
    }

    // ── questionnaire ────────────────────────────
    /// <summary>What the applicant said about intent, funds and PEPs — and what
    ///  the reviewer agreed they said. Kept as evidence: the statements are when
    ///  we asked and what we were told, the acceptance is when someone checked
    ///  the declaration rather than assuming it.</summary>
    public class SnapshotQuestionnaire
    {
        public string? Status { get; set; }
        public DateTimeOffset? CreatedAt { get; set; }
        public DateTimeOffset? SubmittedAt { get; set; }
        public string? SubmittedByName { get; set; }
        public string? Purpose { get; set; }
        /// <summary>
        /// Tri-state: true, false, or null for not answered. The null is not replaced by an assumed
        /// value.
        /// </summary>
        public bool? UbosCorrect { get; set; }
        public string? UboChanges { get; set; }
        public string? SourceOfFunds { get; set; }
        /// <summary>
        /// Empty when no PEP answers were stored. Each entry's Pep flag is itself nullable, so an
        /// unanswered question survives as null.
        /// </summary>
        public List<SnapshotPep> Peps { get; set; } = new();
        /// <summary>
        /// Set only once a reviewer accepted the declaration. Null with SubmittedAt set means
        /// submitted but not yet accepted.
        /// </summary>
        public DateTimeOffset? AcceptedAt { get; set; }
        public string? AcceptedByName { get; set; }
    }

    /// <summary>The ownership picture, frozen at the commit. The row's
    ///  own DELETE CASCADE still erases the boxes and lines when the
    ///  decision is revoked; the file is what remains afterwards, which
    ///  is what "save a snapshot" means here.</summary>
    public class SnapshotStructure
    {
        /// <summary>The person entered data but signed nothing, so
        ///  this drawing is not what the applicant declared
        ///  (StructureSubmission). Partial data cannot approve, so an
        ///  approved snapshot should never stamp Partial = true —
        ///  recorded anyway, so that invariant is a fact in the
        ///  evidence and not only a rule in the controller.</summary>
        public bool Partial { get; set; }
        /// <summary>
        /// Boxes and Lines together make up the drawing. A line is only meaningful if both of its
        /// keys appear among these boxes.
        /// </summary>
        public List<SnapshotBox> Boxes { get; set; } = new();
        public List<SnapshotLine> Lines { get; set; } = new();
    }

    public class SnapshotBox
    {
        /// <summary>Client-generated, unique within its structure —
        ///  the only handle a line's From/To have on it.</summary>
        public string Key { get; set; } = "";
        public string? Name { get; set; }
        public bool IsPerson { get; set; }
        public string? LegalForm { get; set; }
        /// <summary>Person | Entity | Fund: who the declarant said
        ///  this box is. Authoritative only when IsThisCompany is
        ///  false — the company's own box is keyed off the file, and
        ///  a declared Kind on it would have no right to be
        ///  evidence.</summary>
        public string? Kind { get; set; }
        public string? KvkNumber { get; set; }
        public bool IsUbo { get; set; }
        public string? UboLabel { get; set; }
        /// <summary>Derived from the structure's own CompanyKey, never
        ///  from a client flag — stamping it from LegalForm or a
        ///  Registered marker was the guessing this is meant to end.</summary>
        public bool IsThisCompany { get; set; }
    }

    public class SnapshotLine
    {
        /// <summary>
        /// Refers to a SnapshotBox.Key within the same structure. The default is an empty string,
        /// not null, so a line loaded without an endpoint compares as "" and matches no box unless
        /// a box key is itself empty.
        /// </summary>
        public string From { get; set; } = "";
        /// <summary>
        /// Same rule as From: it is matched against SnapshotBox.Key, and "" when absent.
        /// </summary>
        public string To { get; set; } = "";
        public string? Role { get; set; }
        /// <summary>
        /// Null means no percentage was drawn on this line, which is different from an explicit 0.
        /// </summary>
        public decimal? Percent { get; set; }
    }

    /// <summary>The answers as given, with their legend. A question the
    ///  applicant left blank is recorded as a blank, not inferred from the
    ///  absence of an answer somewhere else.</summary>
    public class SnapshotPep
    {
        public string? Name { get; set; }
        /// <summary>
        /// Null records a blank answer. Only true or false are answers the applicant actually gave.
        /// </summary>
        public bool? Pep { get; set; }
        public string? Detail { get; set; }
    }

    /// <summary>Used for committing, so it may not throw.</summary>
    public static WwftSnapshot Parse(string? json)
        => string.IsNullOrWhiteSpace(json)
            ? new WwftSnapshot()
            : JsonSerializer.Deserialize<WwftSnapshot>(json, WwftService.Json) ?? new WwftSnapshot();
}
