using System.Collections.Concurrent;

namespace Schedulr;

/// <summary>
/// Hands the engine's worker each item's micro events at their times, and a tick every tickMs.
/// Per item: prepare MediaPreload seconds before EventStart, setup and fastforward right after
/// it, transition at EventStart and remove MediaLinger seconds after EventEnd. A micro event
/// whose time has passed goes in at once.
/// </summary>
public class vMixScheduler
{
    private readonly BlockingCollection<vMixMicroEvent> _workload;
    private readonly List<(DateTime Due, vMixMicroEvent Micro)> _pending = new();
    private readonly object _lock = new();
    private readonly System.Threading.Timer _timer;
    private readonly int _tickMs;
    private DateTime _nextTick = DateTime.MinValue;
    private bool _tickOutstanding;
    private bool _stopped;

    public int MediaPreload { get; set; }
    public int MediaLinger { get; set; }

    public vMixScheduler(int tickMs, int mediaPreloadSeconds, int mediaLingerSeconds, BlockingCollection<vMixMicroEvent> workload)
    {
        _tickMs = tickMs;
        MediaPreload = mediaPreloadSeconds;
        MediaLinger = mediaLingerSeconds;
        _workload = workload;
        // The timer polls more often than it ticks, so micro events go in close to their times.
        int pollMs = Math.Max(1, Math.Min(tickMs, 50));
        _timer = new System.Threading.Timer(_ => Poll(), null, pollMs, pollMs);
    }

    public void AddMicroEvents(vMixEvent ev) => AddMicroEventsRange(new[] { ev });

    public void AddMicroEventsRange(IEnumerable<vMixEvent> events)
    {
        lock (_lock)
        {
            foreach (var ev in events)
            {
                // The preload and linger in force now fix the times; later changes apply to items
                // scheduled after them.
                DateTime prepareAt = ev.EventStart.AddSeconds(-MediaPreload);
                _pending.Add((prepareAt, new vMixMicroEvent(vmMicroEventType.prepare, ev)));
                _pending.Add((prepareAt, new vMixMicroEvent(vmMicroEventType.setup, ev)));
                _pending.Add((prepareAt, new vMixMicroEvent(vmMicroEventType.fastforward, ev)));
                _pending.Add((ev.EventStart, new vMixMicroEvent(vmMicroEventType.transition, ev)));
                _pending.Add((ev.EventEnd.AddSeconds(MediaLinger), new vMixMicroEvent(vmMicroEventType.remove, ev)));
            }
            Release(DateTime.Now);
        }
    }

    // Moving the generation on also makes stale any of the item's micro events already handed to
    // the worker but not yet taken.
    public void RemoveMicroEvents(vMixEvent ev)
    {
        lock (_lock)
        {
            _pending.RemoveAll(p => p.Micro.With == ev);
            ev.ScheduleGeneration++;
        }
    }

    public void ClearEventList()
    {
        lock (_lock)
        {
            foreach (var ev in _pending.Select(p => p.Micro.With).Distinct())
                ev!.ScheduleGeneration++;
            _pending.Clear();
        }
    }

    // The next tick is queued only after the worker reports this one handled, so ticks never pile
    // up behind a busy worker.
    public void MarkTickHandled()
    {
        lock (_lock) _tickOutstanding = false;
    }

    public void Stop()
    {
        lock (_lock)
        {
            _stopped = true;
            _timer.Dispose();
        }
    }

    private void Poll()
    {
        lock (_lock)
        {
            if (_stopped) return;
            DateTime now = DateTime.Now;
            Release(now);
            if (!_tickOutstanding && now >= _nextTick)
            {
                _tickOutstanding = true;
                _nextTick = now.AddMilliseconds(_tickMs);
                _workload.Add(new vMixMicroEvent(vmMicroEventType.tick));
            }
        }
    }

    // Due micro events go in by time; those due at the same time keep the order they were added in.
    private void Release(DateTime now)
    {
        if (_stopped || !_pending.Exists(p => p.Due <= now)) return;
        var due = _pending.Where(p => p.Due <= now).OrderBy(p => p.Due).ToList();
        _pending.RemoveAll(p => p.Due <= now);
        foreach (var p in due)
            _workload.Add(p.Micro);
    }
}
