namespace Selvonix.Install;

/// <summary>
/// One update attempt as the journal records it: its id, the version it installs, the version it
/// replaces, the installer package it came from and the phase it has reached.
/// </summary>
public sealed record InstallOperation(string AttemptId, string TargetVersion, string? PreviousVersion, string? InstallerPath, string Phase);
