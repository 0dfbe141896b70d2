using System.Diagnostics;
using System.Threading;
using System.Windows.Threading;

namespace Launcher;

/// <summary>
/// One launcher per Windows user session: the first start holds a named mutex, and a later start
/// signals it to come forward and ends.
/// </summary>
public static class SingleInstance
{
    const string MutexName = @"Local\priviTra.Launcher";
    const string ShowName = MutexName + ".Show";

    static Mutex? _mutex;

    /// <summary>
    /// True when this launcher holds the claim; bringForward then runs on the calling thread each time
    /// a later start signals. False when another launcher holds it, and that one has been signalled.
    /// </summary>
    public static bool Claim(Action bringForward)
    {
        try
        {
            _mutex = new Mutex(false, MutexName);
            if (!Acquire())
            {
                if (EventWaitHandle.TryOpenExisting(ShowName, out var other))
                    using (other) other.Set();
                return false;
            }
        }
        // An elevated launcher's mutex cannot be opened from an ordinary start.
        catch (UnauthorizedAccessException)
        {
            return false;
        }
        var show = new EventWaitHandle(false, EventResetMode.AutoReset, ShowName);
        var dispatcher = Dispatcher.CurrentDispatcher;
        new Thread(() =>
        {
            while (show.WaitOne())
                dispatcher.BeginInvoke(bringForward);
        }) { IsBackground = true }.Start();
        return true;
    }

    /// <summary>
    /// Gives the claim up before the start, so the started copy can take it; a start that throws takes
    /// it back and the exception goes on to the caller.
    /// </summary>
    public static void HandOver(ProcessStartInfo start)
    {
        _mutex?.ReleaseMutex();
        try
        {
            Process.Start(start)?.Dispose();
        }
        catch
        {
            Acquire();
            throw;
        }
    }

    static bool Acquire()
    {
        try { return _mutex?.WaitOne(0) ?? false; }
        catch (AbandonedMutexException) { return true; }
    }
}
