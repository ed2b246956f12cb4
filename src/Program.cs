/*
 * Starts the Windows Forms app and appends any failure it catches to crash.log in the app's data
 * folder. Main sets up the process, hooks the UI-thread and app-domain exception events, then runs
 * MainForm; an exception escaping startup or the run loop is logged and shown in a message box.
 * LogCrash is shared by all three paths.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace Schedulr;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        try
        {
            // Makes relative paths resolve against the executable's folder rather than the launch
            // folder.
            System.IO.Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
            ApplicationConfiguration.Initialize();
            // Must run before any window exists; it routes UI-thread exceptions to ThreadException
            // instead of ending the process.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            Application.ThreadException += static (_, e) =>
            {
                LogCrash("ThreadException", e.Exception?.ToString() ?? "Unknown");
            };
            // Fires for exceptions on other threads; the process still ends after this handler
            // returns.
            AppDomain.CurrentDomain.UnhandledException += static (_, e) =>
            {
                LogCrash("AppDomainException", e.ExceptionObject?.ToString() ?? "Unknown");
            };
            Application.Run(new MainForm());
        }
        catch (Exception ex)
        {
            LogCrash("MainException", ex.ToString());
            MessageBox.Show(
                "Schedulr encountered an unexpected startup error:\r\n" + ex.Message + "\r\n\r\n" +
                "Details have been saved to:\r\n" + Path.Combine(AppSettings.DataFolder, "crash.log"),
                "Schedulr Startup Error",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
        }
    }

    private static void LogCrash(string kind, string details)
    {
        try
        {
            Directory.CreateDirectory(AppSettings.DataFolder);
            var log = Path.Combine(AppSettings.DataFolder, "crash.log");
            // Appends one line per entry: the kind in brackets, a round-trip ("O") local
            // timestamp, then the details.
            File.AppendAllText(log, $"[{kind}] {DateTime.Now:O}: {details}\r\n");
        }
        catch
        {
            // Logging must never prevent the app from showing a friendly failure.
        }
    }
}
