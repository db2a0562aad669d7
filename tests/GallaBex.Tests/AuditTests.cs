using System.Text.Json;
using GallaBex.EVoting.Audit;
using GallaBex.EVoting.Ledger;
using GallaBex.EVoting.Protocol;
using GallaBex.Observer.Services;
using Portal;

namespace GallaBex.Tests;

public class AuditTests
{
    /// <summary>Three options, five voters, boris revotes from 2 to 3.</summary>
    internal static readonly Lazy<PollRun> Tallied = new(() => PollRun.Run(2041, "Бюджет двора", ["Площадка", "Парковка", "Сквер"],
        [("anna", 1), ("boris", 2), ("vera", 1), ("gleb", 3), ("dina", 1), ("boris", 3)]));

    private static async Task<AuditReport> Audit(ChainFile box, ChainFile? registrar)
    {
        async Task<(ChainFile File, string Sha)> Downloaded(ChainFile file)
        {
            using var stream = new MemoryStream();
            await new ChainDownload(file, file.Blocks.ToAsyncEnumerable()).WriteAsync(stream, default);
            return ElectionAudit.Load(stream.ToArray());
        }
        var b = await Downloaded(box);
        // With no registrar, r stays default, so RunAsync gets a null file and a null hash for it.
        var r = registrar is null ? default : await Downloaded(registrar);
        return await ElectionAudit.RunAsync(b.File, b.Sha, r.File, r.Sha);
    }

    /// <summary>The ledger with its records changed by the test, then every hash recomputed by the rules.</summary>
    private static ChainFile Edit(ChainFile file, LedgerEventType type, Func<string, string> payload) => file with
    {
        Blocks = Chains.Rehash(file.Blocks.Select(b => b with
        {
            Transactions = b.Transactions.Select(t => t.Type == type ? t with { PayloadJson = payload(t.PayloadJson) } : t).ToList(),
        }).ToList(), file.Difficulty),
    };

    [Fact]
    public async Task TalliedPollWithRevotePassesEveryCheck()
    {
        var report = await Audit(Tallied.Value.Box, Tallied.Value.Registrar);

        Assert.All(report.Checks, c => Assert.Equal(AuditStatus.Passed, c.Status));
        Assert.Equal(AuditStatus.Passed, report.Overall);
        // Last votes per voter: anna 1, vera 1, dina 1, gleb 3, boris 3 after revoting from 2.
        // That gives 3, 0 and 2.
        Assert.Equal([3L, 0L, 2L], report.Results.Select(r => r.Votes));
        Assert.All(report.Results, r => Assert.True(r.Verified));
        // Six ballots are submitted for five distinct voters, so one is replaced. PollRun writes
        // registration and token records only on a voter's first vote, so both registrar counts
        // are 5.
        Assert.Equal((6, 5, 1, 5, 5), (report.BallotsSubmitted, report.BallotsCounted, report.BallotsReplaced, report.VotersRegistered, report.TokensIssued));
        Assert.Contains("1. Площадка — 3 (расшифровка подтверждена)", report.ToText());
    }

