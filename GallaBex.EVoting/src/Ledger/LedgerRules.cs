using System.Text.Json;
using GallaBex.EVoting.Crypto;

namespace GallaBex.EVoting.Ledger;

/// <summary>
/// Правила цепочки: одно определение хеша записи, Merkle-корня и хеша блока — для того, кто
/// пишет журнал, и для того, кто его проверяет. Хешируется компактный JSON с настройками
/// <see cref="ChainFile.Json"/>, поэтому байты одни и те же на любой ОС.
/// </summary>
public static class LedgerRules
{
    private static readonly string ZeroHash = new('0', 64);

    private static readonly JsonSerializerOptions Compact = new(ChainFile.Json) { WriteIndented = false };

    public static string TransactionHash(LedgerTransaction transaction) =>
        HashOf(JsonSerializer.Serialize(transaction with { Hash = "" }, Compact));

    /// <summary>
    /// Листья — хеши записей по порядку; родитель — хеш склеенных строк левого и правого;
    /// непарный последний узел идёт в пару с собой; без записей — 64 нуля.
    /// </summary>
    public static string MerkleRoot(IReadOnlyList<string> transactionHashes)
    {
        if (transactionHashes.Count == 0) return ZeroHash;
        var level = transactionHashes.ToList();
        while (level.Count > 1)
            level = level.Chunk(2).Select(pair => HashOf(pair[0] + pair[^1])).ToList();
        return level[0];
    }

    public static string BlockHash(LedgerBlock block) =>
        HashOf(JsonSerializer.Serialize(block with { Hash = "", Transactions = Array.Empty<LedgerTransaction>() }, Compact));

    public static ChainVerification VerifyChain(IReadOnlyList<LedgerBlock> blocks, int difficulty)
    {
        if (blocks.Count == 0) return new(false, "В цепочке нет ни одного блока, даже генезис-блока");
        var zeros = new string('0', difficulty);
        var records = 0;
        for (var i = 0; i < blocks.Count; i++)
        {
            var block = blocks[i];
            var name = $"Блок #{block.Index}";
            if (block.Index != i) return new(false, $"{name} стоит в цепочке {i + 1}-м — номера блоков нарушены");
            if (block.PrevHash != (i == 0 ? ZeroHash : blocks[i - 1].Hash))
                return new(false, $"{name}: ссылка на предыдущий блок не совпадает с его хешем");
            foreach (var transaction in block.Transactions)
                if (TransactionHash(transaction) != transaction.Hash)
                    return new(false, $"{name}: запись {transaction.Hash[..Math.Min(12, transaction.Hash.Length)]}… изменена — её хеш не сходится");
            if (MerkleRoot(block.Transactions.Select(t => t.Hash).ToList()) != block.MerkleRoot)
                return new(false, $"{name}: Merkle-корень не сходится с записями блока");
            if (BlockHash(block) != block.Hash) return new(false, $"{name}: хеш блока не сходится с его содержимым");
            if (!block.Hash.StartsWith(zeros, StringComparison.Ordinal))
                return new(false, $"{name}: хеш не начинается с {difficulty} нулей — блок не добыт");
            records += block.Transactions.Count;
        }
        return new(true, $"Блоков {blocks.Count}, записей {records} — все хеши и ссылки пересчитаны");
    }

    private static string HashOf(string text) => CryptoUtils.Hex(CryptoUtils.Hash(text));
}

/// <summary>Итог проверки цепочки: цела ли она и что сломано первым.</summary>
public sealed record ChainVerification(bool IsValid, string Message);
