/*
 * Drives MainForm through the Linear add buttons, the AutoMix transfer and reshuffle buttons, the
 * About and License Center dialogs and the Settings dialog, then checks the engine's rundown,
 * mode, saved schedule file and licence state. Every test runs inside MainFormTests.WithForm,
 * whose Ui helper answers message boxes by caption through its timer. Dialogs whose fields must be
 * read or set are handled instead by a local Drive timer, which posts one action per caption. The
 * constructor and Dispose both delete every mode's schedule, its .bak copy and settings.json.
 * Media clips are copied into a private temp folder, which Dispose deletes.
 */
using System.IO;
using System.Reflection;
using Schedulr;

namespace Schedulr.Tests;

/// <summary>
/// Jobs 2, 9, 12 and 13 driven through MainForm in Demo Mode as a user drives them: the Linear
/// panel's add buttons, the AutoMix panel's transfers, the "?" and Settings buttons.
/// </summary>
public class MainFormMoreTests : IDisposable
{
    /// <summary>
    /// The Fixtures folder sits beside the test assembly, so the clip and tone files are found
    /// wherever the build output lands.
    /// </summary>
    private static readonly string Fixtures = Path.Combine(Path.GetDirectoryName(typeof(MainFormMoreTests).Assembly.Location)!, "Fixtures");

    /// <summary>
    /// A Guid in N format gives each test instance its own folder, so copied clips never meet files
    /// from another test; Dispose deletes the folder recursively.
    /// </summary>
    private readonly string _dir = Directory.CreateDirectory(
        Path.Combine(Path.GetTempPath(), "schedulr-more-" + Guid.NewGuid().ToString("N"))).FullName;

    // Each test starts and ends with no saved settings or schedules.
    public MainFormMoreTests() => Clean();

    public void Dispose()
    {
        // Saved state is removed before the temp folder, so a failure deleting the folder still
        // leaves no settings behind.
        Clean();
        Directory.Delete(_dir, true);
    }

    private static void Clean()
    {
        // Iterating the enum covers every PlayoutMode value; File.Delete does not throw when the
        // file is absent, so a clean start passes too.
        foreach (PlayoutMode mode in Enum.GetValues(typeof(PlayoutMode)))
        {
            File.Delete(AppSettings.GetSchedulePath(mode));
            File.Delete(AppSettings.GetSchedulePath(mode) + ".bak");
        }
        File.Delete(Path.Combine(AppSettings.DataFolder, "settings.json"));
    }

    /// <summary>
    /// Reads a private instance field of a dialog by name; a wrong name throws a
    /// NullReferenceException instead of returning null.
    /// </summary>
    private static T Field<T>(Form form, string name) =>
        (T)form.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(form)!;

    /// <summary>
    /// Clicks a button found by its visible text, with ampersands stripped, anywhere under the
    /// form; a missing button throws a NullReferenceException.
    /// </summary>
    private static void Press(Form form, string button) => MainFormTests.Find(form, button)!.PerformClick();

