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
        var text = (raw ?? "").Trim();
        if (!Shape.IsMatch(text)) return false;

        var pieces = text.Split('.');
        // A part too large for int throws OverflowException instead of returning false.
        var major = int.Parse(pieces[0], CultureInfo.InvariantCulture);
        var minor = pieces.Length > 1 ? int.Parse(pieces[1], CultureInfo.InvariantCulture) : 0;
        var patch = pieces.Length > 2 ? int.Parse(pieces[2], CultureInfo.InvariantCulture) : 0;
        version = new(major, minor, patch);
        return true;
    }

    public static int Compare(string left, string right)
    {
        // A null or malformed side throws rather than ordering first.
        if (!TryParse(left, out var a) || !TryParse(right, out var b))
            throw new FormatException("version must look like 1.0.0");
        return a.CompareTo(b);
    }

    public int CompareTo(AppVersion other)
        => Major.CompareTo(other.Major) is var m && m != 0 ? m : Minor.CompareTo(other.Minor) is var n && n != 0 ? n : Patch.CompareTo(other.Patch);

    public override string ToString() => $"{Major}.{Minor}.{Patch}";
}
