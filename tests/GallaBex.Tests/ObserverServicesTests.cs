/*
 * Tests the observer's ChainSource and ReportStore against ledger files written into a temporary
 * folder that Dispose deletes. Loading tells the journals apart by the field inside each file, not
 * by file name or argument order, and refuses sets it cannot audit with specific messages.
 * ParsePollUrl pulls out the portal root, the poll id and an optional key. ReportStore saves text
 * and JSON reports next to byte-for-byte copies of the ledgers.
 */
using System.Text.Json;
using GallaBex.EVoting.Audit;
using GallaBex.EVoting.Ledger;
using GallaBex.Observer.Services;

namespace GallaBex.Tests;

public class ObserverServicesTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own folder, which Dispose
    /// removes recursively.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory().FullName;
    private readonly ChainSource _source = new(new HttpClient());

    public void Dispose() => Directory.Delete(_folder, true);

    /// <summary>A ledger file whose name says nothing of the journal inside it.</summary>
    private string Ledger(string name, string journal)
    {
        var path = Path.Combine(_folder, name);
        File.WriteAllText(path, JsonSerializer.Serialize(
            new ChainFile { Journal = journal, PollId = 7, Difficulty = 1, Height = 1, Blocks = Chains.Build(1, []) }, ChainFile.Json));
        return path;
    }

    [Fact]
    public async Task LoadFilesClassifiesByTheJournalInside()
    {
        var box = Ledger("a.json", ChainFile.BallotBoxJournal);
        var registrar = Ledger("b.json", ChainFile.RegistrarJournal);
        // Both argument orders are tried, so classification cannot depend on position.
        foreach (var paths in new[] { new[] { box, registrar }, [registrar, box] })
        {
            var sources = await _source.LoadFilesAsync(paths);
            // Registrar is nullable but must be filled when a registrar journal is given.
            Assert.Equal((box, registrar), (sources.Box.Origin, sources.Registrar!.Origin));
            // Sha256 is the lowercase hex digest of the file's exact bytes.
            Assert.Equal(Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(box))), sources.Box.Sha256);
        }
    }

    [Fact]
    public async Task LoadFilesRefusesWhatCannotBeChecked()
    {
        var box = Ledger("box.json", ChainFile.BallotBoxJournal);
        var registrar = Ledger("registrar.json", ChainFile.RegistrarJournal);
        var broken = Path.Combine(_folder, "broken.json");
        File.WriteAllText(broken, "не JSON");

        // Runs LoadFilesAsync, requires a SourceException and returns its message.
        async Task<string> Refused(params string[] paths) =>
            (await Assert.ThrowsAsync<SourceException>(() => _source.LoadFilesAsync(paths))).Message;

        // Three files are refused even though one is repeated. A registrar journal alone, two
        // ballot-box journals, or a non-JSON file, which is named in the message, are each
        // refused.
        Assert.StartsWith("Передайте не больше двух файлов", await Refused(box, registrar, box));
        Assert.StartsWith("Нужен журнал хранилища бюллетеней", await Refused(registrar));
        Assert.StartsWith("Выбраны два журнала хранилища", await Refused(box, Ledger("box2.json", ChainFile.BallotBoxJournal)));
        Assert.StartsWith("Это не журнал голосования: broken.json", await Refused(broken));
    }

    [Fact]
    public void ParsePollUrlFindsPortalPollAndKey()
    {
        // Surrounding spaces are trimmed, the path is reduced to the site root, and the
        // percent-encoded k parameter is decoded to "a b".
        Assert.Equal((new Uri("https://vote.example/"), 2041, "a b"), ChainSource.ParsePollUrl(" https://vote.example/polls/2041?k=a%20b "));
        // The port is kept, segments around polls/{id} are ignored, and a missing k yields null.
        Assert.Equal((new Uri("http://vote.example:8080/"), 2041, (string?)null), ChainSource.ParsePollUrl("http://vote.example:8080/ru/polls/2041/results"));
        // A path with no poll number and a non-HTTP scheme each raise SourceException with their
        // own message.
        Assert.StartsWith("В адресе нет номера голосования", Assert.Throws<SourceException>(() => ChainSource.ParsePollUrl("https://vote.example/polls/")).Message);
        Assert.StartsWith("Вставьте адрес голосования целиком", Assert.Throws<SourceException>(() => ChainSource.ParsePollUrl("ftp://vote.example/polls/1")).Message);
    }

    [Fact]
    public async Task SaveWritesReportsAndTheOriginalLedgers()
    {
        var sources = await _source.LoadFilesAsync([Ledger("a.json", ChainFile.BallotBoxJournal), Ledger("b.json", ChainFile.RegistrarJournal)]);
        // The genesis-only ledgers are audited together. The JSON report asserts an overall Failed
        // result for them.
        var report = await ElectionAudit.RunAsync(sources.Box.File, sources.Box.Sha256, sources.Registrar!.File, sources.Registrar.Sha256);

        // The report is saved under ReportStore.Root, outside the temp folder, so finally deletes
        // it separately.
        var folder = await new ReportStore().SaveAsync(report, sources);
        try
        {
            Assert.StartsWith(ReportStore.Root, folder);
            Assert.Equal(report.ToText(), File.ReadAllText(Path.Combine(folder, "отчёт.txt")));
            Assert.Contains("\"overall\": \"Failed\"", File.ReadAllText(Path.Combine(folder, "отчёт.json")));
            // Copies are named from the poll id and journal and must equal the bytes loaded
            // earlier.
            Assert.Equal(sources.Box.Bytes, File.ReadAllBytes(Path.Combine(folder, "poll-7-ballot-box.json")));
            Assert.Equal(sources.Registrar.Bytes, File.ReadAllBytes(Path.Combine(folder, "poll-7-registrar.json")));
        }
        finally { Directory.Delete(folder, true); }
    }
}
