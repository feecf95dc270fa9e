namespace Selvonix.Install;

/// <summary>
/// A call result: ok flag, optional value, status number and message.
/// </summary>
public sealed record ReleaseCall<T>(bool Ok, T Value, int Status, string Message);
