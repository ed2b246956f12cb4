/*
 * Tests the settings and live-input dialogs and the ModernComboBox selection rules. WithEngine
 * builds a PlayoutEngine from the given settings, runs the body on the UI thread through
 * UiThread.Run, and always shuts the engine down and deletes the settings file so the next test
 * loads defaults. Field reads the dialogs' private control fields by name through reflection, so
 * those names must match the dialogs' fields. PumpUntil lets the dialogs finish asynchronous work
 * without a running message loop.
 */
using System.Diagnostics;
using System.Reflection;
using vMixElite;

namespace Schedulr.Tests;

public class DialogTests
{
    private static string SettingsFile => Path.Combine(AppSettings.DataFolder, "settings.json");

    /// <summary>
    /// A wrong field name makes GetField return null, which the null-forgiving dereference then
    /// throws on.
    /// </summary>
    private static T Field<T>(Form form, string name) =>
        (T)form.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(form)!;

    // Runs the message loop, as Application.Run would, until the dialog has done its async work.
    private static void PumpUntil(Func<bool> done)
    {
        var sw = Stopwatch.StartNew();
        // Polls every 20 ms for up to 10 seconds; the final assert fails the test on timeout
        // instead of hanging it.
        while (!done() && sw.Elapsed < TimeSpan.FromSeconds(10))
        {
            Application.DoEvents();
            Thread.Sleep(20);
        }
        Assert.True(done());
    }

    // The dialogs run with the engine as Program builds it, on the tests' UI thread.
    private static void WithEngine(AppSettings settings, Action<PlayoutEngine> body)
    {
        var engine = new PlayoutEngine(settings);
        try { Assert.True(UiThread.Run(() => body(engine))); }
        finally
        {
            engine.Shutdown();
            // Deleted in finally, so even a failing test leaves no saved settings behind.
            File.Delete(SettingsFile);
        }
    }

    [Fact]
    public void SettingsSaveWritesSettingsAndRepointsEngine()
    {
        WithEngine(AppSettings.Load(), engine =>
        {
            using var dlg = new SettingsDialog(engine);
            dlg.Show();
            // The padded host checks that Save trims it before storing.
            Field<TextBox>(dlg, "tbHost").Text = " localhost ";
            Field<NumericUpDown>(dlg, "nudPort").Value = 9123;
            Field<NumericUpDown>(dlg, "nudPreload").Value = 20;
            Field<CheckBox>(dlg, "chkAutoStartExternal").Checked = true;
            // PerformClick runs the save handler synchronously, so the file and engine are already
            // updated on the next line.
            Field<ModernButton>(dlg, "btnSave").PerformClick();

            var saved = AppSettings.Load();
            Assert.Equal(("localhost", 9123, 20, true), (saved.Host, saved.vMixPort, saved.MediaPreload, saved.AutoStartExternal));
            // The web client's base address is built from the saved host and port.
            Assert.Equal("http://localhost:9123/", engine.WebClient.BaseAddress);
            Assert.Equal(20, engine.Scheduler!.MediaPreload);
        });
    }

    [Fact]
    public void SettingsCloseWithoutSavingChangesNothing()
    {
        WithEngine(AppSettings.Load(), engine =>
        {
            // Captures both the stored values and the live endpoint, so the check below covers
            // settings and engine together.
            var before = (engine.Settings.Host, engine.Settings.vMixPort, engine.WebClient.BaseAddress);
            using var dlg = new SettingsDialog(engine);
            dlg.Show();
            Field<TextBox>(dlg, "tbHost").Text = "localhost";
            Field<NumericUpDown>(dlg, "nudPort").Value = 9123;
            Field<ModernButton>(dlg, "btnCancel").PerformClick();

            Assert.Equal(before, (engine.Settings.Host, engine.Settings.vMixPort, engine.WebClient.BaseAddress));
            // Reloading from disk shows nothing was written.
            Assert.NotEqual(9123, AppSettings.Load().vMixPort);
        });
    }

