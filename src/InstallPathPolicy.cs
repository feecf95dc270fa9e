/*
 * Decides whether a user-supplied install path is acceptable and gives a short reason code when it
 * is not: the path must be absolute and resolvable, must not be a drive root, and must not be in
 * or under the Windows, Program Files or system folders.
 */
namespace Selvonix.Install;

public static class InstallPathPolicy
{
    public static bool TryAccept(string raw, out string reason)
    {
        reason = "";
        if (string.IsNullOrWhiteSpace(raw) || !Path.IsPathFullyQualified(raw)) { reason = "path"; return false; }
        string full;
        try { full = Path.GetFullPath(raw); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException) { reason = "path"; return false; }
        var root = Path.GetPathRoot(full);
        if (string.IsNullOrEmpty(root) ||
            string.Equals(full.TrimEnd('\\','/'), root.TrimEnd('\\','/'), StringComparison.OrdinalIgnoreCase)) { reason = "root"; return false; }
        var blocked = new[] {
            Environment.GetFolderPath(Environment.SpecialFolder.Windows),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
            Environment.SystemDirectory
        };
        // IsUnder adds a separator before matching, so C:\Windows2 is accepted while C:\Windows
        // and C:\Windows\Temp are rejected.
        if (blocked.Any(parent => IsUnder(full, parent))) { reason = "system"; return false; }
        return true;
    }
    private static bool IsUnder(string full, string? parent)
    {
        // A special folder that does not exist on this machine comes back as an empty string and
        // is skipped here instead of matching every path.
        if (string.IsNullOrWhiteSpace(parent)) return false;
        var p = Path.GetFullPath(parent).TrimEnd('\\','/');
        return full.Equals(p, StringComparison.OrdinalIgnoreCase) ||
               full.StartsWith(p + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }
}
