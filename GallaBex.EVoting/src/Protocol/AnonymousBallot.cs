/*
 * Holds a ballot as sent: a token and its signed form, one ciphertext with its own proof per
 * option, a proof over the sum, and a timestamp in milliseconds.
 */
using GallaBex.EVoting.Crypto;

namespace GallaBex.EVoting.Protocol;

/// <summary>
/// What the voter's device assembles, encrypts, and proves.
/// </summary>
public sealed record AnonymousBallot
{
    public string Token { get; init; } = string.Empty;
    public string SignedToken { get; init; } = string.Empty;
    public IReadOnlyList<BallotEntry> Entries { get; init; } = Array.Empty<BallotEntry>();
    public PaillierOrProof SumProof { get; init; }
    public long TimestampMs { get; init; }
}

public sealed record BallotEntry(int OptionId, string Ciphertext, PaillierOrProof Proof);
