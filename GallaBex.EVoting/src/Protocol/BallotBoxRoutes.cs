/*
 * Builds the ballot box's request URLs. Session turns a base URL and a session id into a session
 * URL, and every other helper appends a fixed path to that URL.
 */
namespace GallaBex.EVoting.Protocol;

/// <summary>The ballot box's HTTP contract — one place so every surface (Verifier, Portal) stays in step.</summary>
public static class BallotBoxRoutes
{
    public const string OrganizerKeyHeader = "X-Organizer-Key";
    public const string SessionsPath = "/api/box/sessions";

    /// <summary>
    /// TrimEnd keeps a trailing slash on the base from doubling, and the N format writes the id as
    /// 32 hex digits with no hyphens.
    /// </summary>
    public static string Session(string baseUrl, Guid sessionId) =>
        $"{baseUrl.TrimEnd('/')}{SessionsPath}/{sessionId:N}";

    public static string Ballots(string sessionUrl) => sessionUrl + "/ballots";
    public static string Status(string sessionUrl) => sessionUrl + "/status";
    public static string Tally(string sessionUrl) => sessionUrl + "/tally";
    public static string TallyKey(string sessionUrl) => sessionUrl + "/tally-key";
    public static string Ledger(string sessionUrl) => sessionUrl + "/ledger";
    public static string Verify(string sessionUrl) => sessionUrl + "/ledger/verify";
    public static string LedgerDownload(string sessionUrl) => sessionUrl + "/ledger/download";
    /// <summary>
    /// The receipt is trimmed, then escaped, so characters such as slashes stay inside this one
    /// path segment.
    /// </summary>
    public static string Receipt(string sessionUrl, string receipt) =>
        sessionUrl + "/ledger/receipt/" + Uri.EscapeDataString(receipt.Trim());
}
