namespace GallaBex.EVoting.Protocol;

/// <summary>
/// The join ticket for a key ceremony: the session and where to reach it, the access token and
/// its expiry, and the key threshold, number of parts and key strength.
/// </summary>
public sealed record KeyCeremonyTicket(
    Guid SessionId, string SessionUrl, string Token, DateTimeOffset ExpiresAt,
    int KeyThreshold, int KeyParts, int KeyBits);
