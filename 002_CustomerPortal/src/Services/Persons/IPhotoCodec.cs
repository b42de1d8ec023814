/*
 * Decodes photo bytes into a BGRA image limited by maxSide, and encodes images to JPEG or PNG;
 * each result can be null.
 */
using CustomerPortal.Services.Recognition;

namespace CustomerPortal.Services.Persons;

public interface IPhotoCodec
{
    Task<BgraImage?> DecodeAsync(byte[] content, int maxSide, CancellationToken ct);

    Task<byte[]?> EncodeJpegAsync(BgraImage picture, int quality, CancellationToken ct);

    Task<byte[]?> EncodePngAsync(BgraImage picture, CancellationToken ct);
}
