/*
 * Starts the real MainForm on a UI thread with a saved linear schedule on disk and lets it run for
 * 2.5 s. It then reads engine state and the clock label through reflection before closing the
 * form. The test passes only if no UI exception was raised, the engine is in Demo Mode, the one
 * seeded item was auto-loaded and the clock shows a time other than 00:00:00.
 */
using System.IO;
using System.Reflection;
using System.Threading;
using Schedulr;

namespace Schedulr.Tests;

public class StartTests
{
    [Fact]
    public void MainFormStartsInDemoModeWithTheSavedScheduleAndClosesCleanly()
    {
        // A saved linear schedule is what the start auto-loads.
        var seed = new PlayoutEngine(AppSettings.Load());
        // One hour ahead, so the item is still pending when the form loads it.
        seed.AddEvent(new vMixEvent(vmEventType.black, DateTime.Now.AddHours(1), TimeSpan.FromSeconds(10)));
        seed.SaveSchedule(AppSettings.GetSchedulePath(PlayoutMode.LinearPlaylist));
        // Shut down so the seeding engine stops before the form builds its own engine.
        seed.Shutdown();

        Exception? error = null;
        bool safeMode = false;
        int loadedItems = 0;
        string clock = "";
        // An exception in any UI handler fails the test instead of opening an error dialog.
        Application.ThreadException += (_, e) => error ??= e.Exception;
        Assert.True(UiThread.Run(() =>
        {
            try
            {
                using var form = new MainForm();
                var engine = (PlayoutEngine)typeof(MainForm).GetField("_engine", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(form)!;
                var clockLabel = (Label)typeof(MainForm).GetField("lblClock", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(form)!;
                // Started from Shown, this timer gives the form 2.5 s of running time before it
                // reads the state and closes.
                var closer = new System.Windows.Forms.Timer { Interval = 2500 };
                closer.Tick += (_, _) =>
                {
                    closer.Stop();
                    safeMode = engine.IsSafeMode;
                    loadedItems = engine.GetPlaylistCount();
                    clock = clockLabel.Text;
                    form.Close();
                };
                form.Shown += (_, _) => closer.Start();
                // ShowDialog runs its own message loop until the timer closes the form.
                form.ShowDialog();
            }
            catch (Exception ex) { error = ex; }
        }), "MainForm did not close");

        // The seeded schedule is removed before the asserts, so a failure cannot leave it behind.
        File.Delete(AppSettings.GetSchedulePath(PlayoutMode.LinearPlaylist));
        Assert.Null(error);
        Assert.True(safeMode);
        Assert.Equal(1, loadedItems);
        Assert.NotEqual("00:00:00", clock);
    }
}
