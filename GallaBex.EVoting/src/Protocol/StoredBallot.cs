/*
 * Holds a voter's stored secrets and receipt, plus single-string request and response records for
 * blind signing.
 */
namespace GallaBex.EVoting.Protocol;

public sealed record StoredBallot
{
    public VoterSecrets Secrets { get; init; }
    public string Receipt { get; init; }
    public DateOnly? SubmittedOn { get; init; }
}

public sealed record BlindSignatureRequest(string BlindedToken);

public sealed record BlindSignatureResponse(string BlindedSignature);
