/*
 * Exercises LedgerRules.VerifyChain on chains mined by the Chains helper. A clean chain passes and
 * reports its counts, and each single-field tamper is reported against the block it hits. The
 * audit also flags records placed in genesis. Finally, a ChainDownload written to a stream must be
 * read back by ElectionAudit.Load with the same hashes and the SHA-256 of its bytes.
 */
using GallaBex.EVoting.Audit;
using GallaBex.EVoting.Ledger;

namespace GallaBex.Tests;

public class LedgerRulesTests
{
    /// <summary>
    /// Genesis plus two blocks holding 3 and 1 records. That is why a valid result reads "Блоков 3,
    /// записей 4": genesis adds a block but no records.
    /// </summary>
    private static List<LedgerBlock> Sample() => Chains.Build(2,
    [
        [Chains.Record(LedgerEventType.VotingStarted, new { title = "Бюджет" }), Chains.Record(LedgerEventType.VoterRegistered, new { voter = "a" }),
         Chains.Record(LedgerEventType.VoterRegistered, new { voter = "b" })],
        [Chains.Record(LedgerEventType.TokenIssued, new { voter = "a" })],
    ]);

    [Fact]
    public void ChainBuiltWithTheRulesVerifies()
    {
        var result = LedgerRules.VerifyChain(Sample(), 2);
        Assert.True(result.IsValid, result.Message);
        Assert.Contains("Блоков 3, записей 4", result.Message);
    }

    [Fact]
    public void EachKindOfBreakNamesTheBlock()
    {
        var chain = Sample();
        // Swaps one block in a fresh copy, so the shared sample stays untouched between cases. It
        // asserts failure and returns the message for matching.
        string Broken(int at, LedgerBlock block, int difficulty = 2)
        {
            var copy = chain.ToList();
            copy[at] = block;
            var result = LedgerRules.VerifyChain(copy, difficulty);
            Assert.False(result.IsValid);
            return result.Message;
        }

        // The second record of block 1 gets a new payload while keeping its old hash, so the
        // stored transaction hash no longer matches.
        var edited = chain[1].Transactions.ToList();
        edited[1] = edited[1] with { PayloadJson = """{"voter":"c"}""" };
        Assert.Contains("Блок #1: запись", Broken(1, chain[1] with { Transactions = edited }));
        // Borrowing block 2's root leaves block 1 with a Merkle root that disagrees with its own
        // records.
        Assert.Contains("Блок #1: Merkle-корень", Broken(1, chain[1] with { MerkleRoot = chain[2].MerkleRoot }));
        // Bumping the nonce changes the hashed content, so the stored block hash goes stale.
        Assert.Contains("Блок #2: хеш блока", Broken(2, chain[2] with { Nonce = chain[2].Nonce + 1 }));
        // Pointing block 2 at genesis instead of block 1 breaks the back link.
        Assert.Contains("Блок #2: ссылка", Broken(2, chain[2] with { PrevHash = chain[0].Hash }));
        // Index 5 sitting at position 1 is reported with a one-based position, hence "2-м".
        Assert.Contains("Блок #5 стоит в цепочке 2-м", Broken(1, chain[1] with { Index = 5 }));
        // Blocks mined to two leading zeros are checked against five.
        Assert.Contains("не начинается с 5 нулей", LedgerRules.VerifyChain(chain, 5).Message);
    }

    [Fact]
    public async Task AuditReportsRecordsInTheGenesisBlock()
    {
        // A genesis-only chain gets one record carrying its correct hash, so the finding is about
        // the record's presence. Problems is matched with Contains, so other findings may also
        // appear.
        var chain = Chains.Build(1, []);
        var withRecord = Chains.Record(LedgerEventType.VotingStarted, "{}");
        chain[0] = chain[0] with { Transactions = [withRecord with { Hash = LedgerRules.TransactionHash(withRecord) }] };
        var file = new ChainFile { Journal = ChainFile.BallotBoxJournal, Difficulty = 1, Height = 1, Blocks = chain };

        // The ballot-box journal is audited alone, with an empty hash and no registrar journal.
        var report = await ElectionAudit.RunAsync(file, "", null, null);

        var check = report.Checks.Single(c => c.Id == "box-chain");
        Assert.Equal(AuditStatus.Failed, check.Status);
        Assert.Equal("Цепочка не сходится", check.Summary);
        Assert.Contains("В генезис-блоке есть записи", check.Problems);
    }

    [Fact]
    public async Task DownloadIsReadBackByTheAudit()
    {
        var blocks = Sample();
        // Height 3 matches the sample's three blocks, which are supplied as an async sequence.
        var download = new ChainDownload(new ChainFile { Journal = ChainFile.RegistrarJournal, PollId = 12, Height = 3 }, blocks.ToAsyncEnumerable());
        using var stream = new MemoryStream();
        await download.WriteAsync(stream, default);

        var (file, sha) = ElectionAudit.Load(stream.ToArray());

        // The download's name is made from the poll id and the journal.
        Assert.Equal("poll-12-registrar.json", download.FileName);
        Assert.Equal((ChainFile.RegistrarJournal, 12, 3), (file.Journal, file.PollId, file.Height));
        Assert.Equal(blocks.Select(b => b.Hash), file.Blocks.Select(b => b.Hash));
        Assert.True(LedgerRules.VerifyChain(file.Blocks, 2).IsValid);
        // The hash returned by Load is the lowercase hex SHA-256 of the exact bytes written.
        Assert.Equal(Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(stream.ToArray())), sha);
    }
}
