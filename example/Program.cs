// Updates an install root to a new version from a delta manifest, joining the library's pieces as
// its caller does: path policy, recovery, the lock, the install, the receipt and the cleanup.
using Selvonix.Install;

if (args.Length != 3)
{
    Console.Error.WriteLine("usage: <root> <manifest.json> <version>");
    return 2;
}

var (root, manifest, version) = (args[0], Path.GetFullPath(args[1]), args[2]);
if (!InstallPathPolicy.TryAccept(root, out var reason))
{
    Console.Error.WriteLine("install root refused: " + reason);
    return 2;
}

InstallCleanup.Recover(root);
using var installLock = InstallLock.TryAcquire(root);
if (installLock == null)
{
    Console.Error.WriteLine("another update holds " + root);
    return 1;
}

var operation = new InstallOperation(Guid.NewGuid().ToString("N"), version, InstallJournal.ReadCurrent(root), null, "installing");
string result;
try
{
    DeltaPackage.Install(root, manifest, version);
    File.WriteAllText(Path.Combine(root, "current.txt"), version);
    result = "ok";
}
catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException)
{
    Console.Error.WriteLine(ex.Message);
    result = "failed";
}

new UpdateReceipt(operation.AttemptId, version, result, DateTimeOffset.UtcNow).Save(root);
InstallCleanup.After(root, operation, result);
Console.WriteLine($"{version}: {result}");
return result == "ok" ? 0 : 1;
