/*
 * Holds a pass/fail outcome and reason; Good gives true with empty reason, Bad gives false with
 * the caller's.
 */
namespace Selvonix.Install;

public readonly record struct PackageTrustResult(bool Ok, string Reason)
{
    public static PackageTrustResult Good()
    {
        return new PackageTrustResult(true, "");
    }
    public static PackageTrustResult Bad(string reason)
    {
        return new PackageTrustResult(false, reason);
    }
}
