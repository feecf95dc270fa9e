/*
 * Cleans up an install root after an update attempt by restoring or discarding the runtime backup,
 * then sweeping old version folders, state files and the update cache. After handles a known
 * result string, while Recover takes the install lock and decides from the journal's phase. Both
 * paths end in Sweep, which builds a set of versions to keep and deletes the rest. Sweep deletes
 * numbered version folders only when a kept version folder exists on disk. Every deletion skips
 * reparse points and swallows IO and access errors, so cleanup is best effort and may leave items
 * behind.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Selvonix.Install;

public static class InstallCleanup
{
    /// <summary>
    /// Resolves under the per-user local application data folder and ends in
    /// Selvonix2/update-cache, so it passes IsCache.
    /// </summary>
    public static string DefaultCache() =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Selvonix2",
            "update-cache");

    /// <summary>
    /// "ok" keeps only TargetVersion and clears cache and state. "rolled-back" keeps the current or
    /// previous version. "failed", "precondition" and "cancelled" keep current and previous but
    /// leave state and cache alone. Any other result only reads the current version and returns.
    /// </summary>
    public static void After(string root, InstallOperation operation, string result, string? cacheDirectory = null)
    {
        string? current = InstallJournal.ReadCurrent(root);
        if (result == "ok")
        {
            DeleteOwnedTree(Path.Combine(root, "state", "runtime-backup"));
        }
        else if (result is "rolled-back" or "failed" or "precondition" or "cancelled")
        {
            // RestoreRuntime consumes the backup by moving it into update-runtime, so the backup
            // is gone afterwards unless the move was skipped.
            RestoreRuntime(root);
        }

        if (result == "ok")
        {
            // The installer package is deleted only if it lies under the cache or the temp
            // Selvonix2 folder, and then the whole cache is emptied.
            Sweep(
                root,
                operation.TargetVersion,
                operation.InstallerPath,
                clearCache: true,
                keepNewestPart: false,
                clearState: true,
                preserveVersions: null,
                cacheDirectory: cacheDirectory);
            return;
        }

        if (result == "rolled-back")
        {
            // When no current version is recorded, PreviousVersion becomes the one version kept.
            Sweep(
                root,
                current ?? operation.PreviousVersion,
                operation.InstallerPath,
                clearCache: true,
                keepNewestPart: false,
                clearState: true,
                preserveVersions: null,
                cacheDirectory: cacheDirectory);
            return;
        }

        // An unrecognised result has already skipped RestoreRuntime above and now skips the sweep
        // as well.
        if (result is not ("failed" or "precondition" or "cancelled"))
        {
            return;
        }

        // Passing this list, even empty, turns on version deletion in Sweep. An empty list still
        // deletes nothing there, because keptInstallPresent needs a kept folder.
        var preserve = new List<string>();
        if (!string.IsNullOrEmpty(current))
        {
            preserve.Add(current);
        }

        if (!string.IsNullOrEmpty(operation.PreviousVersion))
        {
            preserve.Add(operation.PreviousVersion);
        }

        // With clearState and clearCache false and no package path, only unkept numbered version
        // folders can go. Journal-related state files and the cache stay for a later run.
        Sweep(
            root,
            null,
            null,
            clearCache: false,
            keepNewestPart: false,
            clearState: false,
            preserveVersions: preserve,
            cacheDirectory: cacheDirectory);
    }

    /// <summary>
    /// If the lock is not obtained, this returns at once without cleaning anything. The using
    /// releases the lock after RecoverCore, and the listed exception types end recovery silently.
    /// </summary>
    public static void Recover(string root)
    {
        try
        {
            using InstallLock? installLock = InstallLock.TryAcquire(root, 0);
            if (installLock == null)
            {
                return;
            }

            RecoverCore(root);
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException or JsonException)
        {
        }
    }

    private static void RecoverCore(string root)
    {
        // With no journal but a known current version, leftovers are cleared while the newest
        // cache .part file and its .meta are kept.
        InstallOperation? operation = InstallJournal.Load(root);
        string? current = InstallJournal.ReadCurrent(root);
        if (operation is null)
        {
            if (!string.IsNullOrEmpty(current))
            {
                DeleteOwnedTree(Path.Combine(root, "state", "runtime-backup"));
                Sweep(root, current, null, clearCache: false, keepNewestPart: true, clearState: true);
            }

            return;
        }

        // A failed phase restores the runtime and sweeps as After does for rolled-back, but keeps
        // the newest .part instead of clearing the cache.
        if (operation.Phase == "failed")
        {
            RestoreRuntime(root);
            Sweep(root, current ?? operation.PreviousVersion, null, clearCache: false, keepNewestPart: true, clearState: true);
            return;
        }

        // A confirming attempt whose ready marker is at least two minutes old is finished as a
        // success. The receipt is saved before the journal is cleared, so an interruption between
        // the two leaves the journal for the next Recover, which writes the receipt again.
        if (operation.Phase == "confirming"
            && current == operation.TargetVersion
            && InstallJournal.IsReady(root, operation.AttemptId)
            && ReadyIsStale(root))
        {
            new UpdateReceipt(operation.AttemptId, operation.TargetVersion, "ok", DateTimeOffset.UtcNow).Save(root);
            InstallJournal.Clear(root);
            DeleteOwnedTree(Path.Combine(root, "state", "runtime-backup"));
            Sweep(root, operation.TargetVersion, operation.InstallerPath, clearCache: true, keepNewestPart: false, clearState: true);
            return;
        }

        // Any other phase counts as still in progress, so current, target and previous versions
        // are all kept and no state file is removed.
        var preserve = new List<string>();
        if (!string.IsNullOrEmpty(current))
        {
            preserve.Add(current);
        }

        if (!string.IsNullOrEmpty(operation.TargetVersion))
        {
            preserve.Add(operation.TargetVersion);
        }

        if (!string.IsNullOrEmpty(operation.PreviousVersion))
        {
            preserve.Add(operation.PreviousVersion);
        }

        Sweep(root, null, null, clearCache: false, keepNewestPart: false, clearState: false, preserveVersions: preserve);
    }

    /// <summary>
    /// keepVersion and preserveVersions merge into one keep set. Version folders go first, then
    /// state files when clearState is set, then package and cache only if the cache path passes
    /// IsCache.
    /// </summary>
    public static void Sweep(
        string root,
        string? keepVersion,
        string? packagePath = null,
        bool clearCache = false,
        bool keepNewestPart = false,
        bool clearState = true,
        IReadOnlyCollection<string>? preserveVersions = null,
        string? cacheDirectory = null)
    {
        DeltaPackage.Under(root, "versions");
        DeltaPackage.Under(root, "state");
        // Matching ignores case, so a folder named "V2.0" is kept for a keep entry "v2.0".
        var keep = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (!string.IsNullOrEmpty(keepVersion))
        {
            keep.Add(keepVersion);
        }

        if (preserveVersions != null)
        {
            foreach (string version in preserveVersions)
            {
                if (!string.IsNullOrEmpty(version))
                {
                    keep.Add(version);
                }
            }
        }

        string versions = Path.Combine(root, "versions");
        if (Directory.Exists(versions))
        {
            string versionsFull = Path.GetFullPath(versions);
            // Example: keep {"2.1"} with no versions/2.1 folder gives false, and then no version
            // folder is deleted at all.
            bool keptInstallPresent = Directory.GetDirectories(versions)
                .Any(dir => keep.Contains(Path.GetFileName(dir)) && !IsReparse(dir));
            foreach (string directory in Directory.GetDirectories(versions))
            {
                string full = Path.GetFullPath(directory);
                // Skips entries whose resolved full path is not strictly under versions.
                if (!IsInside(full, versionsFull))
                {
                    continue;
                }

                if (Directory.Exists(directory) && IsReparse(directory))
                {
                    continue;
                }

                string name = Path.GetFileName(full);
                // A kept version is never deleted itself; only its update subfolder is cleared,
                // and only when clearState is set.
                if (keep.Contains(name))
                {
                    if (clearState)
                    {
                        DeleteOwnedTree(Path.Combine(full, "update"));
                    }
                }
                else if (keep.Count != 0 || preserveVersions != null || !string.IsNullOrEmpty(keepVersion))
                {
                    if (keptInstallPresent && Regex.IsMatch(name, @"^\d+\.\d+(\.\d+){0,2}$"))
                    {
                        DeleteOwnedTree(full);
                    }
                }
            }
        }

        if (clearState)
        {
            DeleteOwnedTree(Path.Combine(root, "state", "helper"));
            foreach (string file in new[] { "job.json", "result.txt", "ready.json" })
            {
                DeleteFile(Path.Combine(root, "state", file));
            }

            // GetFiles here is top-level only, so .tmp files in subfolders of root are untouched.
            foreach (string temporary in Directory.Exists(root) ? Directory.GetFiles(root, "*.tmp") : Array.Empty<string>())
            {
                DeleteFile(temporary);
            }

            string state = Path.Combine(root, "state");
            // delta-* workspaces directly under state are removed whole.
            foreach (string workspace in Directory.Exists(state) ? Directory.GetDirectories(state, "delta-*") : Array.Empty<string>())
            {
                DeleteOwnedTree(workspace);
            }

            foreach (string temporary in Directory.Exists(state) ? Directory.GetFiles(state, "*.tmp") : Array.Empty<string>())
            {
                DeleteFile(temporary);
            }
        }

        string cache = cacheDirectory ?? DefaultCache();
        if (!IsCache(cache))
        {
            return;
        }

        // The package is removed whenever a path is given, even if the cache itself is not
        // cleared.
        if (!string.IsNullOrEmpty(packagePath))
        {
            DeletePackage(packagePath, cache);
        }

        if (clearCache)
        {
            // A full clear wins over keepNewestPart, so when both are set nothing is kept.
            ClearCache(cache, keepNewestPart: false);
            return;
        }

        if (keepNewestPart)
        {
            ClearCache(cache, keepNewestPart: true);
        }
    }

    private static bool ReadyIsStale(string root)
    {
        string ready = Path.Combine(root, "state", "ready.json");
        // A missing ready.json counts as not stale.
        return File.Exists(ready)
            && DateTime.UtcNow - File.GetLastWriteTimeUtc(ready) >= TimeSpan.FromMinutes(2);
    }

    private static void ClearCache(string cache, bool keepNewestPart)
    {
        if (!Directory.Exists(cache))
        {
            return;
        }

        DeltaPackage.Under(cache, "probe");
        // Sorted newest first by write time, so skipping one keeps the most recently written
        // .delta folder.
        string[] deltas = Directory.GetDirectories(cache, "*.delta")
            .OrderByDescending(Directory.GetLastWriteTimeUtc)
            .ToArray();
        foreach (string delta in deltas.Skip(keepNewestPart ? 1 : 0))
        {
            DeleteOwnedTree(delta);
        }

        string? newestPart = null;
        DateTime newestTime = DateTime.MinValue;
        if (keepNewestPart)
        {
            foreach (string part in Directory.GetFiles(cache, "*.part"))
            {
                DateTime written = File.GetLastWriteTimeUtc(part);
                // With >=, equal timestamps let the later enumerated file win.
                if (newestPart == null || written >= newestTime)
                {
                    newestPart = part;
                    newestTime = written;
                }
            }
        }

        // When newestPart is null, including when no .part file exists, every top-level file in
        // the cache is deleted.
        foreach (string file in Directory.GetFiles(cache))
        {
            if (newestPart == null
                || (!string.Equals(file, newestPart, StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(file, newestPart + ".meta", StringComparison.OrdinalIgnoreCase)))
            {
                DeleteFile(file);
            }
        }
    }

    private static void DeletePackage(string packagePath, string cache)
    {
        // GetFullPath collapses ".." segments, so the containment check judges where the path
        // really resolves.
        string full = Path.GetFullPath(packagePath);
        // The package is deleted only under the cache or the temp Selvonix2 folder. Its .part and
        // .meta companions go with it. For example, a.zip removes a.zip, a.part, a.zip.meta and
        // a.part.meta.
        if (!IsInside(full, Path.GetFullPath(cache))
            && !IsInside(full, Path.Combine(Path.GetTempPath(), "Selvonix2")))
        {
            return;
        }

        DeleteFile(full);
        DeleteFile(Path.ChangeExtension(full, ".part"));
        DeleteFile(full + ".meta");
        DeleteFile(Path.ChangeExtension(full, ".part") + ".meta");
    }

    /// <summary>
    /// This matches only a path ending in Selvonix2/update-cache. A wrong cacheDirectory makes the
    /// sweep skip all cache and package deletion rather than empty an unrelated folder.
    /// </summary>
    private static bool IsCache(string path) =>
        Path.TrimEndingDirectorySeparator(Path.GetFullPath(path))
            .EndsWith(Path.Combine("Selvonix2", "update-cache"), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Appending the separator stops "update-cache2" from counting as inside "update-cache". The
    /// parent itself is not counted as inside.
    /// </summary>
    private static bool IsInside(string full, string parent)
    {
        string parentFull = Path.TrimEndingDirectorySeparator(Path.GetFullPath(parent));
        return full.StartsWith(parentFull + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsReparse(string path) =>
        (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0;

    private static void DeleteFile(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                if (IsReparse(path))
                {
                    return;
                }

                // Clearing attributes such as ReadOnly lets File.Delete remove the file. A
                // reparse-point file is left in place.
                File.SetAttributes(path, FileAttributes.Normal);
                File.Delete(path);
            }
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException)
        {
        }
    }

    public static void RestoreRuntime(string root)
    {
        // The returned path is the one used for the backup here, and update-runtime is resolved
        // the same way.
        string backup = DeltaPackage.Under(root, "state/runtime-backup");
        if (!Directory.Exists(backup))
        {
            return;
        }

        string runtime = DeltaPackage.Under(root, "update-runtime");
        DeleteOwnedTree(runtime);
        // Directory.Move needs the destination absent. If any runtime file survived deletion, the
        // backup stays where it is.
        if (!Directory.Exists(runtime))
        {
            Directory.Move(backup, runtime);
        }
    }

    /// <summary>
    /// Deletes files, then subfolders depth-first, then the folder itself. Reparse points are never
    /// followed or removed. The non-recursive Directory.Delete throws if anything remained, and
    /// that error is swallowed, leaving a partial tree.
    /// </summary>
    public static void DeleteOwnedTree(string path)
    {
        if (!Directory.Exists(path) || IsReparse(path))
        {
            return;
        }

        try
        {
            DeltaPackage.Under(path, "probe");
            foreach (string file in Directory.EnumerateFiles(path))
            {
                if (!IsReparse(file))
                {
                    DeleteFile(file);
                }
            }

            foreach (string directory in Directory.EnumerateDirectories(path))
            {
                DeleteOwnedTree(directory);
            }

            Directory.Delete(path, false);
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException)
        {
        }
    }
}
