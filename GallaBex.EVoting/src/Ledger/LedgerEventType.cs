namespace GallaBex.EVoting.Ledger
{
    /// <summary>
    /// Implicit values 0 to 10; inserting a member renumbers later ones.
    /// </summary>
    public enum LedgerEventType
    {
        VotingStarted,
        VoterRegistered,
        TokenIssued,
        VoteSubmitted,
        VoteRevoted,
        MixRound,
        TallyStarted,
        TallyResult,
        VotingEnded,
        TokensRevealed,
        BallotBoxOpened,
    }
}
