namespace CustomerPortal.Services.Recognition;

/// <summary>
/// A knock that cuts the idle wait of the recognition short.
/// </summary>
public sealed class RecognitionSignal
{
	/// <summary>
	/// Count starts at 0 and caps at 1, so many knocks between waits wake the reader once.
	/// </summary>
	private readonly SemaphoreSlim _signal = new(0, 1);

	/// <summary>Knock once; a second knock while one is waiting to be answered does nothing.</summary>
	public void Wake()
	{
		try
		{
			// Released only while no knock is pending; a concurrent knock may still find the
			// semaphore full, and that is ignored rather than thrown.
			if (_signal.CurrentCount == 0) _signal.Release();
		}
		catch (SemaphoreFullException) { }
	}

	/// <summary>
	/// Completes true on a knock, false once the timeout passes.
	/// </summary>
	public Task WaitAsync(TimeSpan timeout, CancellationToken ct) => _signal.WaitAsync(timeout, ct);
}
