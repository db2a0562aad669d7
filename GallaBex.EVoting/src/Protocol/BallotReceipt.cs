namespace GallaBex.EVoting.Protocol;

/// <summary>
/// What the booth shows after a ballot is accepted.
/// </summary>
public sealed record BallotReceipt
{
    public bool Accepted { get; init; }
    public string Message { get; init; } = string.Empty;
    /// <summary>
    /// Nothing here ties Receipt to Accepted, so either may be set without the other.
    /// </summary>
    public string? Receipt { get; init; }
    public string? TxHash { get; init; }
    public bool Replaced { get; init; }
    public DateTimeOffset? AcceptedAt { get; init; }
}
