using System.Text.Json;
using GallaBex.EVoting.Ledger;

namespace GallaBex.Tests;

/// <summary>Builds and re-hashes chains with LedgerRules, as whoever writes a ledger must.</summary>
internal static class Chains
{
    public static LedgerTransaction Record(LedgerEventType type, object payload) =>
        new("", type, 1_700_000_000_000, payload as string ?? JsonSerializer.Serialize(payload, ChainFile.Json));

    /// <summary>An empty genesis block, then one block per list, every hash recomputed and mined.</summary>
    public static List<LedgerBlock> Build(int difficulty, IEnumerable<IEnumerable<LedgerTransaction>> blocks)
    {
        var chain = new List<LedgerBlock>();
        foreach (var records in blocks.Prepend([]))
        {
            var transactions = records.Select(t => t with { Hash = LedgerRules.TransactionHash(t) }).ToList();
            var block = new LedgerBlock(chain.Count, 1_700_000_000_000 + chain.Count,
                chain.Count == 0 ? new string('0', 64) : chain[^1].Hash,
                LedgerRules.MerkleRoot(transactions.Select(t => t.Hash).ToList()), 0, "", transactions);
            while (!(block = block with { Hash = LedgerRules.BlockHash(block) }).Hash.StartsWith(new string('0', difficulty)))
                block = block with { Nonce = block.Nonce + 1 };
            chain.Add(block);
        }
        return chain;
    }

    /// <summary>The same transactions, re-hashed after a test changed them (genesis dropped and rebuilt).</summary>
    public static List<LedgerBlock> Rehash(IReadOnlyList<LedgerBlock> blocks, int difficulty) =>
        Build(difficulty, blocks.Skip(1).Select(b => b.Transactions));
}
