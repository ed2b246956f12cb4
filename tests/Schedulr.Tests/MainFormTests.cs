/*
 * Runs MainForm on a UI thread as a user would and checks the engine's rundown, the item fields,
 * the list view and the saved files after clicks, inspector edits, row selections and key presses.
 * WithForm opens the form, waits for the engine to connect in safe mode, and hands the test body a
 * Ui helper. A 50 ms timer answers every message box or dialog whose caption is in Ui.Answers,
 * types Ui.FilePath into file dialogs and logs the caption in Ui.Seen. Tests can therefore assert
 * both the results and which prompts appeared, in order. Schedules and settings are deleted before
 * and after every test.
 */
using System.IO;
using System.Reflection;
using System.Threading;
using Schedulr;

namespace Schedulr.Tests;

/// <summary>
/// Jobs 3, 4, 5, 7 and 11 driven through MainForm in Demo Mode as a user drives them: buttons,
/// inspector fields, list selection, and message boxes answered by a timer.
/// </summary>
public class MainFormTests : IDisposable
{
    /// <summary>
    /// Only these three modes have their schedule files deleted between tests.
    /// </summary>
    private static readonly PlayoutMode[] Modes = { PlayoutMode.LinearPlaylist, PlayoutMode.Channel247, PlayoutMode.AutoMix };

    // Each test starts and ends with no saved settings or schedules.
    public MainFormTests() => Dispose();

    /// <summary>
    /// Also called from the constructor, so the same deletions clear leftovers before the test and
    /// after it.
    /// </summary>
    public void Dispose()
    {
        foreach (var mode in Modes)
        {
            File.Delete(AppSettings.GetSchedulePath(mode));
            File.Delete(AppSettings.GetSchedulePath(mode) + ".bak");
        }
        File.Delete(Path.Combine(AppSettings.DataFolder, "settings.json"));
    }

    internal sealed class Ui
    {
        /// <summary>
        /// Both fields are set by WithForm before the body runs.
        /// </summary>
        public MainForm Form = null!;
        public PlayoutEngine Engine = null!;
        // Caption of a message box or dialog -> the button to press ("" closes it).
        public readonly Dictionary<string, string> Answers = new();
        /// <summary>
        /// Each answered caption is added once per box, in the order the boxes were handled.
        /// </summary>
        public readonly List<string> Seen = new();
        // What a file dialog gets typed into its file name box.
        public string FilePath = "";

        /// <summary>
        /// Reads private fields declared on MainForm itself, so only MainForm's own field names
        /// resolve.
        /// </summary>
        public T Get<T>(string name) =>
            (T)typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(Form)!;

        public void Click(string button) => Get<Button>(button).PerformClick();

        /// <summary>
        /// The items are the engine's own objects: tests keep an earlier list and see later edits
        /// appear on it.
        /// </summary>
        public List<vMixEvent> Rundown => Engine.GetPlaylistSnapshot();

        /// <summary>
        /// Clears first, so exactly the given rows end up selected.
        /// </summary>
        public void Select(params int[] rows)
        {
            var list = Get<ListView>("lvRundown");
            list.SelectedIndices.Clear();
            foreach (int row in rows) list.SelectedIndices.Add(row);
        }

        // Typing into a field and moving the focus on to the title field.
        public void Type(string box, string text)
        {
            // The start and duration boxes take effect only when focus leaves them, as the later
            // assertions show, so focus moves to the title box; Focus returns false unless the
            // form is shown.
            var field = Get<TextBox>(box);
            Assert.True(field.Focus());
            field.Text = text;
            Assert.True(Get<TextBox>("tbEventTitle").Focus());
        }

        // The key as the window gets it from the keyboard.
        public void Press(Control control, Keys key) =>
            typeof(Control).GetMethod("WndProc", BindingFlags.NonPublic | BindingFlags.Instance)!
                .Invoke(control, new object[] { Message.Create(control.Handle, 0x100 /* WM_KEYDOWN */, (IntPtr)(int)key, IntPtr.Zero) });

        public void PumpUntil(Func<bool> done)
        {
            // Checks the condition every 20 ms for up to ten seconds, running Application.DoEvents
            // so timers and posted calls run; the last check fails the test on timeout.
            var deadline = DateTime.Now.AddSeconds(10);
            while (!done() && DateTime.Now < deadline)
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
            Assert.True(done());
        }
    }

