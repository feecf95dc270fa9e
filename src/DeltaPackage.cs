/*
 * Builds a new application version from a JSON manifest plus hash-named blobs, and swaps in a new
 * helper runtime. Install validates the manifest, then, for each file, reuses the matching file
 * from the current version or runtime when its size and SHA-256 agree, or else the blob. It copies
 * each file into a fresh temp tree under state/ and re-verifies it. The app tree then moves to
 * versions/<version>, and the helper tree replaces update-runtime after that is moved to a backup.
 * Under confines every path to a root, and Relaxed retries file operations blocked by other
 * processes.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Selvonix.Install;

public static class DeltaPackage
{
    /// <summary>
    /// Property names match case-insensitively, so manifest keys in any casing bind.
    /// </summary>
    internal static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };
    public static string Hash(string path)
    {
        // Opening through OpenShared lets hashing read files other processes hold open for writing
        // or deletion; the hex is lowercased to match the manifest format.
        using var file = OpenShared(path);
        return Convert.ToHexString(SHA256.HashData(file)).ToLowerInvariant();
    }

    private static FileStream OpenShared(string path)
    {
        FileStream? opened = null;
        // Relaxed either completes the lambda or throws, so opened is assigned whenever this
        // returns.
        Relaxed(() => { opened = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete); }, path);
        return opened!;
    }

    public static bool Matches(string path, DeltaFile file) =>
        File.Exists(path) && new FileInfo(path).Length == file.Size && Hash(path).Equals(file.Sha256, StringComparison.OrdinalIgnoreCase);

    public static string Under(string root, string relative)
    {
        // Rejects empty, absolute, backslash or colon paths, "." or ".." segments, trailing dots
        // or spaces, and device names such as "con" or "COM1.txt".
        if (string.IsNullOrEmpty(relative) || relative.Contains('\\') || relative.Contains(':') || relative.StartsWith("/") ||
            relative.Split('/').Any(x => x is "" or "." or ".." || x.EndsWith('.') || x.EndsWith(' ') ||
                x.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || Regex.IsMatch(x, "^(CON|PRN|AUX|NUL|COM[0-9]|LPT[0-9])(\\.|$)", RegexOptions.IgnoreCase)))
            throw new InvalidDataException("delta-path");
        var target = Path.GetFullPath(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar)));
        var rootFull = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
        // The separator suffix rejects the root itself and siblings such as root "C:\r" with
        // target "C:\r2\x".
        if (!target.StartsWith(rootFull + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("delta-path");
        // Walks from the target up to the volume root, so a link in any existing ancestor,
        // including above root, is refused.
        for (var node = target; node != null; node = Path.GetDirectoryName(node))
            if ((File.Exists(node) || Directory.Exists(node)) && (File.GetAttributes(node) & FileAttributes.ReparsePoint) != 0)
                throw new InvalidDataException("delta-link");
        return target;
    }

    public static void Validate(DeltaManifest manifest, string version, string? packageHash = null)
    {
        // packageHash is checked only when supplied, with exact ordinal comparison; the file count
        // must be 1 to 20000.
        if (manifest.Schema != 1 || manifest.Product != "desktop-v2" || manifest.Arch != "win-x64" || manifest.Version != version ||
            !Regex.IsMatch(version, "^\\d+\\.\\d+\\.\\d+$") || packageHash != null && manifest.PackageSha256 != packageHash ||
            manifest.Files is not { Length: > 0 and <= 20000 }) throw new InvalidDataException("delta-identity");
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var f in manifest.Files)
        {
            // Duplicate paths are caught case-insensitively, and the hash must already be
            // lowercase hex.
            if (f == null || string.IsNullOrWhiteSpace(f.Path) || !paths.Add(f.Path) || (!f.Path.StartsWith("app/") && !f.Path.StartsWith("helper/")) ||
                f.Size is < 0 or > 2147483648 || f.PackedSize is <= 0 or > 2147483648 || !Regex.IsMatch(f.Sha256 ?? "", "^[0-9a-f]{64}$"))
                throw new InvalidDataException("delta-file");
            // Only the path checks matter here; the returned path is discarded.
            Under(Path.GetTempPath(), f.Path);
        }
        if (!paths.Contains("app/Selvonix.exe") || !paths.Contains("helper/Selvonix.Update.exe")) throw new InvalidDataException("delta-entry");
        foreach (var path in paths)
            for (var slash = path.LastIndexOf('/'); slash > 0; slash = path.LastIndexOf('/', slash - 1))
                if (paths.Contains(path[..slash])) throw new InvalidDataException("delta-collision");
        // Entries with one hash read the same blob, so they must agree on size and packed size.
        foreach (var g in manifest.Files.GroupBy(x => x.Sha256))
            if (g.Select(x => (x.Size, x.PackedSize)).Distinct().Count() != 1) throw new InvalidDataException("delta-blob-conflict");
    }

    public static string? Existing(string root, string? current, DeltaFile file)
    {
        // Strips "helper/" (7 chars) or "app/" (4 chars); null without a valid current version
        // means only blobs are used.
        if (file.Path.StartsWith("helper/")) return Under(root, "update-runtime/" + file.Path[7..]);
        return current != null && Regex.IsMatch(current, @"^\d+\.\d+\.\d+$") ? Under(root, "versions/" + current + "/" + file.Path[4..]) : null;
    }

    public static void Install(string root, string manifestPath, string version)
    {
        var manifest = JsonSerializer.Deserialize<DeltaManifest>(File.ReadAllText(manifestPath), Json) ?? throw new InvalidDataException("delta-manifest");
        Validate(manifest, version);
        // Blobs are looked up beside the manifest as "<sha256>.blob".
        var blobs = Path.GetDirectoryName(manifestPath)!;
        var current = InstallJournal.ReadCurrent(root);
        var target = Under(root, "versions/" + version);
        if (Directory.Exists(target)) throw new IOException("delta-target-exists");
        var runtime = Under(root, "update-runtime");
        var runtimeBackup = Under(root, "state/runtime-backup");
        if (Directory.Exists(runtimeBackup)) throw new IOException("runtime-backup-exists");
        var temp = Under(root, "state/delta-" + Guid.NewGuid().ToString("N"));
        try
        {
            foreach (var f in manifest.Files)
            {
                var existing = Existing(root, current, f);
                var source = existing != null && Matches(existing, f) ? existing : Under(blobs, f.Sha256 + ".blob");
                // A reused file that failed to match falls to the blob, which is checked here.
                if (!Matches(source, f)) throw new InvalidDataException("delta-hash");
                var dest = Under(temp, f.Path);
                Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                CopyRelaxed(source, dest);
                // Re-hashing the copy catches a source that changed during the copy.
                if (!Matches(dest, f)) throw new InvalidDataException("delta-copy");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            MoveRelaxed(Path.Combine(temp, "app"), target);
            // The app move comes first, so a failed helper swap leaves the new version directory
            // in place.
            if (Directory.Exists(runtime)) MoveRelaxed(runtime, runtimeBackup);
            try { MoveRelaxed(Path.Combine(temp, "helper"), runtime); }
            catch { if (Directory.Exists(runtimeBackup) && !Directory.Exists(runtime)) MoveRelaxed(runtimeBackup, runtime); throw; }
        }
        finally { InstallCleanup.DeleteOwnedTree(temp); }
    }

    private static void CopyRelaxed(string source, string destination) =>
        Relaxed(() => File.Copy(source, destination), source);

    private static void MoveRelaxed(string source, string destination) =>
        Relaxed(() => Directory.Move(source, destination), source);

    /// <summary>
    /// Up to 120 attempts 250 ms apart for sharing conflicts; the last becomes an IOException
    /// naming the path, and other errors propagate at once.
    /// </summary>
    private static void Relaxed(Action action, string path)
    {
        for (int attempt = 1;; attempt++)
        {
            try { action(); return; }
            catch (Exception ex) when (IsSharingConflict(ex) && attempt < 120) { Thread.Sleep(250); }
            catch (Exception ex) when (IsSharingConflict(ex)) { throw new IOException("locked: " + path, ex); }
        }
    }

    /// <summary>
    /// Low 16 bits of HResult hold the Win32 code: 5 access denied, 32 sharing violation, 33 lock
    /// violation.
    /// </summary>
    private static bool IsSharingConflict(Exception ex) => ex is UnauthorizedAccessException || (ex is IOException io && (io.HResult & 0xffff) is 5 or 32 or 33);
}
