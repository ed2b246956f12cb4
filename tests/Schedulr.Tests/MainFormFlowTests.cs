/*
 * Drives MainForm and its dialogs on a UI thread as a user would, in Demo Mode, reading private
 * controls by reflection. WithMainForm opens the window, waits for the Demo Mode status, runs the
 * test body and then deletes the settings and every mode's schedule. Pump keeps the message loop
 * turning while a test waits. Answer closes message boxes by caption, and OnDialog drives a dialog
 * once a button has shown it; both work on timers because the UI thread is busy running the test.
 * A dialog driver's first exception is kept in _driverError and rethrown once the window has
 * closed.
 */
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Schedulr;

namespace Schedulr.Tests;

/// <summary>
/// The main window's playout, 24/7, calendar, power and log jobs, driven as a user drives them in
/// Demo Mode: buttons clicked, controls set, dialogs and message boxes answered by timers.
/// </summary>
public class MainFormFlowTests
{
    /// <summary>
    /// Holds only the first failure from a dialog driver; it is reset per window and rethrown after
    /// UiThread.Run returns.
    /// </summary>
    private static Exception? _driverError;

    /// <summary>
    /// GetField with these flags finds only private fields declared on the object's own class, and
    /// an unknown name throws.
    /// </summary>
    private static T Field<T>(object owner, string name) =>
        (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(owner)!;

    private static void Click(object owner, string button) => Field<Button>(owner, button).PerformClick();

    /// <summary>
    /// Searches the control tree depth-first for a Button whose Text matches exactly; it returns
    /// null when none is found.
    /// </summary>
    private static Button ButtonNamed(Control root, string text) =>
        root.Controls.Cast<Control>().Select(c => c is Button b && b.Text == text ? b : ButtonNamed(c, text)).FirstOrDefault(b => b != null)!;

    // Runs the message loop, as Application.Run would, until the condition holds.
    private static bool Pump(Func<bool> condition, int timeoutMs = 8000)
    {
        // DoEvents processes pending window messages, so timers, repaints and queued UI callbacks
        // run while the test waits on the UI thread; the sleep stops the loop spinning.
        var sw = Stopwatch.StartNew();
        while (!condition())
        {
            if (sw.ElapsedMilliseconds > timeoutMs) return false;
            Application.DoEvents();
            Thread.Sleep(20);
        }
        return true;
    }

    // A left mouse press at the middle of the target, where the control hit-tests its clicks.
    private static void Press(Control control, Rectangle target) =>
        typeof(Control).GetMethod("OnMouseDown", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(control,
            new object[] { new MouseEventArgs(MouseButtons.Left, 1, target.X + target.Width / 2, target.Y + target.Height / 2, 0) });

    // Closes every message box with one of the captions, as the user would, and records it.
    private static System.Windows.Forms.Timer Answer(List<string> seen, params string[] captions)
    {
        // Keeps ticking every 150 ms until the caller disposes it, so every matching box is closed
        // however late it appears.
        var timer = new System.Windows.Forms.Timer { Interval = 150 };
        timer.Tick += (_, _) =>
        {
            // ToList takes a snapshot first, because closing a form changes Application.OpenForms
            // while it is being iterated.
            foreach (var box in Application.OpenForms.Cast<Form>().Where(f => captions.Contains(f.Text)).ToList())
            {
                // A caption can be recorded more than once, so callers that expect a single box
                // compare with Distinct.
                seen.Add(box.Text);
                box.Close();
            }
        };
        timer.Start();
        return timer;
    }

    // Drives the dialog of type T once the button that opens it has shown it.
    private static void OnDialog<T>(Action<T> drive) where T : Form
    {
        // Polls every 100 ms for the first visible dialog of type T.
        var timer = new System.Windows.Forms.Timer { Interval = 100 };
        timer.Tick += (_, _) =>
        {
            var dlg = Application.OpenForms.OfType<T>().FirstOrDefault(f => f.Visible);
            if (dlg == null) return;
            // The timer is stopped before drive runs, because drive may pump messages itself and
            // would otherwise let this tick run again on the same dialog.
            timer.Stop();
            timer.Dispose();
            try { drive(dlg); }
            catch (Exception ex)
            {
                // The dialog is closed so the flow that opened it can continue and the window can
                // still shut down; the error is rethrown later.
                _driverError ??= ex;
                dlg.Close();
            }
        };
        timer.Start();
    }

    // Opens the main window as Program does, started in Demo Mode, and closes it after the body.
    private static void WithMainForm(Action<MainForm, PlayoutEngine> body)
    {
        _driverError = null;
        try
        {
            // The assert message shows that Run returns false when the body did not finish and the
            // window did not close within its limit.
            Assert.True(UiThread.Run(() =>
            {
                using var form = new MainForm();
                form.Show();
                try
                {
                    var engine = Field<PlayoutEngine>(form, "_engine");
                    // The engine must report Demo Mode in the status bar before the body runs, so
                    // every test starts behind the licence check.
                    Assert.True(Pump(() => Field<ToolStripStatusLabel>(form, "lblLastAction").Text.Contains("DEMO MODE")));
                    body(form, engine);
                }
                finally { form.Close(); }
            }, 120), "the main window did not close");
            if (_driverError != null) throw _driverError;
        }
        finally
        {
            // Runs even after a failure: removes the settings and each mode's schedule and backup,
            // so the next window starts fresh.
            File.Delete(Path.Combine(AppSettings.DataFolder, "settings.json"));
            foreach (var mode in new[] { PlayoutMode.LinearPlaylist, PlayoutMode.Channel247, PlayoutMode.AutoMix })
            {
                File.Delete(AppSettings.GetSchedulePath(mode));
                File.Delete(AppSettings.GetSchedulePath(mode) + ".bak");
            }
        }
    }

    [Fact]
    public void MonitorFollowsThePlayoutAndTheHeaderButtonsDriveIt()
    {
        WithMainForm((form, engine) =>
        {
            Label onAir = Field<Label>(form, "lblOnAirTitle"), remaining = Field<Label>(form, "lblOnAirRemaining"),
                badge = Field<Label>(form, "lblOnAirBadge"), next = Field<Label>(form, "lblNextUpTitle"),
                countdown = Field<Label>(form, "lblNextUpCountdown");
            var progress = Field<ModernProgressBar>(form, "pbOnAirProgress");
            var auto = Field<Button>(form, "btnToggleAuto");

            // The rundown rows as the list draws them.
            var drawn = new List<string>();
            // In virtual mode the list asks for each row as it draws it; this records "state
            // title", for example "First ● CUED".
            Field<ListView>(form, "lvRundown").RetrieveVirtualItem += (_, e) => drawn.Add(e.Item.SubItems[3].Text + " " + e.Item.SubItems[1].Text);

            // Items are cued one second ahead, set the way the settings dialog applies it.
            engine.Settings.MediaPreload = 1;
            // Applies the changed preload to the engine.
            engine.UpdateConnectionEndpoint();
            // First starts in two seconds and runs for four; Second starts the moment First ends.
            DateTime start = DateTime.Now.AddSeconds(2);
            var first = new vMixEvent(vmEventType.black, start, TimeSpan.FromSeconds(4)) { Title = "First" };
            var second = new vMixEvent(vmEventType.black, start.AddSeconds(4), TimeSpan.FromMinutes(1)) { Title = "Second" };
            engine.AddEventsRange(new[] { first, second });

            // Shows the countdown text in the failure message; "00:0" means under ten seconds to
            // go.
            Assert.True(Pump(() => next.Text == "First" && countdown.Text.StartsWith("Takes in: 00:0")), countdown.Text);
            // Cued ahead of its start, the first item is drawn as cued before it is on air.
            Assert.True(Pump(() => first.State == PlaybackState.OnAir));
            // Rows drawn before First was first drawn as ON AIR include it as CUED, so the cue
            // came ahead of the take.
            Assert.Contains("First ● CUED", drawn.TakeWhile(row => row != "First ▶ ON AIR"));
            // The remaining time counts down as negative, so a four-second item shows "-00:00:0x".
            Assert.True(Pump(() => onAir.Text == "First" && remaining.Text.StartsWith("-00:00:0") && progress.Value > 0 && next.Text == "Second"),
                $"{onAir.Text} {remaining.Text} {progress.Value} {next.Text}");

            // The first click pauses automation, which changes the button, the badge and the
            // countdown; the second click turns it back on.
            auto.PerformClick();
            Assert.Equal((false, "AUTO: OFF", "PAUSED", "Auto Off"), (engine.IsAutomationRunning, auto.Text, badge.Text, countdown.Text));
            auto.PerformClick();
            Assert.Equal((true, "AUTO: ON", "ON AIR"), (engine.IsAutomationRunning, auto.Text, badge.Text));

            // With no row picked, Take Now takes the next item at once.
            Click(form, "btnTakeNow");
            Assert.True(Pump(() => engine.CurrentlyOnAir == second && onAir.Text == "Second"), onAir.Text);
            Assert.Equal(PlaybackState.Finished, first.State);

            // Cut to black ends Second and leaves nothing on air.
            Click(form, "btnCutToBlack");
            Assert.True(Pump(() => engine.IsBlackHold && engine.CurrentlyOnAir == null && onAir.Text == "No Media On Air"), onAir.Text);
            Assert.Equal(PlaybackState.Finished, second.State);

            // Catch-up puts the item whose window holds the clock back on air.
            Assert.True(Pump(() => DateTime.Now > second.EventStart.AddSeconds(1)));
            Click(form, "btnCatchUp");
            // Second started at start+4 s and the clock is already past start+5 s, so between 50
            // and 59 s remain, shown as "-00:00:5x".
            Assert.True(Pump(() => engine.CurrentlyOnAir == second && onAir.Text == "Second" && remaining.Text.StartsWith("-00:00:5")),
                $"{onAir.Text} {remaining.Text}");
            Assert.Equal(PlaybackState.OnAir, second.State);

            // An item more than an hour away counts down with its hours.
            engine.AddEvent(new vMixEvent(vmEventType.black, DateTime.Now.AddMinutes(65), TimeSpan.FromMinutes(1)) { Title = "Later" });
            // An item 65 minutes away counts down with an unpadded hour, for example "Takes in:
            // 1:04:59".
            Assert.True(Pump(() => next.Text == "Later" && countdown.Text.StartsWith("Takes in: 1:0")), countdown.Text);
        });
    }

    [Fact]
    public void ChannelShowsAndAutomationAreSetUpThroughTheirDialogs()
    {
        using var stub = VmixStub.Start();
        // Points to a real clip copied into the test output's Fixtures folder.
        string clip = Path.Combine(Path.GetDirectoryName(typeof(MainFormFlowTests).Assembly.Location)!, "Fixtures", "clip.mp4");
        var seen = new List<string>();
        WithMainForm((form, engine) =>
        {
            // Behind the licence check: the test points the web client at the stand-in itself.
            engine.Settings.vMixPort = stub.Port;
            engine.UpdateConnectionEndpoint();
            engine.WebClient.IsSafeMode = false;
            string Add(string type, string title)
            {
                Assert.True(engine.WebClient.AddInputAndResolveGuid(type, title, "", out string key));
                return key;
            }
            // The mixer ends up with five inputs, one per type; the combo boxes in the dialogs
            // below list these inputs.
            string camera = Add("Capture", "Camera 1"), music = Add("VideoList", "Music List"), sting = Add("Colour", "Sting"),
                logo = Add("Image", "logo.png"), ticker = Add("GT", "Ticker.gtzip");
            // Answers the overlay test boxes and the save confirmation for the whole test.
            using var answer = Answer(seen, "Overlay Test", "EPG Test", "Saved");

            Click(form, "btnMode247");
            // Waits until the 24/7 mode is active and its action panel is shown.
            Assert.True(Pump(() => engine.CurrentMode == PlayoutMode.Channel247 && Field<Panel>(form, "pnl247Actions").Visible));
            DateTime day = DateTime.Today.AddDays(1);

            // A live input show: the input list comes from vMix once the dialog is up.
            OnDialog<ScheduleShowDialog>(dlg =>
            {
                var inputs = Field<ModernComboBox>(dlg, "cbLiveInputs");
                // The dialog fills its input list from the mixer after it opens, so the driver
                // waits for all five inputs.
                Assert.True(Pump(() => inputs.Items.Count == 5));
                inputs.SelectedIndex = 0;
                Field<DateTimePicker>(dlg, "dtpDate").Value = day;
                Field<TextBox>(dlg, "tbStartTime").Text = "20:00:00";
                Field<ModernComboBox>(dlg, "cbIntroBumper").SelectedIndex = 4;
                Click(dlg, "btnSchedule");
            });
            Click(form, "btnSchedLive247");
            // A video file, as Browse leaves it, with a typed title and a preset duration.
            OnDialog<ScheduleShowDialog>(dlg =>
            {
                Field<DateTimePicker>(dlg, "dtpDate").Value = day;
                Field<TextBox>(dlg, "tbStartTime").Text = "21:00:00";
                Field<TextBox>(dlg, "tbVideoPath").Text = clip;
                Field<TextBox>(dlg, "tbTitle").Text = "Film";
                // The preset button sets the duration to one hour, as the snapshot below expects.
                ButtonNamed(dlg, "1 Hour").PerformClick();
                Click(dlg, "btnSchedule");
            });
            Click(form, "btnSchedVideo247");
            // A vMix video list.
            OnDialog<ScheduleShowDialog>(dlg =>
            {
                Field<RadioButton>(dlg, "rbVideoList").Checked = true;
                // Choosing the video-list option loads the mixer's video lists; only Music List
                // has that type.
                Assert.True(Pump(() => Field<ModernComboBox>(dlg, "cbVideoLists").Items.Count == 1));
                Field<DateTimePicker>(dlg, "dtpDate").Value = day;
                Field<TextBox>(dlg, "tbStartTime").Text = "22:00:00";
                Click(dlg, "btnSchedule");
            });
            Click(form, "btnScheduleShow247");

            var shows = engine.GetPlaylistSnapshot();
            // The live show keeps the 30-minute default and the picked intro bumper; the film gets
            // a GUID made by the dialog, read from the snapshot; the video list is saved as an
            // input event named after its title.
            Assert.Equal(new[]
                {
                    ("Camera 1", vmEventType.input, "Camera 1", camera, day.AddHours(20), TimeSpan.FromMinutes(30), sting),
                    ("Film", vmEventType.video, clip, shows[1].GUID, day.AddHours(21), TimeSpan.FromHours(1), ""),
                    ("Music List", vmEventType.input, "Music List", music, day.AddHours(22), TimeSpan.FromMinutes(30), "")
                },
                shows.Select(e => (e.Title, e.EventType, e.EventPath, e.GUID, e.EventStart, e.EventDuration, e.IntroBumperGuid)));

            // Channel automation: fallback list, bumpers, ident and EPG, each overlay tested, then saved.
            OnDialog<ChannelAutomationDialog>(dlg =>
            {
                var fallback = Field<ModernComboBox>(dlg, "cbFallbackInput");
                // The fallback list is filled from the mixer after the dialog opens, just as in
                // the show dialog.
                Assert.True(Pump(() => fallback.Items.Count == 5));
                Field<CheckBox>(dlg, "chkEnableFallback").Checked = true;
                Field<ModernComboBox>(dlg, "cbOutroBumper").SelectedIndex = 3;
                Field<CheckBox>(dlg, "chkIdentOverlay").Checked = true;
                Field<ModernComboBox>(dlg, "cbIdentInput").SelectedIndex = 4;
                Field<CheckBox>(dlg, "chkRundownOverlay").Checked = true;
                Field<ModernComboBox>(dlg, "cbRundownInput").SelectedIndex = 5;
                Field<NumericUpDown>(dlg, "nudIdentDuration").Value = 2;
                Click(dlg, "btnTestIdent");
                // Each test button shows a captioned box, which Answer closes and records before
                // the driver goes on.
                Assert.True(Pump(() => seen.Contains("Overlay Test")));
                Click(dlg, "btnTestRundown");
                Assert.True(Pump(() => seen.Contains("EPG Test")));
                Click(dlg, "btnSave");
            });
            Click(form, "btnChannelSettings");

            Assert.Contains("Saved", seen);
            var saved = AppSettings.Load();
            // The intro bumper is left empty and the outro is the sting; the ident and EPG
            // overlays are the logo and ticker, with a two-second ident.
            Assert.Equal((true, music, "Music List", "", sting, true, logo, 2, true, ticker),
                (saved.FallbackEnabled, saved.FallbackInputGuid, saved.FallbackInputName, saved.IntroBumperGuid, saved.OutroBumperGuid,
                 saved.IdentOverlayEnabled, saved.IdentOverlayGuid, saved.IdentDurationSeconds, saved.RundownOverlayEnabled, saved.RundownOverlayGuid));
            Assert.Contains("Fallback: Music List", Field<Label>(form, "lblFallbackInfo247").Text);
            // With no show on air the idle channel falls back, and the monitor says so.
            Assert.True(Pump(() => Field<Label>(form, "lblOnAirBadge").Text == "MUSIC"
                && Field<Label>(form, "lblOnAirTitle").Text == "24/7 Music Fallback: Music List"));
            // Opened again, the dialog shows what was saved once vMix's inputs are in.
            OnDialog<ChannelAutomationDialog>(dlg =>
            {
                Assert.True(Pump(() => Field<ModernComboBox>(dlg, "cbFallbackInput").Items.Count == 5));
                object? Picked(string combo) => Field<ModernComboBox>(dlg, combo).SelectedItem;
                // Each combo's selected item is read through its Guid property by reflection; the
                // values must match what was saved.
                Assert.Equal(new[] { music, sting, logo, ticker },
                    new[] { "cbFallbackInput", "cbOutroBumper", "cbIdentInput", "cbRundownInput" }
                        .Select(combo => Picked(combo)!.GetType().GetProperty("Guid")!.GetValue(Picked(combo))));
                Assert.True(Field<CheckBox>(dlg, "chkEnableFallback").Checked && Field<CheckBox>(dlg, "chkIdentOverlay").Checked);
                dlg.Close();
            });
            Click(form, "btnSetupFallback247");
            var calls = stub.Calls;
            Assert.Contains(calls, c => c.Function == "OverlayInput1In" && c.Arg("Input") == logo);
            Assert.Contains(calls, c => c.Function == "OverlayInput2In" && c.Arg("Input") == ticker);
            // The EPG caption lists the upcoming shows, each as "NEXT: hh:mm tt Title", joined by
            // two spaces, a bullet and two spaces.
            Assert.Contains(calls, c => c.Function == "SetText" && c.Arg("Input") == ticker
                && c.Arg("Value") == $"NEXT: {shows[0].EventStart:hh:mm tt} Camera 1  •  NEXT: {shows[1].EventStart:hh:mm tt} Film");
        });
    }

    [Fact]
    public void CalendarDayFilterAndTimelineClicksPickWhatTheRundownShows()
    {
        WithMainForm((form, engine) =>
        {
            // Two consecutive days, two and three days ahead, with one show on each.
            DateTime dayA = DateTime.Today.AddDays(2), dayB = dayA.AddDays(1);
            var showA = new vMixEvent(vmEventType.black, dayA.AddHours(10), TimeSpan.FromMinutes(5)) { Title = "Show A" };
            var showB = new vMixEvent(vmEventType.black, dayB.AddHours(9), TimeSpan.FromMinutes(5)) { Title = "Show B" };
            engine.AddEventsRange(new[] { showA, showB });
            var calendar = Field<PlayoutCalendarCard>(form, "playoutCalendar");
            var timeline = Field<MultiDayScheduleGrid>(form, "scheduleTimeline");
            var rundown = Field<ListView>(form, "lvRundown");
            var total = Field<ToolStripStatusLabel>(form, "lblTotalCount");

            (Rectangle, DateTime)[] cells = Field<(Rectangle, DateTime)[]>(calendar, "_dayCells");
            // A cell has no width until the calendar has been laid out and painted.
            Assert.True(Pump(() => cells.Any(c => c.Item2 == dayA && c.Item1.Width > 0)));
            Press(calendar, cells.First(c => c.Item2 == dayA).Item1);
            // Clicking a day selects it and filters the rundown to that day's single show.
            Assert.Equal((dayA, true, 1), (calendar.SelectedDate, calendar.FilterBySelectedDate, rundown.VirtualListSize));
            Assert.Equal($"Showing {dayA:MMM dd}: 1 of 2 Total Items", total.Text);

            // Clicking the filter pill turns the day filter off, so both items are listed again.
            Press(calendar, Field<Rectangle>(calendar, "_filterPillRect"));
            Assert.Equal((false, 2, "Total Items: 2"), (calendar.FilterBySelectedDate, rundown.VirtualListSize, total.Text));

            // The timeline starts at the picked day; its second header is the next day.
            var headers = Field<(Rectangle, DateTime)[]>(timeline, "_dayHeaderRects");
            // The timeline starts at the selected day, so its second header is the next day.
            Assert.True(Pump(() => headers[1].Item2 == dayB && headers[1].Item1.Width > 0));
            Press(timeline, headers[1].Item1);
            Assert.Equal(dayB, calendar.SelectedDate);

            var cards = Field<List<(Rectangle, vMixEvent)>>(timeline, "_cardRects");
            Assert.True(Pump(() => cards.Any(c => c.Item2 == showB)));
            // Clicking a show's card loads it into the editor and selects its rundown row, index
            // 1, which the details badge shows 1-based as "#02".
            Press(timeline, cards.First(c => c.Item2 == showB).Item1);
            Assert.Equal("Show B", Field<TextBox>(form, "tbEventTitle").Text);
            Assert.Equal(new[] { 1 }, rundown.SelectedIndices.Cast<int>());
            Assert.Equal("#02", Field<ModernCardPanel>(form, "pnlEventDetails").RightBadgeText);

            // From the all-items view a day click switches to day mode and tells its listeners.
            var modes = new List<bool>();
            calendar.FilterModeChanged += (_, dayOnly) => modes.Add(dayOnly);
            cells = Field<(Rectangle, DateTime)[]>(calendar, "_dayCells");
            // Clicking a day while all items are shown switches back to day mode and raises
            // FilterModeChanged once with true.
            Press(calendar, cells.First(c => c.Item2 == dayA).Item1);
            Assert.Equal(new[] { true }, modes);
            Assert.Equal(1, rundown.VirtualListSize);
        });
    }

    [Fact]
    public void PowerToggleClicksAreSavedAndShownOnTheNextStart()
    {
        var names = new[] { "chkWindowsStartup", "chkAutoLaunchvMix", "chkWatchdog" };
        // Makes sure the startup registration is off before the window reads it, so every switch
        // starts unchecked.
        new AppSettings().SetWindowsStartup(false);
        WithMainForm((form, engine) =>
        {
            foreach (var name in names)
            {
                var toggle = Field<ModernToggleSwitch>(form, name);
                Assert.False(toggle.Checked);
                // A press at the middle of the switch toggles it, and the result is saved straight
                // away.
                Press(toggle, toggle.ClientRectangle);
            }
            var saved = AppSettings.Load();
            Assert.Equal((true, true, true), (saved.IsRegisteredInWindowsStartup, saved.AutoLaunchvMix, saved.WatchdogEnabled));
            Assert.True(engine.Settings.AutoLaunchvMix && engine.Settings.WatchdogEnabled);

            // Tabbing from the last switch to the first moves the focus outline: both repaint.
            var repainted = new List<string>();
            foreach (var name in names) Field<ModernToggleSwitch>(form, name).Invalidated += (_, _) => repainted.Add(name);
            // Focus moves from the last switch clicked to the first, so exactly those two repaint:
            // the last one first, then the first.
            Field<ModernToggleSwitch>(form, names[0]).Focus();
            Assert.Equal(new[] { names[2], names[0] }, repainted.Distinct());

            // A second window loads the saved settings, so all three switches start checked;
            // turning startup off there saves at once.
            using var again = new MainForm();
            again.Show();
            Assert.All(names, name => Assert.True(Field<ModernToggleSwitch>(again, name).Checked, name));
            var startup = Field<ModernToggleSwitch>(again, "chkWindowsStartup");
            Press(startup, startup.ClientRectangle);
            Assert.False(AppSettings.Load().IsRegisteredInWindowsStartup);
            again.Close();
        });
    }

    [Fact]
    public void CrashesGoToCrashLogAndDemoCommandsToTheNewestOfSevenLogfiles()
    {
        // A host no address can hold stops the start; Program logs it before its error box.
        string home = Path.Combine(Path.GetTempPath(), $"crash-{Guid.NewGuid():N}");
        Directory.CreateDirectory(Path.Combine(home, "Schedulr"));
        File.WriteAllText(Path.Combine(home, "Schedulr", "settings.json"), "{\"Host\": \"no such host\"}");
        var start = new ProcessStartInfo("mono", $"\"{typeof(MainForm).Assembly.Location}\"") { UseShellExecute = false };
        // The launched process reads its configuration from this temp home, not the real user
        // folder.
        start.EnvironmentVariables["XDG_CONFIG_HOME"] = home;
        string crashLog = Path.Combine(home, "Schedulr", "crash.log");
        using (var app = Process.Start(start)!)
        {
            // Waits up to 30 s for the crash log to record the exception; the process is then
            // killed if it is still running.
            try { Assert.True(SpinWait.SpinUntil(() => File.Exists(crashLog) && File.ReadAllText(crashLog).Contains("UriFormatException"), 30000)); }
            finally
            {
                if (!app.HasExited) app.Kill();
                app.WaitForExit(5000);
            }
        }
        Assert.StartsWith("[MainException] ", File.ReadAllText(crashLog));
        Directory.Delete(home, true);

        // Nine older logs: starting a new one keeps the seven newest of them.
        string logs = Path.Combine(AppSettings.DataFolder, "logs");
        Directory.CreateDirectory(logs);
        foreach (var file in Directory.GetFiles(logs, "Logfile_*.log")) File.Delete(file);
        // Nine old logs whose write times run from ten hours ago up to two hours ago, oldest
        // first.
        var older = Enumerable.Range(1, 9).Select(i => Path.Combine(logs, $"Logfile_000101-0000{i:D2}.log")).ToList();
        for (int i = 0; i < older.Count; i++)
        {
            File.WriteAllText(older[i], "old");
            File.SetLastWriteTime(older[i], DateTime.Now.AddHours(i - 10));
        }
        // A new engine starts a new log file; CutToBlack in Demo Mode writes the command it would
        // have sent.
        var engine = new PlayoutEngine(AppSettings.Load());
        try
        {
            engine.CutToBlack();
            Assert.True(SpinWait.SpinUntil(() => Directory.GetFiles(logs, "Logfile_*.log").Except(older)
                .Any(f => File.ReadAllText(f).Contains("[DEMO MODE]: api?function=Cut&Duration=0&Input=")), 5000));
        }
        finally { engine.Shutdown(); }
        // Starting the new log deleted the two oldest files and kept the seven newest.
        Assert.Equal(older.Skip(2), older.Where(File.Exists));
        // Seven kept old logs plus the new one make eight.
        Assert.Equal(8, Directory.GetFiles(logs, "Logfile_*.log").Length);
    }

    [Fact]
    public void ScheduleShowRefusesWhatCannotAirAndWrapsTheStartPastMidnight()
    {
        var engine = new PlayoutEngine(AppSettings.Load());
        var seen = new List<string>();
        try
        {
            Assert.True(UiThread.Run(() =>
            {
                using var dlg = new ScheduleShowDialog(engine, "live", DateTime.Today);
                dlg.Show();
                using var answer = Answer(seen, "Invalid Start Time", "Invalid Duration", "No Input Selected", "No Video Selected");
                TextBox start = Field<TextBox>(dlg, "tbStartTime"), duration = Field<TextBox>(dlg, "tbDuration");
                void ScheduleRefused(string caption)
                {
                    Click(dlg, "btnSchedule");
                    Assert.True(Pump(() => seen.Contains(caption)), caption);
                }

                // 24:00:00 is outside the valid hours, so Schedule is refused.
                start.Text = "24:00:00";
                ScheduleRefused("Invalid Start Time");
                start.Text = "23:50:00";
                // 23:50 plus 15 minutes wraps to 00:05:00 and moves the date to tomorrow.
                ButtonNamed(dlg, "+15m").PerformClick();
                Assert.Equal(("00:05:00", DateTime.Today.AddDays(1)), (start.Text, Field<DateTimePicker>(dlg, "dtpDate").Value.Date));
                duration.Text = "00:00:00";
                ScheduleRefused("Invalid Duration");
                duration.Text = "00:10:00";
                // Demo Mode lists no vMix inputs, so a live show has nothing to air.
                ScheduleRefused("No Input Selected");
                Field<RadioButton>(dlg, "rbVideoFile").Checked = true;
                // A path to a file that does not exist counts as no video selected.
                Field<TextBox>(dlg, "tbVideoPath").Text = "/no/such/show.mp4";
                ScheduleRefused("No Video Selected");
                // After four refusals the dialog has produced no event and is still open.
                Assert.Null(dlg.ResultEvent);
                Assert.True(dlg.Visible);
            }));
        }
        finally { engine.Shutdown(); }
    }

    // Once shown, the dialog asks vMix for inputs and re-applies the saved settings.
    private static ChannelAutomationDialog ShowChannelAutomation(PlayoutEngine engine)
    {
        var dlg = new ChannelAutomationDialog(engine);
        bool shown = false;
        dlg.Shown += (_, _) => shown = true;
        dlg.Show();
        // Waits for the dialog to be shown and for Refresh to be enabled again, which shows its
        // input query has finished.
        Assert.True(Pump(() => shown && Field<Button>(dlg, "btnRefresh").Enabled));
        return dlg;
    }

    [Fact]
    public void ChannelAutomationSavedWithoutvMixInputsKeepsTheSavedInputs()
    {
        string settingsFile = Path.Combine(AppSettings.DataFolder, "settings.json");
        // The saved inputs name keys the mixer does not list, as happens when no mixer is
        // reachable.
        var engine = new PlayoutEngine(new AppSettings
        {
            IntroBumperGuid = "intro-key", IntroBumperName = "Intro", OutroBumperGuid = "outro-key",
            IdentOverlayGuid = "logo-key", RundownOverlayGuid = "ticker-key"
        });
        var seen = new List<string>();
        try
        {
            Assert.True(UiThread.Run(() =>
            {
                // Demo Mode lists no vMix inputs, so every input combo offers only "(None)".
                using var dlg = ShowChannelAutomation(engine);
                using var answer = Answer(seen, "Saved");
                Click(dlg, "btnSave");
                // Saving with only "(None)" to choose gives a single Saved box and keeps every key
                // and name that was saved before.
                Assert.Equal(new[] { "Saved" }, seen.Distinct());
            }));
            var saved = AppSettings.Load();
            Assert.Equal(("intro-key", "Intro", "outro-key", "logo-key", "ticker-key"),
                (saved.IntroBumperGuid, saved.IntroBumperName, saved.OutroBumperGuid, saved.IdentOverlayGuid, saved.RundownOverlayGuid));
        }
        finally
        {
            engine.Shutdown();
            File.Delete(settingsFile);
        }
    }

    [Theory]
    [InlineData("chkEnableFallback", "Fallback Input Required")]
    [InlineData("chkIdentOverlay", "Ident Input Required")]
    [InlineData("chkRundownOverlay", "EPG Input Required")]
    public void ChannelAutomationSavesNoEnabledPartWithoutItsInput(string part, string caption)
    {
        string settingsFile = Path.Combine(AppSettings.DataFolder, "settings.json");
        // Deleting the settings first means the file can exist afterwards only if a save happened.
        File.Delete(settingsFile);
        var engine = new PlayoutEngine(AppSettings.Load());
        var seen = new List<string>();
        try
        {
            Assert.True(UiThread.Run(() =>
            {
                using var dlg = ShowChannelAutomation(engine);
                using var answer = Answer(seen, caption, "Saved");
                Field<CheckBox>(dlg, part).Checked = true;
                Click(dlg, "btnSave");
                // Only the required-input box appears, never Saved, and the dialog stays open.
                Assert.Equal(new[] { caption }, seen.Distinct());
                Assert.True(dlg.Visible);
            }));
            // The refused save wrote no settings file.
            Assert.False(File.Exists(settingsFile));
        }
        finally { engine.Shutdown(); }
    }
}
