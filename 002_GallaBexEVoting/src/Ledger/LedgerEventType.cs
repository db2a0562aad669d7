namespace GallaBex.EVoting.Ledger
{
    /// <summary>
    /// Implicit values 0 to 9; inserting a member renumbers later ones.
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
    }
}
