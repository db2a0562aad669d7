/*
 * Immutable record types for audit-trail entries: cast ballots with per-option ciphertexts and
 * proofs, revealed tokens, tally start and result summaries, and mix rounds.
 */
using GallaBex.EVoting.Crypto;

namespace GallaBex.EVoting.Protocol;

public sealed record BallotRecord
{
	public string TokenHash { get; init; } = "";
	public string Receipt { get; init; } = "";
	/// <summary>
	/// Defaults to an empty list, so a record built without ciphertexts has zero entries rather
	/// than null.
	/// </summary>
	public IReadOnlyList<BallotRecordEntry> Ciphertexts { get; init; } = Array.Empty<BallotRecordEntry>();
	/// <summary>
	/// SumProof and Replaces have no default and stay null unless set.
	/// </summary>
	public PaillierOrProof SumProof { get; init; }
	public IReadOnlyList<string> Replaces { get; init; }
}

public sealed record BallotRecordEntry(
	int Option,
	string C,
	PaillierOrProof Proof = null);

/// <summary>
/// Part and Parts default to 1, describing one unsplit record.
/// </summary>
public sealed record TokensRevealedRecord(
	IReadOnlyList<RevealedToken> Tokens,
	int Part = 1,
	int Parts = 1);

public sealed record RevealedToken(
	string TokenHash,
	string Token,
	string Signature);

public sealed record TallyStartedRecord(
	int Ballots,
	int Replaced);

public sealed record TallyResultRecord
{
	public int Poll { get; init; }
	public int Ballots { get; init; }
	public int Replaced { get; init; }
	public IReadOnlyList<TallyResultEntry> Results { get; init; } = Array.Empty<TallyResultEntry>();
}

/// <summary>
/// Sum and R default to null when omitted.
/// </summary>
public sealed record TallyResultEntry(
	int Option,
	int Number,
	long Votes,
	string Sum = null,
	string R = null);

public sealed record MixRoundRecord(
	int Option,
	int Count,
	IReadOnlyList<MixRoundProof> Rounds);
