/*
 * Parses dotted version text into major.minor.patch and orders versions numerically, part by part.
 */
namespace Selvonix.Install;

using System;
using System.Globalization;
using System.Text.RegularExpressions;

public readonly record struct AppVersion(int Major, int Minor, int Patch) : IComparable<AppVersion>
{
    static readonly Regex Shape = new(@"^\d+(\.\d+){0,3}$", RegexOptions.CultureInvariant);

    public static bool TryParse(string raw, out AppVersion version)
    {
        version = default;
        // Null input is treated as empty, which then fails the shape check.
        var text = (raw ?? "").Trim();
        if (!Shape.IsMatch(text)) return false;

        var pieces = text.Split('.');
        // A part too large for int makes the parse fail, as a malformed shape does.
        var minor = 0; var patch = 0;
        // Missing parts stay zero, so "2.5" parses as 2.5.0.
        if (!int.TryParse(pieces[0], CultureInfo.InvariantCulture, out var major) ||
            pieces.Length > 1 && !int.TryParse(pieces[1], CultureInfo.InvariantCulture, out minor) ||
            pieces.Length > 2 && !int.TryParse(pieces[2], CultureInfo.InvariantCulture, out patch)) return false;
        version = new(major, minor, patch);
        return true;
    }

    public static int Compare(string left, string right)
    {
        if (!TryParse(left, out var a) || !TryParse(right, out var b))
            throw new FormatException("version must look like 1.0.0");
        return a.CompareTo(b);
    }

    /// <summary>
    /// Major decides first, so 2.0.0 beats 1.9.9; parts compare as numbers, so 1.10.0 sorts above
    /// 1.9.0.
    /// </summary>
    public int CompareTo(AppVersion other)
        => Major.CompareTo(other.Major) is var m && m != 0 ? m : Minor.CompareTo(other.Minor) is var n && n != 0 ? n : Patch.CompareTo(other.Patch);

    public override string ToString() => $"{Major}.{Minor}.{Patch}";
}