    // Opens MainForm as Program does, waits for the engine's start, runs the body and closes the
    // form. An exception in any UI handler fails the test.
    internal static void WithForm(Action<Ui> body)
    {
        // ??= keeps only the first exception raised by a UI handler.
        Exception? error = null;
        ThreadExceptionEventHandler onError = (_, e) => error ??= e.Exception;
        // With a handler attached, exceptions thrown in UI event handlers arrive here, and the
        // test checks for them after the form closes.
        Application.ThreadException += onError;
        try
        {
            // The whole session runs inside UiThread.Run, whose result must be true.
            Assert.True(UiThread.Run(() =>
            {
                var ui = new Ui();
                // Stops a box that stays open from being answered again on the next tick.
                var handled = new HashSet<Form>();
                using var answerer = new System.Windows.Forms.Timer { Interval = 50 };
                answerer.Tick += (_, _) =>
                {
                    foreach (var box in Application.OpenForms.Cast<Form>().ToList())
                    {
                        // Skips the main form, boxes already answered and any caption that has no
                        // entry in Answers.
                        if (box == ui.Form || handled.Contains(box) || !ui.Answers.TryGetValue(box.Text, out var answer)) continue;
                        handled.Add(box);
                        ui.Seen.Add(box.Text);
                        // Mono's file dialogs are forms too; their file name box is the editable combo.
                        foreach (var name in box.Controls.OfType<ComboBox>().Where(c => c.DropDownStyle == ComboBoxStyle.DropDown))
                            name.Text = ui.FilePath;
                        // An empty answer finds no button, so the box is closed instead.
                        var button = Find(box, answer);
                        if (button != null) button.PerformClick();
                        else box.Close();
                    }
                };
                // Started before MainForm is created, so boxes shown during start-up are answered
                // as well.
                answerer.Start();
                using (ui.Form = new MainForm())
                {
                    ui.Form.Show();
                    ui.Engine = ui.Get<PlayoutEngine>("_engine");
                    // The tests expect the engine to connect and then stay in safe mode, the Demo
                    // Mode they run in.
                    ui.PumpUntil(() => ui.Engine.IsConnected);
                    Assert.True(ui.Engine.IsSafeMode);
                    // The form is closed even when the body fails, so the using and UiThread.Run
                    // can return.
                    try { body(ui); }
                    finally { ui.Form.Close(); }
                }
            }));
        }
        finally { Application.ThreadException -= onError; }
        // Checked after the session ends, so a handler exception fails the test even when every
        // assertion passed.
        Assert.Null(error);
    }

    /// <summary>
    /// Searches depth first in control order and returns the first button whose text, with mnemonic
    /// ampersands removed, matches exactly; "&amp;Yes" matches "Yes".
    /// </summary>
    internal static Button? Find(Control root, string text)
    {
        // Empty text matches no button, which is what lets WithForm close a dialog.
        if (text.Length == 0) return null;
        foreach (Control child in root.Controls)
        {
            if (child is Button b && b.Text.Replace("&", "") == text) return b;
            if (Find(child, text) is { } found) return found;
        }
        return null;
    }

    [Fact]
    public void AddBlackChainsTenSecondBlacksAfterTheLastAndLiveInputOpensItsDialog()
    {
        WithForm(ui =>
        {
            // Each black lasts 10 s, and the second starts exactly when the first ends.
            ui.Click("btnAddBlack");
            ui.Click("btnAddBlack");
            var items = ui.Rundown;
            Assert.Equal(2, items.Count);
            Assert.All(items, ev => Assert.Equal((vmEventType.black, "Black", TimeSpan.FromSeconds(10)), (ev.EventType, ev.Title, ev.EventDuration)));
            Assert.Equal(items[0].EventEnd, items[1].EventStart);

            // On a later day picked with the day filter on, the first item starts at 06:00.
            var calendar = ui.Get<PlayoutCalendarCard>("playoutCalendar");
            // The day filter shows only the selected day, so the list holds just the new black,
            // and the new black starts at 06:00 instead of after the last item.
            calendar.SelectedDate = DateTime.Today.AddDays(1);
            calendar.FilterBySelectedDate = true;
            ui.Click("btnAddBlack");
            Assert.Equal(DateTime.Today.AddDays(1).AddHours(6), ui.Rundown[2].EventStart);
            Assert.Equal(1, ui.Get<ListView>("lvRundown").VirtualListSize);

            // Cancelling the live input dialog adds nothing.
            ui.Answers["Schedulr for vMix — Add Live Input"] = "Cancel";
            // Answered with Cancel; the dialog must still have appeared, and the count stays at 3.
            ui.Click("btnAddLiveInput");
            Assert.Contains("Schedulr for vMix — Add Live Input", ui.Seen);
            Assert.Equal(3, ui.Engine.GetPlaylistCount());
        });
    }

