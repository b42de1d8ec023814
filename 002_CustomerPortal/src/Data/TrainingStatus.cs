namespace CustomerPortal.Data;

/// <summary>
/// Where a training example stands. The loop holds at <see cref="Ready"/> until
/// a person presses "Handled"; <see cref="Failed"/> leaves the loop for good unless the advisor
/// retries the reading.
/// </summary>
public enum TrainingStatus
{
    /// <summary>Uploaded, waiting for the reader.</summary>
    Waiting = 0,

    /// <summary>The reader has it now (optimistic claim).</summary>
    Reading = 1,

    /// <summary>Read: type, year and rate of the preview are filled — waiting for a person.</summary>
    Ready = 2,

    /// <summary>The reader could not use the file; stays in the loop until "handled".</summary>
    Failed = 3,

    /// <summary>A person has decided; gone from the loop.</summary>
    Handled = 4,

    /// <summary>A positive example for one document type (the report checks the detection per type).</summary>
    Example = 5,

    /// <summary>An ID document (identity example + the WWFT queue later — Formalities 2026-06-18).</summary>
    IdDocument = 6,
}
