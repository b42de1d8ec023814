namespace CustomerPortal.Services.Recognition;

/// <summary>
/// State of the document recognition: when it last read something, how often since start,
/// the last error, and whether it was switched off in the settings.
/// </summary>
public sealed class RecognitionHealth
{
	private readonly Lock _lock = new();

	public DateTimeOffset? LastReadAt { get; private set; }
	public int ReadSinceStart { get; private set; }
	public string? LastError { get; private set; }
	public DateTimeOffset? LastErrorAt { get; private set; }
	/// <summary>
	/// These are set without the lock by whoever owns the loop.
	/// </summary>
	public bool SwitchedOffInSettings { get; set; }
	public DateTimeOffset? StartedAt { get; set; }
	public DateTimeOffset? LastCheckAt { get; set; }

	/// <summary>
	/// Updated under the lock so the time and count move together between concurrent readers.
	/// </summary>
	public void Read(DateTimeOffset at)
	{
		using var _ = _lock.EnterScope();
		LastReadAt = at;
		ReadSinceStart++;
	}

	public void Error(string message, DateTimeOffset at)
	{
		using var _ = _lock.EnterScope();
		// Long messages are cut to 500 characters so the health record stays small.
		LastError = message.Length > 500 ? message[..500] : message;
		LastErrorAt = at;
	}
}
