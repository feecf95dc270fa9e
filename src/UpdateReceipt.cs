/*
 * Persists an update attempt's outcome as JSON in state/update-result.json under root; Read
 * returns null when no file exists.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
namespace Selvonix.Install;

public sealed record UpdateReceipt(string AttemptId, string Version, string Result, DateTimeOffset FinishedAt)
{
    public static UpdateReceipt? Read(string root)
    {
        string path = Path.Combine(root, "state", "update-result.json");
        if (!File.Exists(path))
            return null;
        return JsonSerializer.Deserialize<UpdateReceipt>(File.ReadAllText(path));
    }
    public void Save(string root)
    {
        string path = Path.Combine(root, "state", "update-result.json");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Writing to a .tmp sibling and then moving it over keeps a half-written file from ever
        // having the real name.
        File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(this));
        File.Move(path + ".tmp", path, true);
    }
}
