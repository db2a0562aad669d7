using GallaBex.EVoting.Crypto;

namespace GallaBex.EVoting.Protocol;

/// <summary>
/// What registration shows a voter.
/// </summary>
public sealed record RegistrationState
{
    /// <summary>
    /// Registration alone is not enough to request a token; CanRequestToken also needs TokenIssued
    /// false and Refusal null.
    /// </summary>
    public bool Registered { get; init; }
    /// <summary>
    /// Once true, CanRequestToken is false whatever Refusal holds.
    /// </summary>
    public bool TokenIssued { get; init; }
    public string Message { get; init; } = string.Empty;
    public DateTimeOffset? TokenIssuedAt { get; init; }

    /// <summary>
    /// Key under which this voter's ballot is stored once a ballot has been
    /// issued; null otherwise.
    /// </summary>
    public string? StorageKey { get; init; }

    /// <summary>The booth's stated refusal, when it has explicitly declined this voter.</summary>
    public string? Refusal { get; init; }

    /// <summary>True when this voter's registration is awaiting the operator.</summary>
    public bool AwaitingOperator { get; init; }

    /// <summary>True when this voter may request a ballot token.</summary>
    public bool CanRequestToken => Registered && !TokenIssued && Refusal is null;
}
