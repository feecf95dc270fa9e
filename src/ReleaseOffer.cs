namespace Selvonix.Install;

/// <summary>
/// What the release server offers for this product, channel and architecture.
/// </summary>
public sealed record ReleaseOffer(
    string ReleaseId,
    string Latest,
    string MinVersion,
    string Notes,
    string Filename,
    string Sha256,
    long Size,
    bool UpdateAvailable,
    bool Mandatory,
    bool DownloadAvailable,
    string DownloadUrl,
    string UnavailableReason,
    string Product,
    string Channel,
    string Arch,
    int SchemaVersion,
    string DeltaUrl = null,
    string DeltaSha256 = null);
