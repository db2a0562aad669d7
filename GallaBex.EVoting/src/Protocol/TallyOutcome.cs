namespace GallaBex.EVoting.Protocol;

/// <summary>Result of the homomorphic tally (<c>docs/evoting-flow-diagram.md</c> §5).</summary>
public sealed record TallyOutcome
{
    /// <summary>
    /// Defaults to false, so an instance built without setting it reads as a failed tally.
    /// </summary>
    public bool Success { get; init; }
    /// <summary>
    /// Starts as an empty string rather than null, so callers can read it without a null check.
    /// </summary>
    public string Message { get; init; } = string.Empty;

    /// <summary>Option vote counts — ordered by option number.</summary>
    public IReadOnlyList<OptionTally> Results { get; init; } = Array.Empty<OptionTally>();

    public int BallotCount { get; init; }
    /// <summary>
    /// Stays null unless set explicitly.
    /// </summary>
    public DateTimeOffset? TalliedAt { get; init; }

    /// <summary>Anchored tally transaction id in the chain (hex), when signing and chain anchoring succeeded.</summary>
    public string? TxHash { get; init; }
}

/// <summary>Votes received by one option.</summary>
public sealed record OptionTally(int OptionId, int Number, string Text, long Votes);

/// <summary>Tally request from the authority after the ballot window closes (<c>docs/evoting-flow-diagram.md</c> §5.1).</summary>
public sealed record TallyRequest(IReadOnlyList<string> KeyShares);

/// <summary>
/// Public ledger view — each block summarized as a <see cref="GallaBex.EVoting.Ledger.LedgerBlock"/>
/// (<c>docs/evoting-flow-diagram.md</c> §4.6).
/// </summary>
public sealed record ChainPage(
    Guid SessionId,
    int PollId,
    int Difficulty,
    int Height,
    int Pending,
    IReadOnlyList<GallaBex.EVoting.Ledger.LedgerBlock> Blocks);

/// <summary>Transaction inclusion proof for a voter (<c>docs/evoting-flow-diagram.md</c> §4.5).</summary>
public sealed record BallotProof
{
    /// <summary>
    /// Defaults to false, and Proof and Transaction default to null, so a bare instance describes a
    /// ballot that was not located.
    /// </summary>
    public bool Found { get; init; }
    public string Message { get; init; } = string.Empty;
    public bool IsActive { get; init; }
    public bool Pending { get; init; }

    /// <summary>Merkle inclusion path for the transaction.</summary>
    public GallaBex.EVoting.Ledger.MerkleInclusionProof? Proof { get; init; }

    /// <summary>Transaction row (id, type) — same shape as the public chain feed.</summary>
    public GallaBex.EVoting.Ledger.LedgerTransaction? Transaction { get; init; }
    public DateTimeOffset? SubmittedAt { get; init; }
}
