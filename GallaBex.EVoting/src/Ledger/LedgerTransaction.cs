/*
 * One ledger transaction record; Timestamp reads TimestampMs as Unix epoch milliseconds, at offset
 * zero.
 */
using System.Text.Json.Serialization;
using GallaBex.EVoting.Crypto;

namespace GallaBex.EVoting.Ledger;

public sealed record LedgerTransaction(
    string Hash,
    LedgerEventType Type,
    long TimestampMs,
    string PayloadJson)
{
    public DateTimeOffset Timestamp =>
        DateTimeOffset.FromUnixTimeMilliseconds(TimestampMs);
}
