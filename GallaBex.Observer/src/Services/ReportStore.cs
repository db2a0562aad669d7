/*
 * Writes one completed audit into a new folder under the user's Documents directory: a readable
 * text report, an indented JSON report and the exact journal bytes that were checked. SaveAsync
 * returns the folder path, which OpenFolderAsync can then show in Windows Explorer.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Serialization;
using GallaBex.EVoting.Audit;

namespace GallaBex.Observer.Services;

/// <summary>
/// Папка проверки: отчёт в двух видах (читаемый — для человека, JSON — для публикации)
/// и сами проверенные журналы.
/// </summary>
public sealed class ReportStore
{
    /// <summary>
    /// Relaxed escaping keeps Cyrillic and other non-ASCII text readable in the published JSON
    /// instead of escape sequences; enums are written by name.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        Converters = { new JsonStringEnumConverter() },
    };

    public static string Root => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Наблюдатель");

    public async Task<string> SaveAsync(AuditReport report, AuditSources sources)
    {
        // The folder name uses local time to the second, so two saves of the same poll within one
        // second land in the same folder and overwrite its files.
        var folder = Path.Combine(
            Root, $"poll-{report.PollId}-{report.CheckedAt.ToLocalTime():yyyyMMdd-HHmmss}");
        Directory.CreateDirectory(folder);

        await File.WriteAllTextAsync(Path.Combine(folder, "отчёт.txt"), report.ToText());
        await File.WriteAllTextAsync(Path.Combine(folder, "отчёт.json"), JsonSerializer.Serialize(report, Json));
        // Journal file names use the poll id read from each journal itself, not the report's.
        await File.WriteAllBytesAsync(Path.Combine(folder, $"poll-{sources.Box.File.PollId}-ballot-box.json"), sources.Box.Bytes);
        if (sources.Registrar is { } registrar)
        {
            await File.WriteAllBytesAsync(Path.Combine(folder, $"poll-{registrar.File.PollId}-registrar.json"), registrar.Bytes);
        }
        return folder;
    }

    public static async Task OpenFolderAsync(string folder)
    {
        // The path is quoted so a folder with spaces reaches Explorer as one argument; the method
        // completes synchronously.
        Process.Start(new ProcessStartInfo("explorer.exe", $"\"{folder}\"") { UseShellExecute = true });
        await Task.CompletedTask;
    }
}
