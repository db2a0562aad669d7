namespace GallaBex.EVoting.Protocol;

/// <summary>Anonymous progress for a poll — how many encrypted ballots were accepted (<c>docs/evoting-flow-diagram.md</c> §4.3).</summary>
public sealed record BallotBoxStatus(
    EVotingStatus Status,
    int Submitted,
    int Active,
    int Replaced,
    DateTimeOffset? LastBallotAt);
