/*
 * On a thread-pool task, builds one diagnostic zip from a snapshot. Fixed JSON sections come from
 * the snapshot, with device IDs hashed, and further sections come from the collectors. Each
 * section goes into its own file, then log tails and display pictures are added. report.txt is
 * written last, so its warnings include failing collectors, unavailable sections and unreadable
 * logs. The text is redacted as it is written; attachments are copied as they are.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading.Tasks;
using FT710Remote.Infrastructure;

namespace FT710Remote.Diagnostics;

/// <summary>
/// Writes a snapshot to one zip: report.txt with every section in turn, each section's own file,
/// the tails of the log files and the display pictures. Device identifiers are hashed and names
/// of the user and computer replaced (DiagnosticRedactor). Nothing is sent anywhere.
/// </summary>
public sealed class DiagnosticReportService
{
    // Letters and punctuation are written as they are, so redaction finds names in the text written.
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    /// <summary>
    /// Each collector adds one section. An exception from it becomes a warning instead.
    /// </summary>
    private static readonly IDiagnosticCollector[] Collectors = [new CatShareTimingDiagnosticCollector()];

    private static string DefaultFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FT710Remote", "Diagnostics");

    public Task<DiagnosticReportResult> CreateAsync(DiagnosticSnapshot snapshot, string? folder) =>
        Task.Run(() => Create(snapshot, folder ?? DefaultFolder));

    private static DiagnosticReportResult Create(DiagnosticSnapshot snapshot, string folder)
    {
        var warnings = new List<string>();
        var sections = new List<DiagnosticSection>(Sections(snapshot));
        foreach (var collector in Collectors)
        {
            // One failing collector costs only its own section.
            try { sections.Add(collector.Collect(snapshot)); }
            catch (Exception ex) { warnings.Add($"{collector.GetType().Name}: {ex.Message}"); }
        }
        // Added after the collector warnings, so those come first in the list.
        warnings.AddRange(sections.Where(s => !s.Available).Select(s => s.Title + ": data unavailable"));

        Directory.CreateDirectory(folder);
        // The milliseconds in the name keep reports made within the same second apart.
        var zipPath = Path.Combine(folder, $"710Console-diagnostics-{DateTime.Now:yyyyMMdd-HHmmss-fff}.zip");
        using (var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create))
        {
            // The summary is redacted only once, as a whole, when report.txt is written.
            var summary = new StringBuilder()
                .AppendLine($"710 Console {UpdateService.CurrentVersion.ToString(3)} ({(BuildFlavor.IsDev ? "DEV" : "Public")}) diagnostic report")
                .AppendLine($"Created {DateTime.UtcNow:u}; {Environment.OSVersion}; .NET {Environment.Version}")
                .AppendLine();
            foreach (var section in sections)
            {
                summary.AppendLine($"==== {section.Title} ====").AppendLine(section.Content).AppendLine();
                // The summary gets the section's Content, while its file gets FileContent. These
                // differ only for the display section.
                Write(zip, section.FileName, DiagnosticRedactor.Redact(section.FileContent));
            }
            summary.AppendLine("==== LOGS ====");
            foreach (var log in snapshot.Logs)
            {
                summary.AppendLine(AddLog(zip, log, warnings));
            }
            // Attachments are raw bytes, such as pictures, and are not redacted.
            foreach (var attachment in snapshot.Display?.Attachments ?? [])
            {
                using var stream = zip.CreateEntry("display/" + attachment.FileName).Open();
                stream.Write(attachment.Content);
            }
            // Placed after the logs, so warnings from unreadable logs are included.
            if (warnings.Count > 0)
            {
                summary.AppendLine().AppendLine("==== WARNINGS ====").AppendJoin(Environment.NewLine, warnings).AppendLine();
            }
            Write(zip, "report.txt", DiagnosticRedactor.Redact(summary.ToString()));
        }
        return new DiagnosticReportResult(zipPath, warnings);
    }

    private static IEnumerable<DiagnosticSection> Sections(DiagnosticSnapshot snapshot)
    {
        // Hashing keeps the same device comparable across reports without showing its ID.
        var audio = snapshot.Audio with
        {
            RadioRxId = DiagnosticRedactor.HashIdentifier(snapshot.Audio.RadioRxId),
            RadioTxId = DiagnosticRedactor.HashIdentifier(snapshot.Audio.RadioTxId),
            MicrophoneId = DiagnosticRedactor.HashIdentifier(snapshot.Audio.MicrophoneId),
            SpeakerId = DiagnosticRedactor.HashIdentifier(snapshot.Audio.SpeakerId),
            OpenRadioRxId = DiagnosticRedactor.HashIdentifier(snapshot.Audio.OpenRadioRxId),
            OpenRadioTxId = DiagnosticRedactor.HashIdentifier(snapshot.Audio.OpenRadioTxId),
            ValidatedRadioContainerId = DiagnosticRedactor.HashIdentifier(snapshot.Audio.ValidatedRadioContainerId),
            // The audio bridge notes an endpoint as "name | id".
            RecentEvents = snapshot.Audio.RecentEvents.Select(e => e.LastIndexOf(" | ", StringComparison.Ordinal) is var bar and >= 0
                ? e[..(bar + 3)] + DiagnosticRedactor.HashIdentifier(e[(bar + 3)..]) : e).ToArray(),
        };
        yield return JsonSection("RADIO", "radio.json", snapshot.Radio);
        yield return JsonSection("AUDIO", "audio.json", audio);
        yield return JsonSection("SCOPE", "scope.json", snapshot.Scope);
        yield return JsonSection("REMOTE", "remote.json", snapshot.Remote);
        yield return JsonSection("SETTINGS", "settings.json", snapshot.Settings);
        // Unavailable() writes its reason as the summary, the capture a description of the window.
        var display = snapshot.Display ?? DisplayDiagnosticState.Unavailable("the display was not captured");
        // The display section counts as unavailable exactly when its summary starts with
        // "Unavailable:".
        yield return new DiagnosticSection("DISPLAY", "display.json", display.Summary,
            JsonSerializer.Serialize(display.Data, Json),
            !display.Summary.StartsWith("Unavailable:", StringComparison.Ordinal));
    }

    private static DiagnosticSection JsonSection(string title, string fileName, object value)
    {
        var text = JsonSerializer.Serialize(value, Json);
        // A JSON section is always available, and the same text serves as its summary and its
        // file.
        return new DiagnosticSection(title, fileName, text, text, true);
    }

    /// <summary>
    /// The last MaximumBytes of the file, read while the program may still be writing it. A log
    /// that isn't there is normal (the feature wasn't used); one that can't be read is a warning.
    /// </summary>
    private static string AddLog(ZipArchive zip, DiagnosticLogSource log, List<string> warnings)
    {
        if (!File.Exists(log.Path))
        {
            // A missing log adds no warning.
            return $"{log.Name}: not present";
        }
        try
        {
            // Sharing read, write and delete lets the program keep writing or rotating the log
            // while it is read.
            using var file = new FileStream(log.Path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            // For a 300000-byte log with a 100000-byte maximum, reading starts at byte 200000; the
            // tail can begin partway through a line.
            long start = Math.Max(0, file.Length - log.MaximumBytes);
            file.Seek(start, SeekOrigin.Begin);
            using var reader = new StreamReader(file, Encoding.UTF8);
            var text = reader.ReadToEnd();
            Write(zip, "logs/" + log.Name, DiagnosticRedactor.Redact(text));
            return $"{log.Name}: {file.Length - start} of {file.Length} bytes";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            warnings.Add($"{log.Name}: {ex.Message}");
            return $"{log.Name}: unreadable";
        }
    }

    private static void Write(ZipArchive zip, string name, string text)
    {
        // UTF-8 is written without a byte order mark.
        using var writer = new StreamWriter(zip.CreateEntry(name).Open(), new UTF8Encoding(false));
        writer.Write(text);
    }
}
