namespace GallaBex.EVoting.Protocol;

/// <summary>
/// What the PO hands back after a cast: on success, a receipt the voter can
/// keep. Carries no content, and nothing by which a receipt could be matched
/// to anything the ballot says.
/// </summary>
public sealed record BallotCheck(bool Valid, string Message, string TokenHash, string Receipt)
{
    /// <summary>
    /// The message is the same for every accepted ballot, so only the token hash and the receipt
    /// differ between two accepted checks.
    /// </summary>
    public static BallotCheck Accept(string tokenHash, string receipt) =>
        new(Valid: true, Message: "Бюллетень принят", tokenHash, receipt);

    /// <summary>Nothing was used up, nothing hashed; there is nothing to check it against.</summary>
    public static BallotCheck Reject(string message) => new(Valid: false, Message: message, TokenHash: "", Receipt: "");
}
