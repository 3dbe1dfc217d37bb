namespace FT710Remote.Scope;

/// <summary>The GPU scope's diagnostic log in the temp folder, beside the scope reader's; it goes into support reports.</summary>
public static class ScopeGpuLog
{
    private static readonly object Gate = new();

    public static string Path { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "ft710_scope_gpu.log");

    /// <summary>Appends a timestamped line; a failed write is dropped, the log is diagnostic only.</summary>
    public static void Write(string message)
    {
        lock (Gate)
        {
            try { System.IO.File.AppendAllText(Path, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {message}\n"); }
            catch (Exception e) when (e is System.IO.IOException or UnauthorizedAccessException) { }
        }
    }
}
