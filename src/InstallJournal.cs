using System.Text.Json;

namespace Selvonix.Install;

/// <summary>
/// Reads what the library's caller writes under the install root: current.txt, state/job.json
/// for the attempt in progress and state/ready.json once the new version has started.
/// </summary>
public static class InstallJournal
{
    private sealed record ReadyMarker(string? AttemptId);

    public static string? ReadCurrent(string root)
    {
        // The text stays raw: DeltaPackage.Existing checks its shape before using it as a path.
        string path = Path.Combine(root, "current.txt");
        return File.Exists(path) ? File.ReadAllText(path).Trim() : null;
    }

    public static InstallOperation? Load(string root)
    {
        // A missing file gives null, but malformed JSON throws.
        string path = Path.Combine(root, "state", "job.json");
        return File.Exists(path) ? JsonSerializer.Deserialize<InstallOperation>(File.ReadAllText(path), DeltaPackage.Json) : null;
    }

    public static bool IsReady(string root, string attemptId)
    {
        string path = Path.Combine(root, "state", "ready.json");
        return File.Exists(path) && JsonSerializer.Deserialize<ReadyMarker>(File.ReadAllText(path), DeltaPackage.Json)?.AttemptId == attemptId;
    }

    public static void Clear(string root) => File.Delete(Path.Combine(root, "state", "job.json"));
}