    // What a message box says (Mono keeps it in the box's own field).
    private static string Message(Form box) =>
        (string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(box);

    // Runs the action once on each dialog or message box that shows up with one of the captions.
    private static System.Windows.Forms.Timer Drive(Dictionary<string, Action<Form>> actions)
    {
        // Holds the forms already handled, so each form gets its action at most once even though
        // the timer keeps ticking while it stays open.
        var done = new HashSet<Form>();
        // Polls every 50 ms; a WinForms timer ticks through the UI message loop, so it keeps
        // firing inside the modal loop of a dialog that a click opened.
        var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (_, _) =>
        {
            // ToList takes a snapshot, because the actions open and close forms while OpenForms is
            // being walked.
            foreach (var form in Application.OpenForms.Cast<Form>().ToList())
            {
                // Posted, so a dialog the action opens does not hold this timer's tick.
                if (actions.TryGetValue(form.Text, out var action) && done.Add(form))
                    form.BeginInvoke(new Action(() => action(form)));
            }
        };
        // Returned already running; callers hold it in a using, so it stops when the test body
        // ends.
        timer.Start();
        return timer;
    }

    /// <summary>
    /// Each item must end exactly when the next one starts; an empty list or a single item passes
    /// without any check.
    /// </summary>
    private static void AssertChained(List<vMixEvent> items)
    {
        for (int i = 1; i < items.Count; i++) Assert.Equal(items[i - 1].EventEnd, items[i].EventStart);
    }

    [Fact]
    public void AddButtonsChainAfterTheLastItemInOrderShuffledOrAsAudio()
    {
        // Copies one clip under two names, so the new items are titled a and b while their media
        // is the same.
        string a = Path.Combine(_dir, "a.mp4"), b = Path.Combine(_dir, "b.mp4");
        File.Copy(Path.Combine(Fixtures, "clip.mp4"), a);
        File.Copy(Path.Combine(Fixtures, "clip.mp4"), b);
        MainFormTests.WithForm(ui =>
        {
            // Notes the count first, types the quoted names into the file dialog, and answers it
            // with Open; it pumps until the count grows by the number of files and returns only
            // the new titles, which assumes that new items are appended at the end.
            List<string> Add(string button, string caption, params string[] files)
            {
                int count = ui.Engine.GetPlaylistCount();
                // Each name is quoted and the names are separated by spaces, the form in which a
                // file name box takes several files.
                ui.FilePath = string.Join(" ", files.Select(f => $"\"{f}\""));
                ui.Answers[caption] = "Open";
                ui.Click(button);
                ui.PumpUntil(() => ui.Engine.GetPlaylistCount() == count + files.Length);
                return ui.Rundown.Skip(count).Select(e => e.Title).ToList();
            }

            // A black item goes in first, so that every added file has an item before it to chain
            // after.
            ui.Click("btnAddBlack");
            Assert.Equal(new[] { "a", "b" }, Add("btnAddVideo", "Select Video Files", a, b));
            // Either order comes out of Add & shuffle, within a few tries.
            var orders = new HashSet<string>();
            // Each try appends two more items; if either order is equally likely, all 19 tries
            // after the first repeat one order with a chance of 0.5^19, about 2 in a million.
            for (int i = 0; i < 20 && orders.Count < 2; i++)
                orders.Add(string.Join(",", Add("btnAddShuffle", "Select Video Files to Shuffle & Add", a, b)));
            // The orders are sorted, so the assertion does not depend on which order came first.
            Assert.Equal(new[] { "a,b", "b,a" }, orders.OrderBy(o => o));

            // Audio is probed as audio: a WAV is taken, and a clip's sound track makes an audio item.
            Assert.Equal(new[] { "tone", "a" }, Add("btnAddAudio", "Select Audio Files", Path.Combine(Fixtures, "tone.wav"), a));
            var items = ui.Rundown;
            // The last two items are tone and a, and both are audio events.
            Assert.All(items.Skip(items.Count - 2), e => Assert.Equal(vmEventType.audio, e.EventType));
            // Every item after the first black is checked for a 1000 ms fade.
            Assert.All(items.Skip(1), e => Assert.Equal((vmTransitionType.fade, 1000), (e.EventTransition, e.EventTransitionTime)));
            AssertChained(items);
        });
    }

    [Fact]
    public void AutoMixTransfersTo247AtItsTimesAndToLinearRechainedAndKeepsTheMix()
    {
        MainFormTests.WithForm(ui =>
        {
            // The mode switch finishes after the click returns, so the helper waits for the
            // AutoMix action panel to become visible.
            void ToAutoMix()
            {
                ui.Click("btnModeAutoMix");
                ui.PumpUntil(() => ui.Get<Panel>("pnlAutoMixActions").Visible);
            }
            int done = 0;
            // Counts the Transfer Complete boxes, so the second transfer waits for its own box and
            // is not satisfied by the box from the first.
            void Transfer(string button, string confirm)
            {
                ui.Answers[confirm] = "Yes";
                ui.Click(button);
                done++;
                ui.PumpUntil(() => ui.Seen.Count(s => s == "Transfer Complete") == done);
            }
            // Pairs each GUID with its round-trip ("O") start time, so one string comparison
            // checks identity, order and exact timing together.
            static string Slots(List<vMixEvent> items) => string.Join(",", items.Select(e => $"{e.GUID}@{e.EventStart:O}"));

            // The final Seen check shows that AutoMix Empty comes first, from the Linear-side
            // transfer while the mix was still empty.
            ui.Answers["AutoMix Empty"] = "OK";
            ui.Answers["Transfer Complete"] = "OK";
            ui.Answers["Shuffle Upcoming Rundown"] = "Yes";
            ToAutoMix();
            ui.Click("btnTransferLinearSide");
            // Four one-minute blacks at 06:00, 06:01, 06:02 and 06:03 tomorrow, so none of them is
            // due or on air.
            var six = DateTime.Today.AddDays(1).AddHours(6);
            ui.Engine.AddEventsRange(Enumerable.Range(0, 4).Select(i => new vMixEvent(vmEventType.black, six.AddMinutes(i), TimeSpan.FromMinutes(1))));
            var mix = ui.Rundown;

            Transfer("btnTransfer247Side", "Confirm Transfer to 24/7 Channel");
            Assert.Equal(PlayoutMode.Channel247, ui.Engine.CurrentMode);
            // In 24/7 the items keep their own start times.
            Assert.Equal(Slots(mix), Slots(ui.Rundown));

            // The mix stays in AutoMix; moved to Linear it is chained from now.
            ToAutoMix();
            // The mix is still in AutoMix after being copied to 24/7.
            Assert.Equal(Slots(mix), Slots(ui.Rundown));
            Transfer("btnTransferToLinearToolbar", "Confirm Transfer to Linear");
            var linear = ui.Rundown;
            Assert.Equal(PlayoutMode.LinearPlaylist, ui.Engine.CurrentMode);
            Assert.Equal(mix.Select(e => e.GUID), linear.Select(e => e.GUID));
            // Linear chains the items from now, so the first start must fall within six seconds of
            // the current time.
            Assert.InRange(linear[0].EventStart, DateTime.Now, DateTime.Now.AddSeconds(6));
            AssertChained(linear);
            // The transfer also writes the Linear schedule file, which must contain the first
            // item's GUID.
            Assert.Contains(mix[0].GUID, File.ReadAllText(AppSettings.GetSchedulePath(PlayoutMode.LinearPlaylist)));

            ToAutoMix();
            Assert.Equal(Slots(mix), Slots(ui.Rundown));
            ui.Click("btnReshuffleAutoMix");
            // A reshuffle keeps the same set of GUIDs, compared sorted because the order may
            // change, and chains the items again.
            Assert.Equal(mix.Select(e => e.GUID).OrderBy(g => g), ui.Rundown.Select(e => e.GUID).OrderBy(g => g));
            AssertChained(ui.Rundown);
            Assert.Equal(new[] { "AutoMix Empty", "Confirm Transfer to 24/7 Channel", "Transfer Complete", "Confirm Transfer to Linear", "Transfer Complete", "Shuffle Upcoming Rundown" }, ui.Seen);
        });
    }

    [Fact]
    public void AboutShowsTheLicenceAndItsLicenseCenterRefusesAKeyAndHasNothingToDeactivate()
    {
        // VerifyToken rejects this key, and the refusal box must show exactly that verdict's
        // Summary.
        const string key = "SCH1.e30.c2ln";
        var shown = new List<string>();
        // Records the caption and the text, then presses OK so the dialog that opened the box can
        // go on.
        void Note(Form box)
        {
            shown.Add($"{box.Text}: {Message(box)}");
            Press(box, "OK");
        }

        MainFormTests.WithForm(ui =>
        {
            // Manage License opens the License Center from inside the About action; because Drive
            // posts each action with BeginInvoke, that nested dialog is still handled.
            using var driver = Drive(new()
            {
                ["Schedulr for vMix — About"] = about =>
                {
                    shown.Add(Field<Label>(about, "lblStatus").Text);
                    Press(about, "Manage License");
                    Press(about, "Close");
                },
                ["Schedulr for vMix — Workstation License Center"] = center =>
                {
                    shown.Add(Field<Label>(center, "lblStatus").Text);
                    shown.Add(Field<TextBox>(center, "tbHardwareId").Text);
                    Field<TextBox>(center, "tbKey").Text = key;
                    Press(center, "Activate Key");
                    // Pressed with no key activated: the transfer is confirmed with Yes, and then
                    // the Deactivation Failed box appears.
                    Press(center, "Deactivate for Transfer");
                    Press(center, "Close");
                },
                ["License Key Refused"] = Note,
                ["Confirm Hardware Transfer"] = box => Press(box, "Yes"),
                ["Deactivation Failed"] = Note,
            });
            ui.Click("btnAbout");

            // Both status labels must show the same Summary that the current licence evaluates to.
            string demo = ui.Engine.License.EvaluateCurrentLicense().Summary;
            Assert.Equal(new[]
            {
                demo, demo, LicenseManager.GetHardwareId(),
                "License Key Refused: " + ui.Engine.License.VerifyToken(key).Summary,
                "Deactivation Failed: No activated license key was found on this workstation."
            }, shown);
            // shown[2] is the hardware id taken from the center's text box.
            Assert.StartsWith("SCHW-", shown[2]);
            // No licence file was written for the refused key, and the engine stays in safe mode.
            Assert.False(File.Exists(LicenseManager.LicenseFilePath));
            Assert.True(ui.Engine.IsSafeMode);
        });
    }

    [Fact]
    public void SettingsButtonOpensTheEnginesSettings()
    {
        MainFormTests.WithForm(ui =>
        {
            // These values can appear in the dialog only if it reads the engine's own Settings
            // object.
            ui.Engine.Settings.Host = "studio-pc";
            ui.Engine.Settings.vMixPort = 8099;
            (string, decimal) shown = default;
            using var driver = Drive(new()
            {
                ["Schedulr for vMix — Settings"] = dlg =>
                {
                    shown = (Field<TextBox>(dlg, "tbHost").Text, Field<NumericUpDown>(dlg, "nudPort").Value);
                    Press(dlg, "Close");
                }
            });
            ui.Click("btnSettings");
            // 8099m because NumericUpDown.Value is a decimal.
            Assert.Equal(("studio-pc", 8099m), shown);
        });
    }
}
