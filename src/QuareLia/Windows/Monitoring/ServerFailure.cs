// The classification of an unusable server round trip: the unreachable host, the timed-out
// request, the non-2xx response, or the body that cannot be decoded into a valid result.
// The four variants below are the whole classification.
namespace QuareLia.Windows.Monitoring;

/// <summary>
/// Only the nested variants can derive, because the constructor is private; that keeps the switch
/// in Name exhaustive in practice.
/// </summary>
public abstract record ServerFailure
{
	/// <summary>
	/// Nested records can still reach this private constructor, so the hierarchy stays closed to
	/// the four variants.
	/// </summary>
	private ServerFailure()
	{
	}

	// A short name for the failure kind.
	public string Name => this switch
	{
		Network => "network",
		Timeout => "timeout",
		Http http => $"http {http.Status}",
		_ => "undecodable",
	};

	public sealed record Network : ServerFailure;

	public sealed record Timeout : ServerFailure;

	/// <summary>
	/// Name renders this with the status, so Http(503) gives "http 503".
	/// </summary>
	public sealed record Http(int Status) : ServerFailure;

	/// <summary>
	/// Name reaches this through the discard arm, so it is the fallback label for any variant not
	/// matched earlier.
	/// </summary>
	public sealed record Undecodable : ServerFailure;
}
