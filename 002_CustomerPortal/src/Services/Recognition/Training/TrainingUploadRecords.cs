using System.Collections.Concurrent;
using CustomerPortal.Data;
using CustomerPortal.Services.Recognition.Training;
using Microsoft.EntityFrameworkCore;
using CustomerPortal.Services.Uploads;

namespace CustomerPortal.Services.Recognition.Training;

using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Extensions.Options;

/// <summary>What starting a chunked training upload returns.</summary>
/// <param name="Id">The upload's ID.</param>
/// <param name="FileName">The file's name.</param>
/// <param name="Size">The expected total size in bytes.</param>
/// <param name="Received">How many bytes have been received so far.</param>
/// <param name="ChunkSize">The chunk size in bytes used for the upload.</param>
public sealed record TrainingUploadStart(System.Guid Id, string FileName, long Size, long Received, int ChunkSize);

/// <summary>The result of putting one chunk.</summary>
/// <param name="Received">How many bytes have been received so far.</param>
/// <param name="Completed">Whether the transfer has completed.</param>
/// <param name="Status">The upload's status after the chunk.</param>
public sealed record TrainingChunkResult(long Received, bool Completed, TrainingUploadStatus Status);
