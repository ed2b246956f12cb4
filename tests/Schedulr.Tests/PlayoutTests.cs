/*
 * Drives a real PlayoutEngine in Demo Mode through rundown order and the next-up countdown, a
 * schedule save and load round trip, and rescheduling of a preloaded item. It also checks the
 * mapping of transition names to vMix functions. StartEngineAsync builds each engine, and every
 * test shuts its engine down in finally. WaitUntil lets the assertions wait for engine events that
 * are raised on other threads.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using Schedulr;

namespace Schedulr.Tests;

public class PlayoutTests
{
    // Built as the program builds it, in Demo Mode; a 1 s preload and no linger keep second-long
    // items quick, set the way the settings dialog applies them.
    private static async Task<PlayoutEngine> StartEngineAsync()
    {
        // Settings start from whatever AppSettings.Load returns in this environment before the two
        // overrides.
        var engine = new PlayoutEngine(AppSettings.Load());
        engine.Settings.MediaPreload = 1;
        engine.Settings.MediaLinger = 0;
        engine.UpdateConnectionEndpoint();
        await engine.StartAsync();
        // Fails at once if the loaded settings did not leave the engine in Demo Mode, before any
        // test item is scheduled.
        Assert.True(engine.IsSafeMode);
        return engine;
    }

    /// <summary>
    /// The condition is checked before the first delay, so a condition that is already true returns
    /// at once. It is then polled every 50 ms, and false comes back once the deadline passes, which
    /// callers turn into a failed assertion.
    /// </summary>
    private static async Task<bool> WaitUntil(Func<bool> condition, int timeoutMs)
    {
        var deadline = DateTime.Now.AddMilliseconds(timeoutMs);
        while (!condition())
        {
            if (DateTime.Now > deadline) return false;
            await Task.Delay(50);
        }
        return true;
    }

    [Fact]
    public async Task RundownGoesPreloadedOnAirFinishedInOrderWithNextUpCountingDown()
    {
        var engine = await StartEngineAsync();
        try
        {
            // Concurrent queues, because the engine raises these events away from the test thread.
            var log = new ConcurrentQueue<(string Title, PlaybackState State)>();
            var countdowns = new ConcurrentQueue<(string? Title, int Seconds)>();
            engine.ItemPreloaded += ev => log.Enqueue((ev.Title, PlaybackState.Preloaded));
            engine.ItemOnAir += ev => log.Enqueue((ev.Title, PlaybackState.OnAir));
            engine.ItemFinished += ev => log.Enqueue((ev.Title, PlaybackState.Finished));
            engine.NextUpCountdown += (next, seconds) => countdowns.Enqueue((next?.Title, seconds));

            // Three seconds of lead time leaves room for item0's 1 s preload before it starts.
            DateTime start = DateTime.Now.AddSeconds(3);
            // Three 1 s black items start at start, start+1 s and start+2 s, so they run back to
            // back and the rundown ends about 6 s from now.
            var items = Enumerable.Range(0, 3)
                .Select(i => new vMixEvent(vmEventType.black, start.AddSeconds(i), TimeSpan.FromSeconds(1)) { Title = $"item{i}" })
                .ToList();
            // The first item is in the rundown already; the list that replaces it keeps it live.
            engine.AddEventsRange(items.Take(1));
            // The replacing list holds the same item0 instance, and the single state sequence
            // checked per title below would show any replay of it.
            engine.AddEventsRange(items, replaceExisting: true);

            // 15 s covers the roughly 6 s rundown with slack for scheduling.
            Assert.True(await WaitUntil(() => log.Count(x => x.State == PlaybackState.Finished) == 3, 15000), "rundown did not finish");
            Assert.All(items, ev => Assert.Equal(PlaybackState.Finished, ev.State));

            var entries = log.ToList();
            foreach (var ev in items)
            {
                // Each title must see exactly one Preloaded, OnAir and Finished, in that order; a
                // repeated state would show as an extra entry.
                Assert.Equal("Preloaded,OnAir,Finished", string.Join(",", entries.Where(x => x.Title == ev.Title).Select(x => x.State)));
            }
            // OnAir must arrive in schedule order.
            Assert.Equal(items.Select(x => x.Title), entries.Where(x => x.State == PlaybackState.OnAir).Select(x => x.Title));

            // Next up moves item by item and ends empty, each counting down without going back up.
            Assert.True(await WaitUntil(() => engine.NextUp == null && countdowns.Any(c => c.Title == null && c.Seconds == 0), 2000));
            var seen = countdowns.ToList();
            // Runs of the same title collapse to one entry and leading nulls are dropped; for
            // example item0, item0, item1, null, null becomes item0, item1, null.
            var order = seen.Select(c => c.Title).Where((t, i) => i == 0 || t != seen[i - 1].Title).SkipWhile(t => t == null).ToList();
            Assert.Equal(new[] { "item0", "item1", "item2", null }, order);
            foreach (var ev in items)
            {
                var values = seen.Where(c => c.Title == ev.Title).Select(c => c.Seconds).ToList();
                // Comparing with a descending sort proves the seconds for this title never rise.
                Assert.Equal(values.OrderByDescending(v => v), values);
                Assert.Equal(0, values[^1]);
            }
            // With the 3 s lead, item0 must have been counted down from 2 s or more.
            Assert.Contains(seen, c => c.Title == "item0" && c.Seconds >= 2);
        }
        finally { engine.Shutdown(); }
    }

    [Fact]
    public async Task SavedScheduleLoadsBackEqualItems()
    {
        var engine = await StartEngineAsync();
        // GUID-named temp path, so runs cannot collide; the .bak beside it is deleted in finally
        // too.
        string path = Path.Combine(Path.GetTempPath(), $"schedulr-roundtrip-{Guid.NewGuid():N}.xml");
        try
        {
            DateTime tomorrow = DateTime.Now.AddDays(1);
            // The video item gives almost every field a non-default value, so a field lost on save
            // or load changes its Fields string.
            var video = new vMixEvent("Clip", "/media/clip.mp4", vmEventType.video, tomorrow, TimeSpan.FromSeconds(5),
                TimeSpan.FromSeconds(95), TimeSpan.FromSeconds(90), true, vmTransitionType.custom, 750, false)
            {
                CustomTransitionName = "MyStinger",
                EventInfoText = "Video: AVC\r\nAudio: AAC",
                IntroBumperGuid = "NONE",
                OutroBumperGuid = "outro-key"
            };
            // Starts at video.EventEnd so the items chain, and it carries the slideshow fields.
            var photos = new vMixEvent("Stills", "/media/stills", vmEventType.photos, video.EventEnd, TimeSpan.Zero,
                TimeSpan.Zero, TimeSpan.FromSeconds(30), false, vmTransitionType.verticalSlide, 1500, false)
            {
                SlideshowInterval = 7,
                SlideshowTransition = vmTransitionType.cubezoom,
                SlideshowTransitionTime = 400
            };
            // AddTicks(1234567) puts the start off a whole second, so any rounding of times on
            // save would show in the tick comparison.
            var live = new vMixEvent(vmEventType.input, photos.EventEnd.AddTicks(1234567), TimeSpan.FromMinutes(30))
            {
                Title = "Camera 1",
                EventPath = "Camera 1",
                GUID = "5f1c-camera-key",
                EventTransition = vmTransitionType.stinger2
            };
            // The short constructor covers the default field values as well.
            var black = new vMixEvent(vmEventType.black, live.EventEnd, TimeSpan.FromSeconds(10));
            var items = new[] { video, photos, live, black };
            engine.AddEventsRange(items, replaceExisting: true);

            Assert.True(engine.SaveSchedule(path));
            Assert.True(engine.LoadSchedule(path));

            // One pipe-joined string per item covering every compared field, using ticks so
            // sub-second precision counts.
            static string Fields(vMixEvent e) => string.Join("|", e.Title, e.EventPath, e.EventType, e.GUID,
                e.EventStart.Ticks, e.EventDuration.Ticks, e.EventEnd.Ticks, e.EventInPoint.Ticks, e.EventLooping, e.EventInfoText,
                e.IntroBumperGuid, e.OutroBumperGuid, e.SlideshowInterval, e.SlideshowTransition, e.SlideshowTransitionTime,
                e.EventTransition, e.EventTransitionTime, e.CustomTransitionName);
            var loaded = engine.GetPlaylistSnapshot();
            Assert.Equal(items.Select(Fields), loaded.Select(Fields));
            // The loaded items are new objects, not the instances added before saving.
            Assert.DoesNotContain(loaded, e => items.Contains(e));
            // Loading leaves every item in the Queued state.
            Assert.All(loaded, e => Assert.Equal(PlaybackState.Queued, e.State));
        }
        finally
        {
            engine.Shutdown();
            File.Delete(path);
            File.Delete(path + ".bak");
        }
    }

    [Fact]
    public async Task RescheduledItemDoesNotReplayItsStaleMicroEvents()
    {
        var engine = await StartEngineAsync();
        // Gate that keeps the preload handler blocked until the reschedule has happened.
        var release = new ManualResetEventSlim();
        try
        {
            var onAir = new ConcurrentQueue<vMixEvent>();
            // Holding the worker in the preload handler keeps the item's transition queued behind it.
            engine.ItemPreloaded += _ => release.Wait(5000);
            engine.ItemOnAir += ev => onAir.Enqueue(ev);

            // Due 0.8 s from now with a 1 s preload, so it preloads almost at once and would go on
            // air at about 0.8 s.
            var item = new vMixEvent(vmEventType.black, DateTime.Now.AddSeconds(0.8), TimeSpan.FromSeconds(2));
            engine.AddEventsRange(new[] { item }, replaceExisting: true);
            Assert.True(await WaitUntil(() => item.State == PlaybackState.Preloaded, 2000));
            // After 1.2 s the original start has passed while the worker is still held, so the
            // on-air step sits queued for the old time.
            await Task.Delay(1200);

            // The item moves 10 minutes ahead before the worker is let go.
            engine.UpdateEventSchedule(item, DateTime.Now.AddMinutes(10));
            release.Set();
            // 1.5 s gives the released worker time to handle the queued step.
            await Task.Delay(1500);

            // Nothing went on air and the item is still Preloaded, so the step queued for the old
            // time did not run.
            Assert.Empty(onAir);
            Assert.Equal(PlaybackState.Preloaded, item.State);
            Assert.Null(engine.CurrentlyOnAir);
        }
        finally
        {
            // Set again here so a failed assertion cannot leave the handler blocked while Shutdown
            // runs.
            release.Set();
            engine.Shutdown();
        }
    }

    [Fact]
    public void TransitionNamesRoundTripAndSendTheirvMixFunction()
    {
        // The combo names of MainForm.Designer.cs with the vMix function each sends.
        var table = new (string Name, string Function)[]
        {
            ("Cut", "Cut"), ("Fade (Mix)", "Fade"), ("Merge", "Merge"), ("Wipe", "Wipe"), ("Slide", "Slide"), ("Zoom", "Zoom"),
            ("CrossZoom", "CrossZoom"), ("Fly", "Fly"), ("FlyRotate", "FlyRotate"), ("Cube", "Cube"), ("CubeZoom", "CubeZoom"),
            ("Vertical Wipe", "VerticalWipe"), ("Vertical Slide", "VerticalSlide"),
            ("Stinger 1", "Stinger1"), ("Stinger 2", "Stinger2"), ("Stinger 3", "Stinger3"), ("Stinger 4", "Stinger4")
        };
        // The parsed types are collected to prove every name maps to a distinct enum value.
        var types = new HashSet<vmTransitionType>();
        foreach (var (name, function) in table)
        {
            var type = vMixEvent.TransitionTypeFromString(name);
            types.Add(type);
            var ev = new vMixEvent(vmEventType.black, DateTime.Now, TimeSpan.FromSeconds(1)) { EventTransition = type };
            // Each name must parse to a type whose string form is that same name and whose API
            // function is the table's second column.
            Assert.Equal((name, function), (vMixEvent.TransitionTypeString(type, ""), ev.GetvMixApiFunction()));
        }
        Assert.Equal(table.Length, types.Count);

        var custom = new vMixEvent(vmEventType.black, DateTime.Now, TimeSpan.FromSeconds(1))
        {
            EventTransition = vmTransitionType.custom,
            CustomTransitionName = "MyStinger"
        };
        // For custom, both the display string and the API function come from CustomTransitionName.
        Assert.Equal("MyStinger", vMixEvent.TransitionTypeString(custom.EventTransition, custom.CustomTransitionName));
        Assert.Equal("MyStinger", custom.GetvMixApiFunction());
        // Dissolve is not in the table, yet it parses as fade.
        Assert.Equal(vmTransitionType.fade, vMixEvent.TransitionTypeFromString("Dissolve"));
    }
}
