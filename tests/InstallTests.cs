/*
 * Tests the install library against a temporary root that each test instance creates and deletes,
 * filling it with small text files laid out as versions, update runtime, state files and packages.
 * Helpers write, read and probe paths relative to that root. Entry builds manifest rows whose size
 * and lowercase hex SHA-256 match their text, so blobs named by hash line up with their entries.
 * Two builders set up a tree before an update and a tree after an attempt. The facts run version
 * parsing, path policy, locking, receipts, validation, delta install, cleanup and recovery against
 * those trees.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Selvonix.Install.Tests;

public sealed class InstallTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each fact, so every test gets its own empty directory, and
    /// Dispose deletes it recursively.
    /// </summary>
    private readonly string root = Directory.CreateTempSubdirectory("selvonix-").FullName;

    public void Dispose() => Directory.Delete(root, true);

    private string Write(string relative, string text)
    {
        string path = Path.Combine(root, relative);
        // Missing parent folders are created first, so fixtures can name nested paths such as
        // versions/1.0.0/Selvonix.exe directly.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        // The full path is returned so callers can pass it on, as the recovery test does with
        // SetLastWriteTimeUtc.
        return path;
    }

    /// <summary>
    /// Path.Exists is true for files and directories alike, so one probe serves both kinds of
    /// leftovers.
    /// </summary>
    private bool Has(string relative) => Path.Exists(Path.Combine(root, relative));

    private string Read(string relative) => File.ReadAllText(Path.Combine(root, relative));

    /// <summary>
    /// Size and hash come from the same UTF-8 bytes, so "exe 2" gives a size of 5 and the hex
    /// digest that names its blob file.
    /// </summary>
    private static DeltaFile Entry(string path, string text) =>
        new(path, Encoding.UTF8.GetByteCount(text), Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant(), 1);

    /// <summary>
    /// The identity fields are fixed, and tests change one with a with-expression, as Product =
    /// "other" does, to break exactly one rule.
    /// </summary>
    private static DeltaManifest Manifest(params DeltaFile[] files) => new(1, "desktop-v2", "win-x64", "1.1.0", "", files);

    private static void OnAnotherThread(Action action)
    {
        // The action runs on a thread other than the one holding the lock, and Join blocks until
        // it ends, so a flag it sets can be asserted afterwards.
        var thread = new Thread(() => action());
        thread.Start();
        thread.Join();
    }

    /// <summary>
    /// Version 1.0.0 is current with an update runtime; 1.1.0 is offered with a changed exe, an
    /// unchanged data file and a new helper.
    /// </summary>
    private string CurrentAndManifest(bool withExeBlob)
    {
        // The trailing newline checks that ReadCurrent trims the stored version.
        Write("current.txt", "1.0.0\n");
        Write("versions/1.0.0/Selvonix.exe", "exe 1");
        Write("versions/1.0.0/data.txt", "data");
        Write("update-runtime/Selvonix.Update.exe", "helper 1");
        // data.txt matches the current version and gets no blob, so a correct result for it can
        // only come from versions/1.0.0.
        var manifest = Manifest(Entry("app/Selvonix.exe", "exe 2"), Entry("app/data.txt", "data"), Entry("helper/Selvonix.Update.exe", "helper 2"));
        // Leaving out the exe blob lets the failure test hit delta-hash while the helper blob is
        // still present.
        if (withExeBlob) Write("package/" + manifest.Files[0].Sha256 + ".blob", "exe 2");
        Write("package/" + manifest.Files[2].Sha256 + ".blob", "helper 2");
        return Write("package/manifest.json", JsonSerializer.Serialize(manifest));
    }

    /// <summary>
    /// Version 1.1.0 is current after an attempt from 1.0.0, with 0.9.0 left over, the old runtime
    /// backed up, state files and a cache.
    /// </summary>
    private string AfterAnAttempt()
    {
        Write("current.txt", "1.1.0");
        // Three versions exist so cleanup can be seen to tell the current one, the one Attempt
        // replaced and an older leftover apart.
        foreach (var version in new[] { "0.9.0", "1.0.0", "1.1.0" }) Write($"versions/{version}/Selvonix.exe", version);
        Write("update-runtime/Selvonix.Update.exe", "helper 2");
        Write("state/runtime-backup/Selvonix.Update.exe", "helper 1");
        Write("state/job.json", "{}");
        Write("state/ready.json", "{}");
        Write("Selvonix2/update-cache/a.zip", "package");
        // The cache folder sits inside the root, so Dispose removes it along with everything else.
        return Path.Combine(root, "Selvonix2", "update-cache");
    }

    /// <summary>
    /// This matches AfterAnAttempt: 1.1.0 replaced 1.0.0, in phase "confirming"; tests derive
    /// variants from it with with-expressions.
    /// </summary>
    private static readonly InstallOperation Attempt = new("a1", "1.1.0", "1.0.0", null, "confirming");

    [Fact]
    public void AppVersion_ParsesUpToFourPartsAndComparesNumerically()
    {
        Assert.True(AppVersion.TryParse("1.2", out var twoParts));
        Assert.Equal(new AppVersion(1, 2, 0), twoParts);
        Assert.True(AppVersion.TryParse("1.2.3.4", out var four));
        Assert.Equal(new AppVersion(1, 2, 3), four);
        Assert.False(AppVersion.TryParse("x", out _));
        // A part too large for an int is refused rather than wrapped.
        Assert.False(AppVersion.TryParse("1.99999999999", out _));

        // Parts compare as numbers, so 10 beats 9, while unparsable input throws instead of
        // ordering.
        Assert.True(AppVersion.Compare("1.10", "1.9") > 0);
        Assert.Throws<FormatException>(() => AppVersion.Compare("x", "1.0"));
        Assert.Throws<FormatException>(() => AppVersion.Compare("1.0", "1.99999999999"));
    }

    [Fact]
    public void InstallPathPolicy_AcceptsARootedFolderAndRefusesRelativeAndRootPaths()
    {
        Assert.True(InstallPathPolicy.TryAccept(root, out _));
        Assert.False(InstallPathPolicy.TryAccept("apps/Selvonix2", out var relative));
        Assert.Equal("path", relative);
        // A drive root is rooted but still refused, with its own reason "root".
        Assert.False(InstallPathPolicy.TryAccept(Path.GetPathRoot(root)!, out var driveRoot));
        Assert.Equal("root", driveRoot);
    }

    [Fact]
    public void InstallPaths_DiscoverRootFindsTheRootAboveVersions()
    {
        Assert.Equal(root, InstallPaths.DiscoverRoot(Path.Combine(root, "versions", "1.0.0", "Selvonix.exe")));
        // Only a parent folder named versions marks the root, so the same layout under bin yields
        // null.
        Assert.Null(InstallPaths.DiscoverRoot(Path.Combine(root, "bin", "1.0.0", "Selvonix.exe")));
    }

    [Fact]
    public void InstallLock_KeepsOtherHoldersOutUntilDisposed()
    {
        bool taken = true;
        // The first holder stays alive for the whole call on the other thread, which then gets
        // null.
        using (InstallLock.TryAcquire(root))
            OnAnotherThread(() => { using var other = InstallLock.TryAcquire(root); taken = other != null; });
        Assert.False(taken);
        OnAnotherThread(() => { using var other = InstallLock.TryAcquire(root); taken = other != null; });
        Assert.True(taken);
    }

    [Fact]
    public void UpdateReceipt_SaveThenReadGivesTheSameReceipt()
    {
        // Read gives null before anything is saved, and record equality then compares every field
        // of the round trip.
        Assert.Null(UpdateReceipt.Read(root));
        var receipt = new UpdateReceipt("a1", "1.1.0", "ok", DateTimeOffset.UtcNow);
        receipt.Save(root);
        Assert.Equal(receipt, UpdateReceipt.Read(root));
    }

    [Fact]
    public void DeltaPackage_ValidateRefusesEachBrokenRuleWithItsOwnMessage()
    {
        DeltaFile exe = Entry("app/Selvonix.exe", "exe"), helper = Entry("helper/Selvonix.Update.exe", "helper");
        // Each refusal below adds or changes one thing in this valid manifest, so each message
        // points to a single rule.
        DeltaPackage.Validate(Manifest(exe, helper), "1.1.0");

        string Refusal(DeltaManifest manifest) => Assert.Throws<InvalidDataException>(() => DeltaPackage.Validate(manifest, "1.1.0")).Message;
        Assert.Equal("delta-identity", Refusal(Manifest(exe, helper) with { Product = "other" }));
        Assert.Equal("delta-path", Refusal(Manifest(exe, helper, Entry("app/../x", "x"))));
        // With the helper entry missing, the manifest is refused as delta-entry.
        Assert.Equal("delta-entry", Refusal(Manifest(exe)));
        // A file whose path runs under another file's path cannot exist on disk.
        Assert.Equal("delta-collision", Refusal(Manifest(exe, helper, Entry("app/Selvonix.exe/x", "x"))));
        // Two entries with the same hash but different sizes cannot share one blob.
        Assert.Equal("delta-blob-conflict", Refusal(Manifest(exe, helper, Entry("app/copy.exe", "exe") with { Size = 99 })));
    }

    [Fact]
    public void DeltaPackage_InstallBuildsTheNewVersionFromTheCurrentOneAndBlobs()
    {
        DeltaPackage.Install(root, CurrentAndManifest(withExeBlob: true), "1.1.0");

        Assert.Equal("exe 2", Read("versions/1.1.0/Selvonix.exe"));
        Assert.Equal("data", Read("versions/1.1.0/data.txt"));
        Assert.Equal("helper 2", Read("update-runtime/Selvonix.Update.exe"));
        // The old runtime is backed up before the new helper replaces it, and the old version
        // stays in place.
        Assert.Equal("helper 1", Read("state/runtime-backup/Selvonix.Update.exe"));
        Assert.Equal("exe 1", Read("versions/1.0.0/Selvonix.exe"));
    }

    [Fact]
    public void DeltaPackage_InstallWithAMissingBlobOrALeftoverBackupFailsAndLeavesNoNewVersion()
    {
        string manifest = CurrentAndManifest(withExeBlob: false);
        Assert.Equal("delta-hash", Assert.Throws<InvalidDataException>(() => DeltaPackage.Install(root, manifest, "1.1.0")).Message);
        // A failed install leaves no partial version folder and keeps the old runtime in place.
        Assert.False(Has("versions/1.1.0"));
        Assert.Equal("helper 1", Read("update-runtime/Selvonix.Update.exe"));

        manifest = CurrentAndManifest(withExeBlob: true);
        // A leftover backup refuses the install before anything is built.
        Write("state/runtime-backup/Selvonix.Update.exe", "helper 0");
        Assert.Equal("runtime-backup-exists", Assert.Throws<IOException>(() => DeltaPackage.Install(root, manifest, "1.1.0")).Message);
        Assert.False(Has("versions/1.1.0"));
    }

    [Fact]
    public void InstallCleanup_AfterOkDropsEverythingButTheNewVersion()
    {
        string cache = AfterAnAttempt();
        InstallCleanup.After(root, Attempt, "ok", cache);

        Assert.True(Has("versions/1.1.0"));
        // After success only the new version survives, along with the runtime it installed.
        Assert.False(Has("versions/1.0.0") || Has("versions/0.9.0"));
        Assert.False(Has("state/runtime-backup") || Has("state/job.json") || Has("state/ready.json"));
        Assert.Empty(Directory.GetFileSystemEntries(cache));
    }

    [Fact]
    public void InstallCleanup_AfterFailedRestoresTheRuntimeAndUnknownResultsChangeNothing()
    {
        string cache = AfterAnAttempt();
        // An unrecognised result changes nothing, so the state files and old versions remain.
        InstallCleanup.After(root, Attempt, "unknown", cache);
        Assert.True(Has("versions/0.9.0") && Has("state/runtime-backup") && Has("state/job.json"));

        InstallCleanup.After(root, Attempt, "failed", cache);
        Assert.Equal("helper 1", Read("update-runtime/Selvonix.Update.exe"));
        // A failed result restores the backed-up runtime and drops 0.9.0, but keeps both attempt
        // versions, the journal and the cache.
        Assert.False(Has("state/runtime-backup") || Has("versions/0.9.0"));
        Assert.True(Has("versions/1.0.0") && Has("versions/1.1.0") && Has("state/job.json") && Has("Selvonix2/update-cache/a.zip"));
    }

    [Fact]
    public void InstallCleanup_RecoverWithNoJournalSweepsDownToTheCurrentVersion()
    {
        AfterAnAttempt();
        File.Delete(Path.Combine(root, "state", "job.json"));
        InstallCleanup.Recover(root);

        Assert.True(Has("versions/1.1.0"));
        // With no journal, recovery keeps only the version named in current.txt.
        Assert.False(Has("versions/1.0.0") || Has("state/runtime-backup") || Has("state/ready.json"));
    }

    [Fact]
    public void InstallCleanup_RecoverFinishesAStaleConfirmingAttemptAndKeepsOneInProgress()
    {
        AfterAnAttempt();
        // An attempt still installing 1.2.0 keeps its previous, current and target versions and
        // its journal; only 0.9.0 goes.
        Write("state/job.json", JsonSerializer.Serialize(Attempt with { TargetVersion = "1.2.0", Phase = "installing" }));
        Write("versions/1.2.0/Selvonix.exe", "1.2.0");
        InstallCleanup.Recover(root);
        Assert.True(Has("versions/1.0.0") && Has("versions/1.1.0") && Has("versions/1.2.0") && Has("state/job.json"));
        Assert.False(Has("versions/0.9.0"));

        Write("state/job.json", JsonSerializer.Serialize(Attempt));
        // A ready marker for the same attempt, three minutes old, lets recovery record the attempt
        // as ok and clean up as after success.
        File.SetLastWriteTimeUtc(Write("state/ready.json", "{\"AttemptId\":\"a1\"}"), DateTime.UtcNow.AddMinutes(-3));
        InstallCleanup.Recover(root);
        var receipt = UpdateReceipt.Read(root)!;
        Assert.Equal(("a1", "1.1.0", "ok"), (receipt.AttemptId, receipt.Version, receipt.Result));
        Assert.False(Has("state/job.json") || Has("versions/1.0.0") || Has("state/runtime-backup"));
    }

    [Fact]
    public void InstallCleanup_RecoverChangesNothingWhileAnotherHolderHasTheLock()
    {
        AfterAnAttempt();
        File.Delete(Path.Combine(root, "state", "job.json"));
        using (InstallLock.TryAcquire(root))
            OnAnotherThread(() => InstallCleanup.Recover(root));
        Assert.True(Has("versions/0.9.0") && Has("state/runtime-backup") && Has("state/ready.json"));
    }
}
