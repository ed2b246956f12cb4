/*
 * Drives a PlayoutEngine against VmixStub, an HTTP server that records each API call and serves a
 * status XML. Each test makes an engine with LiveEngine, which switches only the web client out of
 * safe mode. The test then acts through the engine or its web client, waits on engine events or on
 * WaitUntil, and checks both the order of recorded calls and the resulting input and overlay
 * state. Stop shuts the engine down and deletes the schedule that live edits auto-save, so tests
 * stay independent.
 */
using System.Diagnostics;
using System.IO;
using System.Xml;
using Schedulr;

namespace Schedulr.Tests;

/// <summary>
/// Live control against the vMix stand-in. Each test begins behind the licence check: the engine
/// starts in Demo Mode and the test switches its web client to live itself.
/// </summary>
public class LiveTests
{
    /// <summary>
    /// Points the engine at the local stub, turns auto-load off and cues media one second ahead of
    /// its start.
    /// </summary>
    private static PlayoutEngine LiveEngine(int port, PlayoutMode mode = PlayoutMode.LinearPlaylist)
    {
        var engine = new PlayoutEngine(new AppSettings
        {
            Host = "127.0.0.1",
            vMixPort = port,
            Mode = mode,
            AutoLoad = false,
            MediaPreload = 1,
            MediaLinger = 0
        });
        // Only the web client goes live here; the engine's own safe-mode flag and the licence
        // check are left as they are.
        engine.WebClient.IsSafeMode = false;
        return engine;
    }

    private static void Stop(PlayoutEngine engine)
    {
        engine.Shutdown();
        // Live edits auto-save the schedule; remove it so later tests start without it.
        string path = AppSettings.GetSchedulePath(engine.Settings.Mode);
        // The auto-save also leaves a .bak copy beside the schedule, so both files are removed.
        foreach (var file in new[] { path, path + ".bak" })
            if (File.Exists(file)) File.Delete(file);
    }

    /// <summary>
    /// Polls every 100 ms and returns true as soon as the condition holds; it returns false only
    /// once more than timeoutMs has passed with the condition still false.
    /// </summary>
    private static bool WaitUntil(Func<bool> condition, int timeoutMs = 6000)
    {
        var sw = Stopwatch.StartNew();
        while (!condition())
        {
            if (sw.ElapsedMilliseconds > timeoutMs) return false;
            Thread.Sleep(100);
        }
        return true;
    }

    /// <summary>
    /// Returns the input number of the input with this key, or "missing" when no such input exists,
    /// so a removed input can be checked by comparing with "missing".
    /// </summary>
    private static string Number(XmlDocument status, string key) =>
        status.SelectSingleNode($"vmix/inputs/input[@key='{key}']")?.Attributes!["number"].Value ?? "missing";

