namespace CustomerPortal.Services.BulkIntake;

/// <summary>
/// Fortschritt des Erfassungs-Assistenten.
/// </summary>
public sealed record BulkWizardProgress(
    bool CompanyDone,
    int PersonsOpen,
    int OwnersOpen,
    int Doubt,
    int Unapproved,
    bool Finished,
    /// <summary>Offene Fragen zu Eigentümern und zur Firma.</summary>
    int QuestionsOpen = 0)
{
    /// <summary>
    /// Persons count as done whenever nothing is open, including when there are no persons at all.
    /// A negative count would leave the step undone.
    /// </summary>
    public bool PersonsDone => PersonsOpen == 0;
    /// <summary>
    /// Owners depend on the company and persons steps as well. This keeps the step unticked until
    /// everything before it is done, and it also gates QuestionsDone and ReadyToFinish.
    /// </summary>
    public bool OwnersDone  => CompanyDone && PersonsDone && OwnersOpen == 0;
    /// <summary>
    /// This step is independent of earlier steps. With no company, zero open persons and no
    /// documents, Done is 2 while Current is still 1.
    /// </summary>
    public bool DocumentsDone => Doubt == 0 && Unapproved == 0;

    /// <summary>
    /// Fragen gelten erst als erledigt, wenn die Eigentümer fertig sind und keine
    /// Frage mehr offen ist – oder wenn die Erfassung abgeschlossen ist.
    /// </summary>
    public bool QuestionsDone => Finished || (OwnersDone && QuestionsOpen == 0);

    /// <summary>
    /// Was abgehakt sein muss, bevor die Erfassung abgeschlossen werden kann.
    /// Offene Fragen fehlen absichtlich.
    /// </summary>
    public bool ReadyToFinish => CompanyDone && OwnersDone && DocumentsDone;

    /// <summary>Erledigte Schritte – für die Anzeige „x von 6 erledigt".</summary>
    public int Done =>
        (CompanyDone ? 1 : 0) + (PersonsDone ? 1 : 0) + (OwnersDone ? 1 : 0) + (DocumentsDone ? 1 : 0)
        + (QuestionsDone ? 1 : 0) + (Finished ? 1 : 0);

    /// <summary>
    /// Der Schritt, an dem man als Nächstes arbeiten sollte; fertige Erfassungen nennen den letzten.
    /// Offene Fragen rücken auf 5 – vor den Abschluss.
    /// </summary>
    public int Current =>
        Finished           ? 6 :
        !CompanyDone       ? 1 :
        !PersonsDone       ? 2 :
        !OwnersDone        ? 3 :
        !DocumentsDone     ? 4 :
        !QuestionsDone     ? 5 :
                             6;
}
