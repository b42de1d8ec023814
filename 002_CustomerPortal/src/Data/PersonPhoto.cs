/*
 * A person's picture as bytes, keyed to PersonId rather than an Id, with its content type and a
 * version string.
 */
namespace CustomerPortal.Data;

public class PersonPhoto
{
    public byte[] Content { get; set; } = Array.Empty<byte>();
    public string? ContentType { get; set; }
    public Guid PersonId { get; set; }
    public string Version { get; set; } = "";
    public DateTimeOffset UpdatedAt { get; set; }
}