    [Fact]
    public void PlayingRundownAddsSeeksTransitionsAndRemovesItsInput()
    {
        using var stub = VmixStub.Start();
        string clip = Path.Combine(Path.GetTempPath(), $"live-{Guid.NewGuid():N}.mp4");
        // An empty file is enough to give the event a real path on disk.
        File.WriteAllText(clip, "");
        var engine = LiveEngine(stub.Port);
        var onAir = new ManualResetEventSlim();
        var finished = new ManualResetEventSlim();
        engine.ItemOnAir += _ => onAir.Set();
        engine.ItemFinished += _ => finished.Set();
        try
        {
            // Prepared a second before its start; the 1 s in point makes the seek.
            var ev = new vMixEvent("clip", clip, vmEventType.video, DateTime.Now.AddSeconds(1.5), TimeSpan.FromSeconds(1),
                TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(1.5), false, vmTransitionType.fade, 500, false);
            // With the 1.5 s start and 1 s preload, the item is cued about half a second after it
            // is added.
            engine.AddEvent(ev);

            Assert.True(onAir.Wait(5000), "item never went on air");
            var status = stub.Status();
            // The active input number in the status must be this event's input number, so the take
            // went to the right input.
            Assert.Equal(Number(status, ev.GUID), status.SelectSingleNode("vmix/active")!.InnerText);
            Assert.Equal("False", status.SelectSingleNode($"vmix/inputs/input[@key='{ev.GUID}']/@loop")!.Value);

            Assert.True(finished.Wait(5000), "item never finished");
            // Once the item finishes, its input has been removed from the mixer.
            Assert.Equal("missing", Number(stub.Status(), ev.GUID));

            // AddInput is matched by function name because it names the input by its Value, while
            // every later call targets the event's GUID.
            var calls = stub.Calls.Where(c => c.Function == "AddInput" || c.Arg("Input") == ev.GUID).ToList();
            // The exact order: add, loop off, seek to the in point, fade in, and remove after the
            // end.
            Assert.Equal(new[] { "AddInput", "LoopOff", "SetPosition", "Fade", "RemoveInput" }, calls.Select(c => c.Function));
            Assert.Equal("Video|" + clip, calls[0].Arg("Value"));
            // The 1 s in point is sent in milliseconds, as 1000; the fade duration of 500 is sent
            // unchanged.
            Assert.Equal("1000", calls[2].Arg("Value"));
            Assert.Equal("500", calls[3].Arg("Duration"));
        }
        finally
        {
            Stop(engine);
            File.Delete(clip);
        }
    }

