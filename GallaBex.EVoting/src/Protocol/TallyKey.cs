namespace GallaBex.EVoting.Protocol;

/// <summary>
/// A poll trustee's key-ceremony upload: her ceremony token, her Paillier share
/// <paramref name="TallyKeyN"/> (n only) and an envelope.
/// </summary>
public sealed record TallyKeyUpload(string Token, string TallyKeyN, string Envelope);

/// <summary>The ballot box's answer to a tally-key upload: the fingerprint of the accepted share.</summary>
public sealed record TallyKeyAccepted(string Fingerprint);