    [Fact]
    public void InspectorEditsTheSelectedItemAndShowsItAgain()
    {
        WithForm(ui =>
        {
            ui.Click("btnAddBlack");
            ui.Click("btnAddBlack");
            var ev = ui.Rundown[1];
            ui.Select(1);
            // The badge shows the selected row as a one-based, two-digit number.
            Assert.Equal("#02", ui.Get<ModernCardPanel>("pnlEventDetails").RightBadgeText);

            ui.Get<TextBox>("tbEventTitle").Text = "Ident";
            // "9:30" gives 09:30 today and "11:00 PM" gives 23:00; "later" does not parse, so the
            // box shows the stored time again as HH:mm:ss.
            ui.Type("tbStartTime", "9:30");
            Assert.Equal(DateTime.Today.AddHours(9.5), ev.EventStart);
            ui.Type("tbStartTime", "11:00 PM");
            Assert.Equal(DateTime.Today.AddHours(23), ev.EventStart);
            ui.Type("tbStartTime", "later");
            Assert.Equal("23:00:00", ui.Get<TextBox>("tbStartTime").Text);
            ui.Type("tbDuration", "00:01:30");
            // A zero duration is refused, so 90 s stays stored and shown.
            ui.Type("tbDuration", "0:00");
            Assert.Equal(TimeSpan.FromSeconds(90), ev.EventDuration);
            Assert.Equal("00:01:30", ui.Get<TextBox>("tbDuration").Text);

            var transition = ui.Get<ModernComboBox>("cbTransition");
            var time = ui.Get<NumericUpDown>("nudTransitionTime");
            // Cut stores a transition time of 0 and disables the time box.
            transition.SelectedItem = "Cut";
            Assert.Equal((vmTransitionType.cut, 0), (ev.EventTransition, ev.EventTransitionTime));
            Assert.False(time.Enabled);
            // Custom... takes its name from the custom transition box and its time from the
            // numeric box.
            transition.SelectedItem = "Custom...";
            ui.Get<TextBox>("tbCustomTransition").Text = "MyStinger";
            time.Value = 750;
            ui.Get<ModernToggleSwitch>("cbLooping").Checked = true;
            Assert.Equal(("Ident", vmTransitionType.custom, "MyStinger", 750, true),
                (ev.Title, ev.EventTransition, ev.CustomTransitionName, ev.EventTransitionTime, ev.EventLooping));

            // Another row and back: the inspector shows what was stored.
            ui.Select(0);
            Assert.Equal("Black", ui.Get<TextBox>("tbEventTitle").Text);
            ui.Select(1);
            Assert.Equal(("Ident", "23:00:00", "00:01:30", "Custom...", "MyStinger", 750m, true),
                (ui.Get<TextBox>("tbEventTitle").Text, ui.Get<TextBox>("tbStartTime").Text, ui.Get<TextBox>("tbDuration").Text,
                 transition.SelectedItem, ui.Get<TextBox>("tbCustomTransition").Text, time.Value, ui.Get<ModernToggleSwitch>("cbLooping").Checked));
            // The sixth column shows the custom name with its time in ms.
            Assert.Equal("MyStinger (750ms)", ui.Get<ListView>("lvRundown").Items[1].SubItems[5].Text);
        });
    }

    [Fact]
    public void ApplyToSelectedChangesOnlySelectedRowsAndApplyToAllAsksFirst()
    {
        WithForm(ui =>
        {
            // Three blacks with the default 1000 ms fade, which the untouched middle row shows
            // afterwards.
            for (int i = 0; i < 3; i++) ui.Click("btnAddBlack");
            var items = ui.Rundown;
            ui.Select(0, 2);
            ui.Get<ModernComboBox>("cbTransition").SelectedItem = "Wipe";
            ui.Get<NumericUpDown>("nudTransitionTime").Value = 500;
            ui.Click("btnApplyToSelected");
            Assert.Equal(new[] { (vmTransitionType.wipe, 500), (vmTransitionType.fade, 1000), (vmTransitionType.wipe, 500) },
                items.Select(e => (e.EventTransition, e.EventTransitionTime)));

            // No leaves every item as it was; Yes applies the inspector's wipe of 500 ms to all
            // three.
            ui.Answers["Apply Transition To All"] = "No";
            ui.Click("btnApplyToAll");
            Assert.Equal(vmTransitionType.fade, items[1].EventTransition);
            ui.Answers["Apply Transition To All"] = "Yes";
            ui.Click("btnApplyToAll");
            Assert.Equal(new[] { "Apply Transition To All", "Apply Transition To All" }, ui.Seen);
            Assert.All(items, e => Assert.Equal((vmTransitionType.wipe, 500), (e.EventTransition, e.EventTransitionTime)));
        });
    }

