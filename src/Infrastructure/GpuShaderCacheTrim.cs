using System.IO;

namespace FT710Remote.Infrastructure;

/// <summary>
/// The scope compiles its shaders into ShaderCache as "entry-hash.cso", a new file whenever a
/// shader's source changes, so each release leaves the last one's files behind. Only the newest
/// file of each entry point is the one in use; the others are deleted, once at start-up and then
/// every hour (a file in use is left for the next pass).
/// </summary>
public static class GpuShaderCacheTrim
{
    private static readonly string Folder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FT710Remote", "ShaderCache");

    private static Timer? _timer;

    public static void TrimPending()
    {
        try
        {
            var superseded = new DirectoryInfo(Folder).GetFiles("*.cso")
                .GroupBy(file => file.Name[..Math.Max(0, file.Name.LastIndexOf('-'))])
                .SelectMany(entry => entry.OrderByDescending(file => file.LastWriteTimeUtc).Skip(1));
            foreach (var file in superseded)
            {
                try { file.Delete(); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // No cache yet.
        }
    }

    /// <summary>The first pass waits a minute, for the scope's warm-up to write this run's shaders.</summary>
    public static void Start() => _timer ??= new Timer(_ => TrimPending(), null, TimeSpan.FromMinutes(1), TimeSpan.FromHours(1));
}
