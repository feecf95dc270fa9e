/*
 * Lets one holder at a time work on an install root through a named session mutex; TryAcquire
 * returns an owning lock or null, and Dispose must run on the thread that acquired it.
 */
namespace Selvonix.Install;

using System.Security.Cryptography;
using System.Text;

public sealed class InstallLock : IDisposable
{
    private readonly Mutex _mutex;

    private InstallLock(Mutex mutex) => _mutex = mutex;

    public static InstallLock? TryAcquire(string root, int timeoutMilliseconds = 0)
    {
        // Normalizing case and trailing slashes makes C:\App\ and c:\app share one mutex name.
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Path.GetFullPath(root).TrimEnd('\\', '/').ToUpperInvariant())));
        var mutex = new Mutex(false, "Local\\SelvonixUpdate-" + hash);
        try
        {
            if (mutex.WaitOne(timeoutMilliseconds))
                return new InstallLock(mutex);
        }
        catch (AbandonedMutexException)
        {
            // An abandoned mutex still passes ownership to this thread, so the lock counts as
            // held.
            return new InstallLock(mutex);
        }

        mutex.Dispose();
        return null;
    }

    public void Dispose()
    {
        _mutex.ReleaseMutex();
        _mutex.Dispose();
    }
}
