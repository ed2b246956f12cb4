using System.Runtime.ExceptionServices;
using System.Threading;

namespace Schedulr.Tests;

/// <summary>
/// Mono's WinForms keeps one X11 connection for the process; message boxes shown on a second UI
/// thread stop answering, so every UI test runs its body on this one long-lived STA thread.
/// </summary>
internal static class UiThread
{
    private static readonly Lazy<Control> Invoker = new(() =>
    {
        Control? invoker = null;
        using var ready = new ManualResetEventSlim();
        var thread = new Thread(() =>
        {
            invoker = new Control();
            invoker.CreateControl();
            _ = invoker.Handle;
            ready.Set();
            Application.Run();
        }) { IsBackground = true, Name = "TestUi" };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        ready.Wait();
        return invoker!;
    });

    /// <summary>Runs body on the UI thread; false when it did not finish within the timeout.</summary>
    public static bool Run(Action body, int timeoutSeconds = 60)
    {
        var done = new ManualResetEventSlim();
        Exception? error = null;
        Invoker.Value.BeginInvoke(new Action(() =>
        {
            try { body(); }
            catch (Exception ex) { error = ex; }
            finally { done.Set(); }
        }));
        if (!done.Wait(TimeSpan.FromSeconds(timeoutSeconds))) return false;
        if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
        return true;
    }
}
