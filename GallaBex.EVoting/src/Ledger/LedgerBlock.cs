/*
 * One block; JsonPropertyOrder(1) puts Transactions after every other property, which default to
 * order zero.
 */
using System.Text.Json.Serialization;
using GallaBex.EVoting.Crypto;

namespace GallaBex.EVoting.Ledger;

public sealed record LedgerBlock(
    int Index,
    long TimestampMs,
    string PrevHash,
    string MerkleRoot,
    long Nonce,
    string Hash,
    [property: JsonPropertyOrder(1)]
    IReadOnlyList<LedgerTransaction> Transactions,
    string Label = "")
{
    /// <summary>
    /// Reads TimestampMs as Unix epoch milliseconds, at offset zero.
    /// </summary>
    public DateTimeOffset Timestamp =>
        DateTimeOffset.FromUnixTimeMilliseconds(TimestampMs);
}
