/*
 * Locates install roots: the default one under local app data, or one inferred from an executable
 * laid out as <root>\versions\<name>\app.exe, so C:\X\versions\a\app.exe gives C:\X and any other
 * layout gives null.
 */
namespace Selvonix.Install;
public static class InstallPaths
{
    public static string DefaultRoot()=>Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Programs","Selvonix2");
    public static string? DiscoverRoot(string exePath)
    {
        var dir=Path.GetDirectoryName(exePath); var parent=dir is null?null:Path.GetDirectoryName(dir);
        if(parent is null || !string.Equals(Path.GetFileName(parent),"versions",StringComparison.OrdinalIgnoreCase)) return null;
        return Path.GetDirectoryName(parent);
    }
}
