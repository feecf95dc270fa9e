/*
 * Immutable records describing a delta package, its per-file hashes and sizes, and transfer
 * progress.
 */
namespace Selvonix.Install;

public sealed record DeltaManifest(
    int Schema, string Product, string Arch, string Version,
    string PackageSha256, DeltaFile[] Files);

public sealed record DeltaFile(string Path, long Size, string Sha256, long PackedSize);

public readonly record struct DeltaProgress(long Received, long Total);
