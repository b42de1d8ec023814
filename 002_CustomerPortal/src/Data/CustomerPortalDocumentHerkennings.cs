/*
 * Entities for document recognition: learned templates with their ids, header words, fields,
 * labels, blocks and examples as JSON text, plus use counters; confirmed links between a
 * recognized upload and a person; and doubt marks with a source and state. The link rows tie
 * recognition, upload, customer and person together by Guid only, with no navigation properties.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.EntityFrameworkCore;

namespace CustomerPortal.Data;

public class RecognitionTemplate
{
    public Guid Id { get; set; }

    public string Name { get; set; } = "";
    public string? DocumentType { get; set; }
    public string? Category { get; set; }
    public string? Variant { get; set; }

    public string? IdsJson { get; set; }
    public string? HeaderWordsJson { get; set; }
    public string? FieldsJson { get; set; }
    public string? LabelsJson { get; set; }
    public string? BlocksJson { get; set; }
    public string? ExamplesJson { get; set; }

    public int Examples { get; set; }
    public int TimesUsed { get; set; }
    public DateTimeOffset? LastUsedAt { get; set; }
    public DateTimeOffset? TrainedAt { get; set; }

    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
    public string? UpdatedByName { get; set; }
}

public class DocumentPersonLink
{
    public Guid Id { get; set; }
    public Guid RecognitionId { get; set; }
    public Guid UploadId { get; set; }
    public Guid CustomerId { get; set; }
    public Guid PersonId { get; set; }
    public DateTimeOffset ConfirmedAt { get; set; }
    public string? ConfirmedByName { get; set; }
    /// <summary>
    /// Tells links set automatically apart from those confirmed by a user.
    /// </summary>
    public bool Automatic { get; set; }
}

public class RecognitionDoubtMark
{
    public Guid Id { get; set; }
    public string Source { get; set; } = "";
    public DoubtMarkState State { get; set; }
    public DateTimeOffset MarkedAt { get; set; }
    public string? ByName { get; set; }
}
