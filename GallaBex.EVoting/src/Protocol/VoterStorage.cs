using System.Text;
using GallaBex.EVoting.Crypto;

namespace GallaBex.EVoting.Protocol;

/// <summary>
/// Names a voter's storage entry from the session and a hash of the storage
/// key, so the key itself never appears in the entry name.
/// </summary>
public static class VoterStorage
{
    /// <summary>
    /// N formats the Guid as 32 hex digits, and the name keeps only 16 hash characters.
    /// </summary>
    public static string EntryName(Guid sessionId, string storageKey) =>
        $"vote.{sessionId:N}.{CryptoUtils.HashHex(Encoding.UTF8.GetBytes("vote-storage|" + storageKey)).Substring(0, 16)}";
}