    [Fact]
    public async Task AuditRulesCatchWhatIsWrongOrMissing()
    {
        var poll = Tallied.Value;
        AuditCheck Check(AuditReport report, string id) => report.Checks.Single(c => c.Id == id);

        // An open poll has no closing, token-reveal or tally records, so the tally and eligibility
        // checks are expected to be skipped.
        var open = PollRun.Run(7, "Открыто", ["Да", "Нет"], [("anna", 1)], "open");
        var openReport = await Audit(open.Box, open.Registrar);
        Assert.Equal((AuditStatus.Skipped, AuditStatus.Skipped), (Check(openReport, "tally").Status, Check(openReport, "eligibility").Status));
        Assert.Equal("Нарушений нет — пока", openReport.VerdictTitle);

        // Without the registrar ledger, the registrar check is skipped and the overall status
        // drops to Warning.
        var alone = await Audit(poll.Box, null);
        Assert.Equal(AuditStatus.Skipped, Check(alone, "registrar").Status);
        Assert.Equal(AuditStatus.Warning, alone.Overall);

        var ballots = poll.Box.Blocks.SelectMany(b => b.Transactions).Where(t => t.Type == LedgerEventType.VoteSubmitted)
            .Select(t => LedgerRecords.Parse<BallotRecord>(t.PayloadJson)!).ToList();
        // Putting another ballot's valid ciphertext into the first ballot must give exactly one
        // ballot problem. Text that is not a ciphertext must surface in the tally check instead.
        var swapped = Edit(poll.Box, LedgerEventType.VoteSubmitted, json => json.Replace(ballots[0].Ciphertexts[0].C, ballots[1].Ciphertexts[0].C));
        Assert.Contains("не сошлось", Assert.Single(Check(await Audit(swapped, poll.Registrar), "ballots").Problems));
        var damaged = Edit(poll.Box, LedgerEventType.VoteSubmitted, json => json.Replace(ballots[0].Ciphertexts[0].C, "повреждён"));
        Assert.Contains(Check(await Audit(damaged, poll.Registrar), "tally").Problems, p => p.Contains("шифротекст повреждён"));

        var result = LedgerRecords.Parse<TallyResultRecord>(poll.Box.Blocks.SelectMany(b => b.Transactions).Single(t => t.Type == LedgerEventType.TallyResult).PayloadJson)!;
        // Votes 3, 0, 2 become 2, 5, 3, which the published decryption data no longer supports.
        var changed = result with { Results = result.Results.Select(r => r with { Votes = 5 - r.Votes }).ToList() };
        var tally = Check(await Audit(Edit(poll.Box, LedgerEventType.TallyResult, _ => JsonSerializer.Serialize(changed, ChainFile.Json)), poll.Registrar), "tally");
        Assert.Contains(tally.Problems, p => p.Contains("расшифровка не подтверждается"));

        // The match includes the space after the colon, which fits the indented output of
        // ChainFile.Json. Both ledgers are edited so their passports still agree.
        string Forbid(string json) => json.Replace("\"allowRevote\": true", "\"allowRevote\": false");
        var forbidden = await Audit(Edit(poll.Box, LedgerEventType.BallotBoxOpened, Forbid), Edit(poll.Registrar, LedgerEventType.BallotBoxOpened, Forbid));
        Assert.Contains("хотя оно запрещено паспортом", Assert.Single(Check(forbidden, "revotes").Problems));

        // Only the registrar file's session id changes; its blocks stay untouched.
        var other = await Audit(poll.Box, poll.Registrar with { SessionId = Guid.NewGuid() });
        Assert.Contains(Check(other, "passport").Problems, p => p.StartsWith("Журнал регистратора — другой сессии"));
    }

    [Fact]
    public async Task ObserverDownloadsBothLedgersFromThePortal()
    {
        // Port 0 lets the system pick a free port, and portal.Urls.First() reads the bound address
        // after StartAsync.
        await using var portal = Portal.Program.Build(["--poll", "2041", "--options", "А;Б", "--votes", "anna=1 boris=2",
            "--key", "ключ 1", "--urls", "http://127.0.0.1:0"]);
        await portal.StartAsync();
        var address = portal.Urls.First();
        var source = new ChainSource(new HttpClient());

        var sources = await source.DownloadAsync($"{address}/polls/2041?k=ключ%201", null, default);
        Assert.Equal((ChainFile.BallotBoxJournal, ChainFile.RegistrarJournal), (sources.Box.File.Journal, sources.Registrar!.File.Journal));
        Assert.Equal(sources.Box.File.SessionId, sources.Registrar.File.SessionId);

        // Both the wrong poll id and the missing key get a 404 from the portal's Known check, and
        // both must end in the same SourceException text.
        foreach (var url in new[] { $"{address}/polls/2042?k=ключ%201", $"{address}/polls/2041" })
            Assert.StartsWith("Голосование не найдено или оно не тайное",
                (await Assert.ThrowsAsync<SourceException>(() => source.DownloadAsync(url, null, default))).Message);
        await portal.StopAsync();
    }
}