    [Fact]
    public void MoveAndShuffleLeaveTheOnAirItemInPlaceAndRetimeTheRest()
    {
        WithForm(ui =>
        {
            for (int i = 0; i < 3; i++) ui.Click("btnAddBlack");
            var (a, b, c) = (ui.Rundown[0], ui.Rundown[1], ui.Rundown[2]);
            // The first item is moved to have started 3 s ago; catch-up puts it on air.
            ui.Select(0);
            // The first item is moved to 3 s ago, so catch-up finds it due and puts it on air.
            ui.Type("tbStartTime", DateTime.Now.AddSeconds(-3).ToString("HH:mm:ss"));
            ui.Click("btnCatchUp");
            Assert.Equal(PlaybackState.OnAir, a.State);

            // Neither move changes the order: the on-air item does not move down, and the item
            // below it does not move up past it.
            ui.Click("btnMoveDown");
            ui.Select(1);
            ui.Click("btnMoveUp");
            Assert.Equal(new[] { a, b, c }, ui.Rundown);

            // b, still selected, moves below c; c starts at a's end, b starts at c's end, and the
            // selection follows b to row 2.
            ui.Click("btnMoveDown");
            Assert.Equal(new[] { a, c, b }, ui.Rundown);
            Assert.Equal((a.EventEnd, c.EventEnd), (c.EventStart, b.EventStart));
            Assert.Equal(2, ui.Get<ListView>("lvRundown").SelectedIndices[0]);

            // Shuffle keeps the on-air item first and chains the rest after it.
            ui.Answers["Shuffle Upcoming Rundown"] = "Yes";
            // The confirmed shuffle keeps a first and chains the two other items after it.
            ui.Click("btnShuffleRundown");
            var shuffled = ui.Rundown;
            Assert.Equal(a, shuffled[0]);
            Assert.Equal((a.EventEnd, shuffled[1].EventEnd), (shuffled[1].EventStart, shuffled[2].EventStart));
            Assert.Equal(new[] { "Shuffle Upcoming Rundown" }, ui.Seen);
        });
    }

    [Fact]
    public void DeletingSeveralItemsAsksFirstAlsoByTheDeleteKeyAndClearAsksToo()
    {
        WithForm(ui =>
        {
            // Four blacks; the fourth is the only one that survives the deletions.
            for (int i = 0; i < 4; i++) ui.Click("btnAddBlack");
            var kept = ui.Rundown[3];
            ui.Select(1);
            // Deleting a single row asks nothing, as the empty Seen shows.
            ui.Click("btnDelete");
            Assert.Equal(3, ui.Engine.GetPlaylistCount());
            Assert.Empty(ui.Seen);

            var list = ui.Get<ListView>("lvRundown");
            ui.Answers["Remove Selected Items"] = "No";
            ui.Select(0, 1);
            // The Delete key arrives as a keyboard message; No keeps all three items, and Yes
            // removes rows 0 and 1.
            ui.Press(list, Keys.Delete);
            Assert.Equal(3, ui.Engine.GetPlaylistCount());
            ui.Answers["Remove Selected Items"] = "Yes";
            ui.Select(0, 1);
            ui.Press(list, Keys.Delete);
            Assert.Equal(new[] { kept }, ui.Rundown);

            // With one item, a box captioned Shuffle Rundown appears, answered with OK.
            ui.Answers["Shuffle Rundown"] = "OK";
            ui.Click("btnShuffleRundown");
            ui.Answers["New / Clear Playlist"] = "No";
            ui.Click("btnClearRundown");
            // No keeps the item; Yes empties the engine and the list view.
            Assert.Equal(1, ui.Engine.GetPlaylistCount());
            ui.Answers["New / Clear Playlist"] = "Yes";
            ui.Click("btnClearRundown");
            Assert.Equal(0, list.VirtualListSize);
            Assert.Equal(new[] { "Remove Selected Items", "Remove Selected Items", "Shuffle Rundown", "New / Clear Playlist", "New / Clear Playlist" }, ui.Seen);
        });
    }

