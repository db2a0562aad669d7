using System.Buffers;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace GallaBex.EVoting.Ledger;

/// <summary>
/// Writes a chain file without ever putting the whole chain in memory: the
/// header is small and fixed, and the blocks, which are not, are pulled a page
/// at a time as they are written. What travels is exactly what is hashed,
/// because it is the same serializer.
/// </summary>
public sealed class ChainDownload
{
    private const int FlushBytes = 65536;

    /// <summary>
    /// Web defaults name properties in camelCase, so this is "blocks". Without a naming policy,
    /// this initializer would throw.
    /// </summary>
    private static readonly string BlocksProperty =
        ChainFile.Json.PropertyNamingPolicy!.ConvertName(nameof(ChainFile.Blocks));

    private ChainFile _header;
    private IAsyncEnumerable<LedgerBlock> _blocks;

    public ChainDownload(ChainFile header, IAsyncEnumerable<LedgerBlock> blocks)
    {
        _header = header;
        _blocks = blocks;
    }

    public string FileName => $"poll-{_header.PollId}-{_header.Journal}.json";

    // The pages are drawn from the same PropertyNamingPolicy as everything
    // else, so there is exactly one choice of how a name is spelled -- which
    // is what makes re-hashing from a file instead of from the chain give
    // the same answer.
    public async Task WriteAsync(Stream output, CancellationToken cancellationToken)
    {
        // The blocks are emptied before serializing, so the element built below never holds the
        // chain, only an empty array.
        var withoutBlocks = _header with { Blocks = Array.Empty<LedgerBlock>() };

        var buffer = new ArrayBufferWriter<byte>(FlushBytes);
        await using var writer = new Utf8JsonWriter(buffer, new JsonWriterOptions
        {
            Encoder = ChainFile.Json.Encoder,
            Indented = true
        });

        // The header is written by the same serializer as everything below it,
        // with no names of its own to keep in step: the element is taken apart
        // again, the blocks are left out of it, and everything else is copied
        // into the output as it stands.
        var properties = JsonSerializer.SerializeToElement(withoutBlocks, ChainFile.Json);

        writer.WriteStartObject();
        foreach (var property in properties.EnumerateObject())
        {
            // The blocks go out below: started here and never ended, the
            // document would not parse at all.
            if (property.NameEquals(BlocksProperty)) continue;
            property.WriteTo(writer);
        }

        writer.WriteStartArray(BlocksProperty);
        await foreach (var block in _blocks.WithCancellation(cancellationToken))
        {
            JsonSerializer.Serialize(writer, block, ChainFile.Json);
            // Output goes to the stream in batches of about FlushBytes. A single block larger than
            // that is still held whole until it is written.
            if (buffer.WrittenCount >= FlushBytes) await Flush();
        }
        writer.WriteEndArray();
        writer.WriteEndObject();
        // This last flush sends the closing brackets and any blocks still under the threshold.
        // Without it, a small chain would send nothing at all.
        await Flush();
        return;

        async Task Flush()
        {
            // This commits bytes the writer still holds, so WrittenMemory includes everything
            // written so far.
            writer.Flush();
            await output.WriteAsync(buffer.WrittenMemory, cancellationToken);
            // The same array is reused only after the stream write has finished with it.
            buffer.ResetWrittenCount();
        }
    }
}