    [Fact]
    public void AutoSaveQueuedBeforeAModeSwitchLeavesTheOtherModesRundownOutOfTheOldFile()
    {
        // A free port with nothing listening on it; this test needs no mixer replies.
        var engine = LiveEngine(VmixStub.FreePort());
        string linear = AppSettings.GetSchedulePath(PlayoutMode.LinearPlaylist);
        // Holding the save lock keeps the edit's auto-save queued until the switch has loaded the
        // 24/7 rundown, which has no file and so is empty.
        object saveLock = typeof(PlayoutEngine).GetField("_saveLock", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(engine)!;
        try
        {
            lock (saveLock)
            {
                engine.AddEvent(new vMixEvent(vmEventType.black, DateTime.Now.AddHours(1), TimeSpan.FromSeconds(10)) { Title = "Linear item" });
                engine.SwitchMode(PlayoutMode.Channel247);
            }
            // Gives the queued auto-save time to run after the lock is released.
            Thread.Sleep(1000);
            // The old linear file still holds the item, so the queued save did not write the empty
            // 24/7 rundown over it.
            Assert.Contains("Linear item", File.ReadAllText(linear));
        }
        finally
        {
            Stop(engine);
            foreach (var file in new[] { linear, linear + ".bak", Path.Combine(AppSettings.DataFolder, "settings.json") })
                File.Delete(file);
        }
    }

    [Fact]
    public void CutToBlackAddsOneBlackInputAndCutsToItEachTime()
    {
        using var stub = VmixStub.Start();
        var engine = LiveEngine(stub.Port);
        try
        {
            engine.CutToBlack();
            // Each CutToBlack is waited on separately, so the second one runs only after the first
            // cut has reached the mixer.
            Assert.True(WaitUntil(() => stub.Calls.Count(c => c.Function == "Cut") == 1));
            engine.CutToBlack();
            Assert.True(WaitUntil(() => stub.Calls.Count(c => c.Function == "Cut") == 2));

            var status = stub.Status();
            var black = (XmlElement)status.SelectSingleNode("vmix/inputs/input[@type='Colour']")!;
            Assert.Equal("black", black.GetAttribute("title"));
            Assert.Equal(black.GetAttribute("number"), status.SelectSingleNode("vmix/active")!.InnerText);
            // Only one AddInput was sent, so the second cut reuses the black Colour input that the
            // first cut created.
            Assert.Single(stub.Calls, c => c.Function == "AddInput");
            // Both cuts target that black input's key.
            Assert.All(stub.Calls.Where(c => c.Function == "Cut"), c => Assert.Equal(black.GetAttribute("key"), c.Arg("Input")));
            Assert.True(engine.IsBlackHold);
        }
        finally
        {
            Stop(engine);
        }
    }

    [Fact]
    public void IdleChannelFallsBackAndOverlaysGoInAndOutOnTheirTimers()
    {
        using var stub = VmixStub.Start();
        var engine = LiveEngine(stub.Port, PlayoutMode.Channel247);
        try
        {
            // Inputs are added through the web client so the test knows their keys and can wire
            // them into the settings.
            Assert.True(engine.WebClient.AddInputAndResolveGuid("Colour", "music", "", out string music));
            Assert.True(engine.WebClient.AddInputAndResolveGuid("Image", "ident.png", "", out string ident));
            Assert.True(engine.WebClient.AddInputAndResolveGuid("Image", "epg.gt", "", out string epg));
            // The show starts an hour from now, so the channel is idle now and this show is the
            // next item for the overlay caption.
            var show = new vMixEvent(vmEventType.black, DateTime.Now.AddHours(1), TimeSpan.FromSeconds(10)) { Title = "Late Show" };
            engine.AddEvent(show);

            // Interval 0 shows each overlay on the next tick; each stays up for two seconds.
            var s = engine.Settings;
            s.FallbackInputGuid = music;
            (s.IdentOverlayGuid, s.IdentOverlayChannel, s.IdentIntervalMinutes, s.IdentDurationSeconds) = (ident, 1, 0, 2);
            (s.RundownOverlayGuid, s.RundownOverlayChannel, s.RundownOverlayIntervalMinutes, s.RundownOverlayDurationSeconds) = (epg, 2, 0, 2);
            s.IdentOverlayEnabled = s.RundownOverlayEnabled = true;

            // Waits until each overlay channel has gone out once, which means it went in and its
            // two seconds passed.
            Assert.True(WaitUntil(() => stub.Calls.Any(c => c.Function == "OverlayInput1Out") && stub.Calls.Any(c => c.Function == "OverlayInput2Out")));
            // Turned off straight away so no new overlay cycle starts while the recorded calls are
            // checked.
            s.IdentOverlayEnabled = s.RundownOverlayEnabled = false;

            var calls = stub.Calls;
            // The fallback input fades in over 1000 ms and is set playing.
            Assert.Contains(calls, c => c.Function == "Fade" && c.Arg("Input") == music && c.Arg("Duration") == "1000");
            Assert.Contains(calls, c => c.Function == "Play" && c.Arg("Input") == music);
            var status = stub.Status();
            Assert.Equal(Number(status, music), status.SelectSingleNode("vmix/active")!.InnerText);
            Assert.Equal("Running", status.SelectSingleNode($"vmix/inputs/input[@key='{music}']/@state")!.Value);
            Assert.True(engine.IsInFallbackMode);

            foreach (var (channel, key) in new[] { (1, ident), (2, epg) })
            {
                var shown = calls.First(c => c.Function == $"OverlayInput{channel}In");
                var hidden = calls.First(c => c.Function == $"OverlayInput{channel}Out");
                Assert.Equal(key, shown.Arg("Input"));
                // Each overlay is set to two seconds; the 1.5 to 3.5 s window allows for timer and
                // polling jitter.
                Assert.InRange((hidden.At - shown.At).TotalSeconds, 1.5, 3.5);
            }
            var caption = calls.First(c => c.Function == "SetText");
            Assert.Equal(epg, caption.Arg("Input"));
            // The caption reads "NEXT: " followed by the start time in 12-hour hh:mm with the
            // culture's AM/PM designator, then the title, for example "NEXT: 09:05 PM Late Show".
            Assert.Equal($"NEXT: {show.EventStart:hh:mm tt} Late Show", caption.Arg("Value"));
            // Once both overlays are hidden, no overlay in the status XML has any text.
            Assert.True(WaitUntil(() => stub.Status().SelectNodes("vmix/overlays/overlay[text()!='']")!.Count == 0));
        }
        finally
        {
            Stop(engine);
        }
    }

    [Fact]
    public void PollLiveInputsReadsTheMixerInputsAndKeepsThemWhenItGoesAway()
    {
        // Not in a using block, because the test disposes the stub partway through to take the
        // mixer away.
        var stub = VmixStub.Start();
        var engine = LiveEngine(stub.Port);
        try
        {
            var client = engine.WebClient;
            Assert.True(client.AddInputAndResolveGuid("Video", "/media/intro.mp4", "", out string intro));
            Assert.True(client.AddInputAndResolveGuid("Colour", "black", "", out string black));
            // Loops the intro, seeks it to 2500 ms and plays it, so the status shows Running,
            // position 2500 and loop on.
            Assert.True(client.SetLoop(intro, true) && client.ForwardTo(intro, 2500) && client.PlayInput(intro));
            // A transition to an unknown input returns false and leaves a "Transition Error:"
            // message in LastError.
            Assert.False(client.Transition("no-such-input", "Cut", 0));
            Assert.StartsWith("Transition Error:", client.LastError);

            var inputs = engine.GetLivevMixInputs();
            // The name is the file name without its folder, and the black input that was never
            // played reports Paused at position 0.
            Assert.Equal(new[] { (intro, 1, "Video", "intro.mp4", "Running", 2500, true), (black, 2, "Colour", "black", "Paused", 0, false) },
                inputs.Select(i => (i.Guid, i.Number, i.Type, i.Name, i.State, i.Position, i.Loop)));

            stub.Dispose();
            // With the stub gone, the poll returns an empty list and sets a GetStatus error, but
            // the client's cached vMixInputs still holds the two inputs it read before.
            Assert.Empty(engine.GetLivevMixInputs());
            Assert.StartsWith("GetStatus Error:", client.LastError);
            Assert.Equal(2, client.vMixInputs.Count);
        }
        finally
        {
            stub.Dispose();
            Stop(engine);
        }
    }

    [Fact]
    public async Task AutoLaunchStartsTheMixerAndTheWatchdogRestartsIt()
    {
        int port = VmixStub.FreePort();
        // The engine passes no port to vMix; the stand-in it launches reads this one.
        Environment.SetEnvironmentVariable("VMIX_STUB_PORT", port.ToString());
        // Records the ids of processes already running, so that only processes this test launched
        // are matched and killed.
        var before = new HashSet<int>(Process.GetProcessesByName("vMix64").Select(p => p.Id));
        var engine = LiveEngine(port);
        engine.Settings.AutoLaunchvMix = true;
        engine.Settings.vMixExePath = VmixStub.ExePath;
        try
        {
            Assert.True(await engine.EnsurevMixRunningAndReadyAsync());
            Assert.True(engine.IsConnected);
            var first = Process.GetProcessesByName("vMix64").Single(p => !before.Contains(p.Id));

            // The watchdog is turned on only after the first launch, so the relaunch that follows
            // is the watchdog's work.
            engine.Settings.WatchdogEnabled = true;
            first.Kill();
            first.WaitForExit(5000);
            // A new process whose id is neither a pre-existing one nor the killed one shows the
            // watchdog started the program again.
            Assert.True(WaitUntil(() => Process.GetProcessesByName("vMix64").Any(p => !before.Contains(p.Id) && p.Id != first.Id), 10000),
                "watchdog did not relaunch the stand-in");
            // The engine reconnects only after the relaunched process's API answers.
            Assert.True(VmixStub.WaitForApi(port, 10000));
            Assert.True(WaitUntil(() => engine.IsConnected));
        }
        finally
        {
            Stop(engine);
            Environment.SetEnvironmentVariable("VMIX_STUB_PORT", null);
            // Kills any process this test launched that is still running, even when an assert
            // failed.
            foreach (var p in Process.GetProcessesByName("vMix64").Where(p => !before.Contains(p.Id)))
                p.Kill();
        }
    }
}
