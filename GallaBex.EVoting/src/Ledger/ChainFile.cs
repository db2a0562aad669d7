using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Encodings.Web;

namespace GallaBex.EVoting.Ledger;

/// <summary>
/// A chain as it appears on disk, and as it is served for download. The header
/// is everything except the blocks because the blocks are where the size is,
/// and writing them out is a matter of walking one page at a time rather than
/// holding all of them at once. The format string lives here and nowhere else,
/// so what is written and what is read cannot drift apart.
/// </summary>
public sealed record ChainFile
{
    /// <summary>
    /// The constructor always starts from this value, so a header built without setting Format is
    /// still written as the current format.
    /// </summary>
    public const string CurrentFormat = "GallaBex.Chain/1";

    /// <summary>Which ledger this file is, in case it ends up renamed with one of them.</summary>
    public const string BallotBoxJournal = "ballot-box";
    public const string RegistrarJournal = "registrar";

    /// <summary>
    /// One case decides how every byte is spelled, and the writer and the reader
    /// must agree on it or re-hashing the same values gives different answers.
    /// Web defaults, plus unsafe relaxed escaping: the default escapes <c>+</c>,
    /// which is in a public key and in a signature.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    public string Format { get; init; }
    public string Journal { get; init; }
    public Guid SessionId { get; init; }
    public int PollId { get; init; }
    public int Difficulty { get; init; }
    public int Height { get; init; }
    public int Pending { get; init; }
    public DateTimeOffset ExportedAt { get; init; }
    /// <summary>
    /// Where this is declared does not matter for downloads, which always write the blocks after
    /// every other header property.
    /// </summary>
    public IReadOnlyList<LedgerBlock> Blocks { get; init; }

    /// <summary>
    /// Journal and Blocks start empty rather than null, so a header made without them still
    /// serializes and still gives a file name.
    /// </summary>
    public ChainFile()
    {
        Format = CurrentFormat;
        Journal = string.Empty;
        Blocks = Array.Empty<LedgerBlock>();
    }
}