    [Fact]
    public void SaveAsAndOpenRoundTripTheRundownAndQuickSaveWritesTheModeFile()
    {
        // A unique temp path for the save-as file, deleted in finally.
        string path = Path.Combine(Path.GetTempPath(), $"schedulr-saveas-{Guid.NewGuid():N}.xml");
        string quick = AppSettings.GetSchedulePath(PlayoutMode.LinearPlaylist);
        try
        {
            WithForm(ui =>
            {
                for (int i = 0; i < 2; i++) ui.Click("btnAddBlack");
                ui.Select(0);
                ui.Get<TextBox>("tbEventTitle").Text = "Opener";
                // Started 3 s ago, so after reloading it is due now.
                ui.Type("tbStartTime", DateTime.Now.AddSeconds(-3).ToString("HH:mm:ss"));
                // Compares title, GUID, exact start, duration and transition of every item.
                static string Fields(vMixEvent e) => $"{e.Title}|{e.GUID}|{e.EventStart:O}|{e.EventDuration}|{e.EventTransition}";
                var saved = ui.Rundown.Select(Fields).ToList();

                ui.FilePath = path;
                ui.Answers["Save Schedule XML"] = "Save";
                ui.Answers["Saved"] = "OK";
                ui.Click("btnSaveAs");
                ui.Answers["New / Clear Playlist"] = "Yes";
                ui.Click("btnClearRundown");
                ui.Answers["Open Schedule XML"] = "Open";
                ui.Click("btnLoadPlaylist");
                // Loading finishes after the click, so the test waits until both the engine and
                // the list view hold two items.
                ui.PumpUntil(() => ui.Engine.GetPlaylistCount() == 2 && ui.Get<ListView>("lvRundown").VirtualListSize == 2);
                Assert.Equal(saved, ui.Rundown.Select(Fields));
                // Loading ran the flow sync: the item due now is on air again.
                Assert.Equal("OnAir,Queued", string.Join(",", ui.Rundown.Select(e => e.State)));

                // Quick save writes the Linear mode's schedule file with the same text as the
                // save-as file.
                ui.Click("btnSavePlaylist");
                Assert.Equal(File.ReadAllText(path), File.ReadAllText(quick));
                Assert.Equal(new[] { "Save Schedule XML", "Saved", "New / Clear Playlist", "Open Schedule XML", "Saved" }, ui.Seen);
            });
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public void EachModeKeepsItsOwnRundown()
    {
        WithForm(ui =>
        {
            // Waits until both the mode and its action panel have changed.
            void Switch(string button, PlayoutMode mode, string panel)
            {
                ui.Click(button);
                ui.PumpUntil(() => ui.Engine.CurrentMode == mode && ui.Get<Panel>(panel).Visible);
            }

            ui.Click("btnAddBlack");
            var linear = ui.Rundown.Single().GUID;
            Switch("btnMode247", PlayoutMode.Channel247, "pnl247Actions");
            Assert.Empty(ui.Rundown);
            // A 24/7 item at 10:00 tomorrow.
            ui.Engine.AddEvent(new vMixEvent(vmEventType.black, DateTime.Today.AddDays(1).AddHours(10), TimeSpan.FromMinutes(1)));
            var channel = ui.Rundown.Single().GUID;
            Switch("btnModeAutoMix", PlayoutMode.AutoMix, "pnlAutoMixActions");
            Assert.Empty(ui.Rundown);
            // In AutoMix the toolbar shows the button for transferring to Linear.
            Assert.True(ui.Get<Button>("btnTransferToLinearToolbar").Visible);

            Switch("btnModeLinear", PlayoutMode.LinearPlaylist, "pnlLinearActions");
            Assert.Equal(linear, ui.Rundown.Single().GUID);
            Switch("btnMode247", PlayoutMode.Channel247, "pnl247Actions");
            Assert.Equal(channel, ui.Rundown.Single().GUID);
            // The last mode chosen is written to the settings that AppSettings.Load reads back.
            Assert.Equal(PlayoutMode.Channel247, AppSettings.Load().Mode);
        });
    }

    [Fact]
    public void LiveIsRefusedWithoutALicenceAndOffersTheLicenseCenter()
    {
        WithForm(ui =>
        {
            const string required = "Workstation License Required", center = "Schedulr for vMix — Workstation License Center";
            // The first click answers Yes and opens the License Center, which the empty answer
            // closes; the second click answers No; Confirm Go Live never appears.
            ui.Answers[required] = "Yes";
            ui.Answers[center] = "";
            ui.Answers["Confirm Go Live"] = "Yes";
            ui.Click("btnSafeMode");
            ui.Answers[required] = "No";
            ui.Click("btnSafeMode");

            Assert.Equal(new[] { required, center, required }, ui.Seen);
            Assert.True(ui.Engine.IsSafeMode);
            // The button still reads Demo Mode, and the safe banner stays visible.
            Assert.Equal("Demo Mode", ui.Get<Button>("btnSafeMode").Text);
            Assert.True(ui.Get<Panel>("pnlSafeBanner").Visible);
        });
    }
}
