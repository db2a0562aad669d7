using GallaBex.EVoting.Crypto;

namespace GallaBex.EVoting.Protocol;

/// <summary>
/// The join ticket an organizer hands a voter — QR-sized: where the ballot box is, which session,
/// and the keys/titles she needs to build a ballot. No secrets. Travels as JSON.
/// </summary>
public sealed record VotingSessionInfo
{
    public Guid SessionId { get; init; }
    public int PollId { get; init; }
    public string Title { get; init; } = string.Empty;
    public EVotingStatus Status { get; init; }
    public EVotingAccessMode AccessMode { get; init; }
    public bool RequireCertificate { get; init; }
    public IReadOnlyList<VotingOptionInfo> Options { get; init; } = [];
    /// <summary>
    /// These initializer defaults (one choice, difficulty 2, empty strings and option list) remain
    /// whenever the JSON omits the field.
    /// </summary>
    public int MaxChoices { get; init; } = 1;
    public bool AllowRevote { get; init; }
    public bool ShuffleOptions { get; init; }
    public string RegistrationKeyN { get; init; } = string.Empty;
    public string RegistrationKeyE { get; init; } = string.Empty;
    public string TallyKeyN { get; init; } = string.Empty;
    public int Difficulty { get; init; } = 2;
    public DateTimeOffset? StartsAt { get; init; }
    public DateTimeOffset? EndsAt { get; init; }
    public string BallotBoxUrl { get; init; } = string.Empty;

    /// <summary>
    /// Both key methods parse the string fields on every call and cache nothing; keep the result
    /// when building several ballots.
    /// </summary>
    public BlindSignaturePublicKey RegistrationKey() =>
        BlindSignaturePublicKey.Parse(RegistrationKeyN, RegistrationKeyE);

    public PaillierPublicKey TallyKey() => PaillierPublicKey.Parse(TallyKeyN);
}

public sealed record VotingOptionInfo(int OptionId, int Number, string Text);