    [Fact]
    public void AddLiveInputListsVmixInputsAndReturnsThePickedOne()
    {
        // The stub serves the vMix web API on its own port, which the settings point at.
        using var stub = VmixStub.Start();
        var settings = AppSettings.Load();
        settings.Host = "127.0.0.1";
        settings.vMixPort = stub.Port;
        WithEngine(settings, engine =>
        {
            // Behind the licence check: the test takes the web client out of Demo Mode itself.
            engine.WebClient.IsSafeMode = false;
            Assert.True(engine.WebClient.AddInput("Video", "/media/Camera One.mp4", ""));
            Assert.True(engine.WebClient.AddInput("Video", "/media/Studio Two.mp4", ""));
            // The expected list comes from the same engine call the dialog uses, so both see the
            // two inputs just added.
            var expected = engine.GetLivevMixInputs();
            Assert.True(expected.Count >= 2);

            using var dlg = new AddLiveInputDialog(engine);
            dlg.Show();
            var cbInputs = Field<ModernComboBox>(dlg, "cbInputs");
            // The dialog fills its list asynchronously, so messages are pumped until the count
            // matches.
            PumpUntil(() => cbInputs.Items.Count == expected.Count);
            Assert.Equal(expected.Select(i => i.Guid), cbInputs.Items.Cast<vMixInput>().Select(i => i.Guid));

            cbInputs.SelectedIndex = 1;
            // The duration text is read as hh:mm:ss, here 5 minutes.
            Field<TextBox>(dlg, "tbDuration").Text = "00:05:00";
            Field<ModernButton>(dlg, "btnOk").PerformClick();

            var ev = dlg.ResultEvent!;
            var picked = expected[1];
            Assert.Equal(DialogResult.OK, dlg.DialogResult);
            // A live-input event carries the input's name as both title and path, plus its GUID.
            Assert.Equal((vmEventType.input, picked.Name, picked.Name, picked.Guid, TimeSpan.FromMinutes(5)),
                (ev.EventType, ev.Title, ev.EventPath, ev.GUID, ev.EventDuration));
        });
    }

    [Fact]
    public void AddLiveInputInDemoModeSaysWhyListIsEmptyAndOkNeedsAPick()
    {
        WithEngine(AppSettings.Load(), engine =>
        {
            // Without turning IsSafeMode off the client stays in Demo Mode, and the dialog must
            // say why the list is empty.
            using var dlg = new AddLiveInputDialog(engine);
            dlg.Show();
            var lblStatus = Field<Label>(dlg, "lblStatus");
            PumpUntil(() => lblStatus.Text.Contains("Live Mode"));
            Assert.Empty(Field<ModernComboBox>(dlg, "cbInputs").Items);

            // OK with nothing picked must keep the dialog open with no result and a prompt to
            // select.
            Field<ModernButton>(dlg, "btnOk").PerformClick();
            Assert.Null(dlg.ResultEvent);
            Assert.False(dlg.IsDisposed);
            Assert.Contains("select", lblStatus.Text);
        });
    }

    [Fact]
    public void ComboSelectionStaysOnItsItemWhenItemsAreInsertedOrRemoved()
    {
        Assert.True(UiThread.Run(() =>
        {
            using var combo = new ModernComboBox();
            combo.Items.AddRange(new object[] { "a", "b", "c" });
            combo.SelectedItem = "b";
            int changes = 0;
            combo.SelectedIndexChanged += (_, _) => changes++;

            // Inserting before the chosen item shifts its index, yet the item stays selected and
            // no change event fires.
            combo.Items.Insert(0, "z");
            Assert.Equal(("b", 0), (combo.SelectedItem, changes));
            combo.Items.RemoveAt(0);
            Assert.Equal(("b", 0), (combo.SelectedItem, changes));
            // Removing the picked item leaves nothing picked, and says so.
            combo.Items.Remove("b");
            // Removing the chosen item fires exactly one change event.
            Assert.Equal((null, -1, 1), (combo.SelectedItem, combo.SelectedIndex, changes));
        }));
    }
}
