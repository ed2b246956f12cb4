/*
 * Runs an automated broadcast rundown against a video mixer that it reaches through WebClient. The
 * Scheduler turns each playlist event into timed micro-events on the _workload queue. A dedicated
 * worker thread takes them off the queue to preload, configure, fast-forward, transition and close
 * inputs. Periodic tick micro-events drive HandleTick, which ages events, picks the next cue,
 * reports progress and then runs the fallback and overlay logic. A second thread acts as a
 * watchdog that relaunches a local mixer process and resynchronises the rundown through
 * RecoverAndCatchUp. Playlist, _currentlyOnAir and _nextUp are shared by UI callers, both threads
 * and thread-pool tasks under _playlistLock, and schedule files are written under _saveLock.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;

namespace Schedulr
{
    /// <summary>
    /// The constructor starts two background threads, and Shutdown is the only member that stops
    /// them and releases the live-broadcast license state, so every instance must be shut down
    /// explicitly.
    /// </summary>
    public class PlayoutEngine
    {
        /// <summary>
        /// Created once in the constructor from Settings.Host, Settings.vMixPort and the initial
        /// Demo-mode decision. UpdateConnectionEndpoint only changes its base address and does not
        /// replace it.
        /// </summary>
        public vMixWebClient WebClient { get; }
        /// <summary>
        /// Built in the constructor with the preload and linger settings and the _workload queue,
        /// so every micro-event it emits is consumed by WorkerLoop.
        /// </summary>
        public vMixScheduler? Scheduler { get; private set; }
        public AppSettings Settings { get; }
        public LicenseManager License { get; }
        
        /// <summary>
        /// Copies the list while holding the lock, so callers can enumerate the result while the
        /// worker and thread-pool tasks keep changing Playlist.
        /// </summary>
        public List<vMixEvent> GetPlaylistSnapshot()
        {
            lock (_playlistLock) return Playlist.ToList();
        }

        public int GetPlaylistCount()
        {
            // Read under the same lock as every mutation, so the count is consistent with one
            // finished add, remove or reload.
            lock (_playlistLock) return Playlist.Count;
        }

        // Last license activation error, if any.
        public string LastLicenseError { get; private set; } = "";

        /// <summary>
        /// Reads the flag held by WebClient, not Settings. The setter discards the failure reason,
        /// so assigning false can leave the engine in Demo mode when license activation is refused.
        /// </summary>
        public bool IsSafeMode
        {
            get => WebClient.IsSafeMode;
            set => TrySetSafeMode(value, out _);
        }

        /// <summary>
        /// Returns false only when the switch to live is refused by the license. Turning Demo mode
        /// on always succeeds, and either successful path persists the new flag to Settings.
        /// </summary>
        public bool TrySetSafeMode(bool safeMode, out string reason)
        {
            reason = "";
            if (!safeMode)
            {
                // Live Air: enforce license activation.
                if (!License.SetLiveBroadcastActive(true, out reason))
                {
                    // The refusal path forces Demo mode on the client, persists it and raises
                    // SafeModeChanged(true), so listeners see Demo mode even if they had expected
                    // live output.
                    LastLicenseError = reason;
                    WebClient.IsSafeMode = true;
                    Settings.SafeMode = true;
                    Settings.Save();
                    SafeModeChanged?.Invoke(true);
                    SystemLog?.Invoke($"LICENSE REQUIRED: {reason}");
                    return false;
                }

                // The online refresh is started without being awaited, so the switch to live
                // completes without waiting on the network.
                if (License.EvaluateCurrentLicense().ValidationDue)
                    License.RefreshOnlineValidationAsync();
            }
            else
            {
                // Returning to Demo Mode ends the live broadcast state.
                License.SetLiveBroadcastActive(false);
            }

            // The client flag is set before Settings is saved and before listeners are notified,
            // so a handler that reads IsSafeMode already sees the new value.
            LastLicenseError = "";
            WebClient.IsSafeMode = safeMode;
            Settings.SafeMode = safeMode;
            Settings.Save();
            SafeModeChanged?.Invoke(safeMode);
            // After going live, a connection probe starts in the background. Its result arrives
            // through ConnectionStatusChanged and is not returned here.
            if (!safeMode) CheckConnectionAsync();
            return true;
        }
        
        /// <summary>
        /// In Demo mode this is forced to true by every connection check. Otherwise it holds the
        /// result of the last WebClient.GetStatus call, or false after the watchdog finds the
        /// process gone.
        /// </summary>
        public bool IsConnected { get; private set; }

        /// <summary>
        /// All these events are raised on whichever thread triggers them: the worker, the watchdog,
        /// a thread-pool task or the caller. UI subscribers must marshal to their own thread.
        /// </summary>
        public event Action<bool, string>? ConnectionStatusChanged;
        public event Action<bool>? SafeModeChanged;
        public event Action<vMixEvent>? ItemPreloaded;
        public event Action<vMixEvent>? ItemOnAir;
        public event Action<vMixEvent>? ItemFinished;
        public event Action<vMixEvent, TimeSpan, TimeSpan>? ItemProgress;
        /// <summary>
        /// Receives the next event and whole seconds until its start, or null and 0 when nothing is
        /// waiting in the future.
        /// </summary>
        public event Action<vMixEvent?, int>? NextUpCountdown;
        public event Action? PlaylistChanged;
        public event Action<string>? SystemLog;
        public event Action<bool>? FallbackModeChanged;
        public event Action<PlayoutMode>? ModeChanged;
        public event Action<bool>? AutomationStateChanged;

        /// <summary>
        /// Does nothing when the state does not change, so the event and log entry appear only on
        /// real transitions. While paused, WorkerLoop drops non-tick micro-events, HandleTick
        /// returns early and the watchdog stops probing.
        /// </summary>
        public void SetAutomationRunning(bool running)
        {
            if (IsAutomationRunning == running) return;
            IsAutomationRunning = running;
            AutomationStateChanged?.Invoke(running);
            if (running)
                SystemLog?.Invoke("AUTO: ON — Automated playout and schedule triggers active.");
            else
                SystemLog?.Invoke("AUTO: OFF — Scheduler paused. Manual vMix control active (live output untouched).");
        }

        /// <summary>Pauses automation without tearing down the vMix Scheduler instance.</summary>
        public void PauseForManualControl() => SetAutomationRunning(false);

        // Current Engine State
        public PlayoutMode CurrentMode => Settings.Mode;
        /// <summary>
        /// Read without the playlist lock. The field is volatile because TakeNow, CutToBlack, the
        /// worker and mode switches all write it from different threads.
        /// </summary>
        public bool IsInFallbackMode => _isInFallbackMode;
        /// <summary>
        /// Stays true from CutToBlack until a Take, a scheduled transition, a 24/7 activation, a
        /// recovery or a mode switch clears it. While set, the engine does not fade into the
        /// fallback input.
        /// </summary>
        public bool IsBlackHold => _cutToBlackHold;

        /// <summary>
        /// Guarded by _playlistLock. Outside the lock, read it through CurrentlyOnAir.
        /// </summary>
        private vMixEvent? _currentlyOnAir;
        /// <summary>
        /// Written only by HandleTick and cleared by playlist resets. It is the earliest future
        /// start among unfinished, uncancelled events.
        /// </summary>
        private vMixEvent? _nextUp;
        private vMixEvent? _pendingRecoveredEvent;
        /// <summary>
        /// Set when the fallback input is faded up. Cleared when a show takes air, after the intro
        /// bumper has been played if one is configured.
        /// </summary>
        private volatile bool _isInFallbackMode;
        private volatile bool _cutToBlackHold;
        /// <summary>
        /// Filled lazily by the first CutToBlack and then reused, so repeated emergency cuts do not
        /// add new colour inputs.
        /// </summary>
        private string _blackInputGuid = string.Empty;

        /// <summary>
        /// Always the linear-playlist path, whatever mode is active.
        /// </summary>
        public static string DefaultSchedulePath => AppSettings.GetSchedulePath(PlayoutMode.LinearPlaylist);

        /// <summary>
        /// Within this class it is mutated only while _playlistLock is held. In Channel247 mode it
        /// is kept sorted by EventStart, and in other modes list order is rundown order.
        /// </summary>
        public List<vMixEvent> Playlist { get; } = new List<vMixEvent>();
        private readonly object _playlistLock = new object();
        /// <summary>
        /// Serialises SaveSchedule, the queued auto-saves and the save-then-change-mode step of a
        /// mode switch. Monitor locks are re-entrant, so nested acquisitions on one thread do not
        /// deadlock.
        /// </summary>
        private readonly object _saveLock = new object();
        /// <summary>
        /// Lets only one launch-and-wait sequence run at a time, whether it comes from StartAsync,
        /// a manual call or the watchdog.
        /// </summary>
        private readonly SemaphoreSlim _launchLock = new(1, 1);
        /// <summary>
        /// Set by Shutdown so the watchdog's 4-second wait ends at once instead of running out.
        /// </summary>
        private readonly ManualResetEventSlim _shutdownSignal = new(false);

        /// <summary>
        /// These wrappers take the playlist lock so a reader never sees a value halfway through a
        /// state change that another thread makes under the same lock.
        /// </summary>
        public vMixEvent? CurrentlyOnAir
        {
            get { lock (_playlistLock) return _currentlyOnAir; }
            private set { lock (_playlistLock) _currentlyOnAir = value; }
        }

        public vMixEvent? NextUp
        {
            get { lock (_playlistLock) return _nextUp; }
            private set { lock (_playlistLock) _nextUp = value; }
        }

        /// <summary>
        /// Fed by the Scheduler and by Shutdown's exit marker. WorkerLoop is its only consumer.
        /// </summary>
        private readonly BlockingCollection<vMixMicroEvent> _workload = new();
        private readonly Thread _workerThread;
        private readonly Thread _watchdogThread;
        private volatile bool _isShuttingDown;
        /// <summary>
        /// Holds 0 or 1 and is changed only through Interlocked, so at most one
        /// CheckConnectionAsync probe is in flight.
        /// </summary>
        private int _isCheckingConnection;
        /// <summary>
        /// Serialises SwitchModeAsync calls only. SwitchMode does not take it.
        /// </summary>
        private readonly SemaphoreSlim _modeSwitchLock = new(1, 1);

        /// <summary>When false, background engines stop triggering and the playlist is safe for manual vMix control.</summary>
        public bool IsAutomationRunning { get; set; } = true;

        /// <summary>
        /// Ident overlay state, touched only from CheckFallbackAndOverlays on the worker thread.
        /// MinValue means no cycle has started yet.
        /// </summary>
        private bool _isIdentOn;
        private DateTime _lastIdentTime = DateTime.MinValue;
        private DateTime _identOffTime = DateTime.MinValue;

        /// <summary>
        /// Same on/off timing state as the ident, for the rundown overlay.
        /// </summary>
        private bool _isRundownOverlayOn;
        private DateTime _lastRundownOverlayTime = DateTime.MinValue;
        private DateTime _rundownOverlayOffTime = DateTime.MinValue;

        /// <summary>
        /// Steps run in order: the license is created and watched, the Demo/live decision is made,
        /// the client and scheduler are built, and then both threads start. The threads start last
        /// because they use every one of these members.
        /// </summary>
        public PlayoutEngine(AppSettings settings)
        {
            Settings = settings;
            License = new LicenseManager();
            // A concurrent live session reported by the license manager forces Demo mode through
            // the same path a user would take.
            License.ConcurrentLiveDetected += (peer) =>
            {
                SystemLog?.Invoke($"LICENSE GUARD: Concurrent live broadcast detected on {peer}. Switching to Demo Mode.");
                TrySetSafeMode(true, out _);
            };

            bool wantSafeMode = settings.SafeMode;
            string activationError = "";

            // The license is checked before WebClient exists. A refused activation therefore makes
            // the client start in Demo mode, and the downgrade is saved to settings.
            if (!wantSafeMode && !License.SetLiveBroadcastActive(true, out activationError))
            {
                wantSafeMode = true;
                LastLicenseError = activationError;
                settings.SafeMode = true;
                settings.Save();
            }

            WebClient = new vMixWebClient(
                $"http://{settings.Host}:{settings.vMixPort}/",
                wantSafeMode);

            Scheduler = new vMixScheduler(500, settings.MediaPreload, settings.MediaLinger, _workload);

            // Both are background threads, so they do not keep the process alive if Shutdown is
            // never called.
            _workerThread = new Thread(WorkerLoop) { IsBackground = true, Name = "PlayoutEngineWorker" };
            _workerThread.Start();

            _watchdogThread = new Thread(WatchdogLoop) { IsBackground = true, Name = "vMixWatchdog" };
            _watchdogThread.Start();
        }

        public static bool IsLocalHost(string host)
        {
            if (string.IsNullOrWhiteSpace(host)) return true;
            var h = host.Trim();
            return h.Equals("localhost", StringComparison.OrdinalIgnoreCase) ||
                   h.Equals("127.0.0.1", StringComparison.OrdinalIgnoreCase) ||
                   h.Equals("::1", StringComparison.OrdinalIgnoreCase) ||
                   h.Equals(".", StringComparison.OrdinalIgnoreCase) ||
                   h.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Applies changed connection and preload settings to the existing client and scheduler
        /// without rebuilding them. The connection probe that follows is not awaited.
        /// </summary>
        public void UpdateConnectionEndpoint()
        {
            WebClient.BaseAddress = $"http://{Settings.Host}:{Settings.vMixPort}/";
            Scheduler.MediaPreload = Settings.MediaPreload;
            Scheduler.MediaLinger = Settings.MediaLinger;
            CheckConnectionAsync();
        }

        /// <summary>
        /// async void, so nothing can observe completion. StartAsync catches its own exceptions,
        /// which keeps them from escaping here.
        /// </summary>
        public async void Start()
        {
            await StartAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Runs the whole startup on the thread pool. The caller's thread is not held by the launch
        /// wait, which can last up to about 40 seconds, or by schedule parsing.
        /// </summary>
        public async Task StartAsync()
        {
            try
            {
                await Task.Run(async () =>
                {
                    if (IsSafeMode)
                    {
                        if (!string.IsNullOrEmpty(LastLicenseError))
                            SystemLog?.Invoke("DEMO MODE: Activate a workstation license under ? -> Manage License for Live Air. (" + LastLicenseError + ")");
                        else
                            SystemLog?.Invoke("DEMO MODE ACTIVE: Preview playlists and schedules safely. No commands sent to vMix.");

                        // Demo mode reports itself as connected so the UI shows a usable state
                        // without a mixer.
                        IsConnected = true;
                        ConnectionStatusChanged?.Invoke(true, "Demo Mode");
                    }
                    else
                    {
                        SystemLog?.Invoke("Playout Engine initializing in LIVE Mode...");

                        if (License.EvaluateCurrentLicense().ValidationDue)
                            License.RefreshOnlineValidationAsync();

                        // The mixer can only be launched on this machine. A remote host gets a
                        // plain connection probe.
                        if (Settings.AutoLaunchvMix && IsLocalHost(Settings.Host))
                        {
                            await EnsurevMixRunningAndReadyAsync().ConfigureAwait(false);
                        }
                        else
                        {
                            await CheckConnectionAsync().ConfigureAwait(false);
                        }
                    }
                    
                    if (Settings.AutoLoad)
                    {
                        // Prefers the current mode's saved schedule and falls back to the
                        // linear-playlist file when the mode has none.
                        string? path = AppSettings.FindExistingSchedulePath(Settings.Mode)
                                    ?? AppSettings.FindExistingSchedulePath(PlayoutMode.LinearPlaylist);
                        if (path != null && File.Exists(path))
                            LoadSchedule(path);
                    }
                }).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                SystemLog?.Invoke($"Startup error: {ex.Message}");
            }
        }

        /// <summary>
        /// Runs synchronously on the caller's thread and does not take _modeSwitchLock.
        /// SwitchModeAsync is the variant that serialises concurrent switches.
        /// </summary>
        public void SwitchMode(PlayoutMode newMode)
        {
            if (Settings.Mode == newMode) return;
            SwitchModeInternal(newMode);
        }

        public async Task SwitchModeAsync(PlayoutMode newMode)
        {
            // Checked once before waiting and again after, so a switch that another caller
            // finished while this one waited becomes a no-op.
            if (Settings.Mode == newMode) return;

            await _modeSwitchLock.WaitAsync().ConfigureAwait(false);
            try
            {
                if (Settings.Mode == newMode) return;

                await Task.Run(() => SwitchModeInternal(newMode)).ConfigureAwait(false);
            }
            finally
            {
                _modeSwitchLock.Release();
            }
        }

        private void SwitchModeInternal(PlayoutMode newMode)
        {
            string oldSavePath = AppSettings.GetSchedulePath(Settings.Mode);
            // The old schedule is saved before Settings.Mode changes, because the save path is
            // derived from the mode. Both happen under the save lock, so a queued auto-save runs
            // wholly before them or sees the new mode.
            lock (_saveLock)
            {
                SaveSchedule(oldSavePath);
                Settings.Mode = newMode;
            }
            Settings.Save();

            // Cancelling every old event makes any of its micro-events still in _workload be
            // skipped by WorkerLoop. Clearing the Scheduler stops new ones from being emitted.
            lock (_playlistLock)
            {
                foreach (var ev in Playlist) ev.IsCancelled = true;
                Playlist.Clear();
                Scheduler.ClearEventList();
                _currentlyOnAir = null;
                _nextUp = null;
                _isInFallbackMode = false;
                _cutToBlackHold = false;
            }

            // Raised without checking the previous value, so listeners always see fallback off
            // after a mode switch.
            FallbackModeChanged?.Invoke(false);

            // The new mode's file is loaded without raising PlaylistChanged, because ModeChanged
            // follows. The load still runs RecoverAndCatchUp, which can put an item on air.
            string? preferred = AppSettings.FindExistingSchedulePath(newMode);
            if (preferred != null && File.Exists(preferred))
                LoadScheduleInternal(preferred, firePlaylistChanged: false);

            ModeChanged?.Invoke(newMode);

            // Any mode other than Channel247 and AutoMix is logged as Linear Playlist Mode.
            string modeName = newMode == PlayoutMode.Channel247 ? "24/7 Channel Broadcast Mode"
                            : (newMode == PlayoutMode.AutoMix ? "AutoMix Mode" : "Linear Playlist Mode");
            SystemLog?.Invoke($"MODE SWITCH: Playout engine switched to {modeName}.");
        }

        public void Shutdown()
        {
            // The flag and signal are set first, so both loops stop at their next check even if
            // the exit marker cannot be queued.
            _isShuttingDown = true;
            _shutdownSignal.Set();
            Scheduler.Stop();

            try
            {
                // The exit marker wakes the worker at once instead of after its 500 ms poll. If
                // Add throws because the queue can no longer accept items, the exception is
                // ignored.
                _workload.Add(new vMixMicroEvent(vmMicroEventType.exit));
            }
            catch
            {
            }

            // Each thread gets up to 1.5 seconds. The semaphores and the signal are disposed only
            // when both threads have exited, so a thread still running never touches a disposed
            // object.
            bool workerExited = !_workerThread.IsAlive || _workerThread.Join(1500);
            bool watchdogExited = !_watchdogThread.IsAlive || _watchdogThread.Join(1500);
            if (workerExited && watchdogExited)
            {
                _launchLock.Dispose();
                _shutdownSignal.Dispose();
                _modeSwitchLock.Dispose();
            }

            License.SetLiveBroadcastActive(false);
            License.Dispose();
        }

        /// <summary>
        /// Returns true once the mixer answers a status call. Demo mode returns true at once, a
        /// remote host gets a single probe, and a local host is launched if needed and then polled.
        /// </summary>
        public async Task<bool> EnsurevMixRunningAndReadyAsync()
        {
            if (IsSafeMode)
            {
                IsConnected = true;
                ConnectionStatusChanged?.Invoke(true, "Demo Mode");
                return true;
            }

            // Remote host: cannot launch a process on another machine.
            if (!IsLocalHost(Settings.Host))
                return await CheckConnectionAsync();

            await _launchLock.WaitAsync().ConfigureAwait(false);
            try
            {
                bool isRunning = false;
                // Only the presence of a process with this name is checked. The Process objects
                // are disposed in the finally block whether or not the check throws.
                var procs = Process.GetProcessesByName("vMix64");
                try { isRunning = procs.Length > 0; }
                finally
                {
                    foreach (var p in procs)
                        p.Dispose();
                }

                if (!isRunning)
                {
                    SystemLog?.Invoke("vMix is not running. Bootstrapping vMix64...");
                    if (File.Exists(Settings.vMixExePath))
                    {
                        try
                        {
                            // With shell execute on and the working folder set to the executable's
                            // folder, the mixer finds files relative to its install. A preset that
                            // exists is passed quoted as the only argument.
                            var startInfo = new ProcessStartInfo
                            {
                                FileName = Settings.vMixExePath,
                                UseShellExecute = true,
                                WorkingDirectory = Path.GetDirectoryName(Settings.vMixExePath)
                            };
                            if (!string.IsNullOrWhiteSpace(Settings.vMixPresetPath) && File.Exists(Settings.vMixPresetPath))
                                startInfo.Arguments = $"\"{Settings.vMixPresetPath}\"";

                            // Only the handle returned by Process.Start is disposed here. The
                            // launched process keeps running.
                            Process.Start(startInfo)?.Dispose();
                            SystemLog?.Invoke("vMix process started. Waiting for Web API initialization...");
                        }
                        catch (Exception ex)
                        {
                            SystemLog?.Invoke("Failed to launch vMix: " + ex.Message);
                            return false;
                        }
                    }
                    else
                    {
                        SystemLog?.Invoke($"vMix executable not found at {Settings.vMixExePath}");
                        return false;
                    }
                }

                // 80 attempts with 500 ms between them gives the 40 seconds the loop allows.
                // Shutdown ends it early, and that path returns false through the timeout log.
                int attempts = 0;
                while (attempts < 80 && !_isShuttingDown) // Wait up to 40 seconds
                {
                    if (CheckConnection())
                    {
                        SystemLog?.Invoke("vMix Web API is ONLINE and responsive.");
                        // External output is started only once the API answers and only when it is
                        // not already active, so repeated recoveries do not toggle it.
                        if (Settings.AutoStartExternal && !WebClient.IsExternalActive)
                        {
                            SystemLog?.Invoke("Engaging vMix External Output (SDI / NDI)...");
                            WebClient.StartExternal();
                        }
                        return true;
                    }
                    attempts++;
                    await Task.Delay(500).ConfigureAwait(false);
                }

                SystemLog?.Invoke("Timed out waiting for vMix API to respond.");
                return false;
            }
            finally
            {
                _launchLock.Release();
            }
        }

        /// <summary>
        /// In Demo mode it reports connected and raises the event on every call. Live, the event
        /// fires only when the status changes, carrying WebClient.LastError as the message.
        /// </summary>
        public bool CheckConnection()
        {
            if (IsSafeMode)
            {
                IsConnected = true;
                ConnectionStatusChanged?.Invoke(true, "Demo Mode");
                return true;
            }

            bool previous = IsConnected;
            bool status = WebClient.GetStatus();
            IsConnected = status;

            if (previous != status)
            {
                ConnectionStatusChanged?.Invoke(status, WebClient.LastError);
            }
            return status;
        }

        public async Task<bool> CheckConnectionAsync()
        {
            if (IsSafeMode)
            {
                IsConnected = true;
                ConnectionStatusChanged?.Invoke(true, "Demo Mode");
                return true;
            }

            // A call made while a probe is already running does not start another. It returns the
            // last known IsConnected value.
            if (Interlocked.CompareExchange(ref _isCheckingConnection, 1, 0) != 0)
                return IsConnected;

            try
            {
                return await Task.Run(() => CheckConnection()).ConfigureAwait(false);
            }
            finally
            {
                // The flag is cleared in finally, so a probe that throws does not block all later
                // probes.
                Interlocked.Exchange(ref _isCheckingConnection, 0);
            }
        }

        public void AddEvent(vMixEvent? ev)
        {
            if (ev == null) return;
            // Clearing the cancel flag lets an event that was removed earlier be scheduled again
            // when it is added back.
            ev.IsCancelled = false;

            lock (_playlistLock)
            {
                Playlist.Add(ev);
                if (Settings.Mode == PlayoutMode.Channel247)
                {
                    // Only Channel247 orders by start time. Other modes keep the rundown in
                    // insertion order. List.Sort is not stable, so events with equal EventStart
                    // can swap places.
                    Playlist.Sort((a, b) => a.EventStart.CompareTo(b.EventStart));
                }
                // The Scheduler is fed while the lock is still held, so its entries never refer to
                // an event missing from Playlist.
                Scheduler.AddMicroEvents(ev);
            }

            PlaylistChanged?.Invoke();
            AutoSaveSchedule();
        }

        /// <summary>
        /// With replaceExisting, events found again in the new list keep their inputs, while
        /// dropped events are cancelled. Only dropped events that were Preloaded and are not live
        /// inputs have their inputs closed. For example, with playlist {A preloaded clip, B, C live
        /// input} and new list {B, D}, A is closed, C is cancelled but left open, and B stays.
        /// </summary>
        public void AddEventsRange(IEnumerable<vMixEvent?> events, bool replaceExisting = false)
        {
            var toAdd = events.Where(e => e != null).Cast<vMixEvent>().ToList();
            foreach (var e in toAdd)
                e.IsCancelled = false;

            var toClose = new List<string>();

            lock (_playlistLock)
            {
                if (replaceExisting)
                {
                    // Every scheduler entry is cleared, and every event in the new list is queued
                    // again at the end. Retained events are rescheduled too, not only the new
                    // ones.
                    Scheduler.ClearEventList();
                    foreach (var e in Playlist)
                    {
                        // Items that come back in the new list stay live and keep their input.
                        if (toAdd.Contains(e)) continue;
                        e.IsCancelled = true;
                        if (e.State == PlaybackState.Preloaded && e.EventType != vmEventType.input)
                            toClose.Add(e.GUID);
                    }

                    Playlist.Clear();
                    // The on-air and next-up references are cleared even when that event comes
                    // back in the new list. HandleTick recomputes next-up on its next tick.
                    _currentlyOnAir = null;
                    _nextUp = null;
                }

                if (toAdd.Count > 0)
                {
                    Playlist.AddRange(toAdd);
                    if (Settings.Mode == PlayoutMode.Channel247)
                        Playlist.Sort((a, b) => a.EventStart.CompareTo(b.EventStart));

                    Scheduler.AddMicroEventsRange(toAdd);
                }
            }

            // Inputs are closed on the thread pool after the lock is released, so slow mixer calls
            // never block playlist access. Nothing is closed in Demo mode or while disconnected.
            if (IsConnected && !IsSafeMode && toClose.Count > 0)
            {
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    foreach (var guid in toClose)
                        WebClient.CloseInput(guid);
                });
            }

            PlaylistChanged?.Invoke();
            AutoSaveSchedule();
        }

        public void RemoveEvent(vMixEvent? ev)
        {
            if (ev == null) return;
            RemoveEvents(new[] { ev });
        }

        public void RemoveEvents(IEnumerable<vMixEvent?> events)
        {
            // Null entries and duplicates are dropped first, and nothing happens for an empty
            // result. Events that are not in Playlist are still cancelled and removed from the
            // Scheduler.
            var toRemove = events.Where(e => e != null).Distinct().Cast<vMixEvent>().ToList();
            if (toRemove.Count == 0) return;

            var toClose = new List<string>();

            lock (_playlistLock)
            {
                foreach (var ev in toRemove)
                {
                    ev.IsCancelled = true;
                    Scheduler.RemoveMicroEvents(ev);
                    Playlist.Remove(ev);

                    if (_currentlyOnAir == ev)
                        _currentlyOnAir = null;
                    if (_nextUp == ev)
                        _nextUp = null;

                    // Only Preloaded items that are not live inputs are closed. An item that is on
                    // air is taken out of the list, but its input stays in the mixer.
                    if (ev.State == PlaybackState.Preloaded && ev.EventType != vmEventType.input)
                        toClose.Add(ev.GUID);
                }
            }

            if (IsConnected && !IsSafeMode && toClose.Count > 0)
            {
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    foreach (var guid in toClose)
                        WebClient.CloseInput(guid);
                });
            }

            PlaylistChanged?.Invoke();
            AutoSaveSchedule();
        }

        /// <summary>
        /// The event does not have to be in Playlist. Its scheduler entries are always dropped and
        /// are rebuilt only when it is neither Finished nor cancelled.
        /// </summary>
        public void UpdateEventSchedule(vMixEvent? ev, DateTime newStart)
        {
            if (ev == null) return;

            lock (_playlistLock)
            {
                ev.EventStart = newStart;
                // Only Channel247 re-sorts after a time change. In other modes the event keeps its
                // list position even when its new start falls out of order.
                if (Settings.Mode == PlayoutMode.Channel247)
                {
                    Playlist.Sort((a, b) => a.EventStart.CompareTo(b.EventStart));
                }

                Scheduler.RemoveMicroEvents(ev);
                if (ev.State != PlaybackState.Finished && !ev.IsCancelled)
                {
                    Scheduler.AddMicroEvents(ev);
                }
            }

            PlaylistChanged?.Invoke();
            AutoSaveSchedule();
        }

        /// <summary>
        /// A delta of -1 moves the event up one place and +1 moves it down. The move is refused,
        /// returning false, when the event is not in the list, the target index is out of range, or
        /// either the moving event or the one at the target index is on air.
        /// </summary>
        public bool ReorderEvent(vMixEvent? ev, int delta)
        {
            if (ev == null || delta == 0) return false;

            lock (_playlistLock)
            {
                int oldIndex = Playlist.IndexOf(ev);
                if (oldIndex < 0) return false;

                int newIndex = oldIndex + delta;
                if (newIndex < 0 || newIndex >= Playlist.Count) return false;

                // Cannot move item if either the target position OR the moving item is currently OnAir
                if (Playlist[newIndex].State == PlaybackState.OnAir || ev.State == PlaybackState.OnAir)
                {
                    return false;
                }

                Playlist.RemoveAt(oldIndex);
                Playlist.Insert(newIndex, ev);

                // In Channel247 only the list order changes: times and scheduler entries stay as
                // they were, and the next sort by start time restores the old order.
                if (Settings.Mode != PlayoutMode.Channel247)
                {
                    // The new times start from the later of now plus 2 seconds and the end of the
                    // on-air item. Finished or on-air items met later in the list can push the
                    // cursor further. For example, if now is 10:00:00 and the on-air item ends at
                    // 10:03:00, the first queued item starts at 10:03:00, and the next starts at
                    // whatever EventEnd the first then reports.
                    DateTime cursor = DateTime.Now.AddSeconds(2.0);
                    if (_currentlyOnAir != null && _currentlyOnAir.HasDuration && _currentlyOnAir.EventEnd > cursor)
                    {
                        cursor = _currentlyOnAir.EventEnd;
                    }

                    foreach (var item in Playlist)
                    {
                        if (item.State == PlaybackState.Finished || item.State == PlaybackState.OnAir)
                        {
                            if (item.EventEnd > cursor) cursor = item.EventEnd;
                        }
                        else
                        {
                            item.EventStart = cursor;
                            cursor = item.EventEnd;
                        }
                    }

                    // The Scheduler is rebuilt from every unfinished, uncancelled event, the
                    // on-air one included, because every start time may have moved.
                    var activeEvents = new List<vMixEvent>();
                    Scheduler.ClearEventList();
                    foreach (var item in Playlist)
                    {
                        if (item.State != PlaybackState.Finished && !item.IsCancelled)
                        {
                            activeEvents.Add(item);
                        }
                    }
                    Scheduler.AddMicroEventsRange(activeEvents);
                }
            }

            PlaylistChanged?.Invoke();
            AutoSaveSchedule();
            return true;
        }

        public void ClearPlaylist()
        {
            var toClose = new List<string>();

            // Every event is cancelled while the lock is held, so micro-events already queued for
            // them are skipped by WorkerLoop. Inputs are closed later, outside the lock.
            lock (_playlistLock)
            {
                Scheduler.ClearEventList();
                foreach (var ev in Playlist)
                {
                    ev.IsCancelled = true;
                    if (ev.State == PlaybackState.Preloaded && ev.EventType != vmEventType.input)
                        toClose.Add(ev.GUID);
                }
                Playlist.Clear();
                _currentlyOnAir = null;
                _nextUp = null;
            }

            if (IsConnected && !IsSafeMode && toClose.Count > 0)
            {
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    foreach (var guid in toClose)
                        WebClient.CloseInput(guid);
                });
            }

            PlaylistChanged?.Invoke();
            AutoSaveSchedule();
        }

        /// <summary>
        /// Finished and on-air items are moved to the front in their existing relative order, and
        /// all other items are shuffled after them. With one or no movable item the method returns
        /// with no log entry, no event and no save.
        /// </summary>
        public void ShuffleQueuedPlaylist()
        {
            int shuffledCount = 0;
            lock (_playlistLock)
            {
                var finished = new List<vMixEvent>();
                var active = new List<vMixEvent>();

                foreach (var ev in Playlist)
                {
                    if (ev.State == PlaybackState.Finished || ev.State == PlaybackState.OnAir)
                        finished.Add(ev);
                    else
                        active.Add(ev);
                }

                if (active.Count <= 1) return;
                shuffledCount = active.Count;

                // Fisher-Yates shuffle on active queued items
                int n = active.Count;
                while (n > 1)
                {
                    n--;
                    // k is drawn from 0..n inclusive, so each item can stay where it is, and every
                    // ordering of the movable items is equally likely.
                    int k = Random.Shared.Next(n + 1);
                    var temp = active[k];
                    active[k] = active[n];
                    active[n] = temp;
                }

                // The first shuffled item starts at the end of the on-air item when that item has
                // a duration, else at the end of the last kept item, else at now plus 2 seconds. A
                // cursor already in the past is moved to now plus 2 seconds. For example, a kept
                // item that ended at 09:58 with now at 10:00 gives a first start of 10:00:02.
                DateTime cursor = _currentlyOnAir != null && _currentlyOnAir.HasDuration
                    ? _currentlyOnAir.EventEnd
                    : (finished.Count > 0 ? finished[^1].EventEnd : DateTime.Now.AddSeconds(2.0));

                if (cursor < DateTime.Now) cursor = DateTime.Now.AddSeconds(2.0);

                foreach (var item in active)
                {
                    item.EventStart = cursor;
                    cursor = item.EventEnd;
                }

                // Kept items go before all shuffled ones. A finished item that sat between queued
                // items ends up ahead of them.
                Playlist.Clear();
                Playlist.AddRange(finished);
                Playlist.AddRange(active);

                var activeEvents = new List<vMixEvent>(Playlist.Count);
                Scheduler.ClearEventList();
                foreach (var item in Playlist)
                {
                    if (item.State != PlaybackState.Finished && !item.IsCancelled)
                        activeEvents.Add(item);
                }
                Scheduler.AddMicroEventsRange(activeEvents);
            }

            SystemLog?.Invoke($"SHUFFLE: Randomized {shuffledCount} upcoming items in rundown.");
            PlaylistChanged?.Invoke();
            AutoSaveSchedule();
        }

        /// <summary>
        /// Only the transition settings are changed. Start times and scheduler entries are left
        /// alone, so items already prepared pick up the new transition when their transition runs.
        /// </summary>
        public void ApplyTransitionToAll(vmTransitionType trans, int durationMs, string customName = "")
        {
            int count;
            lock (_playlistLock)
            {
                foreach (var ev in Playlist)
                {
                    ev.EventTransition = trans;
                    ev.EventTransitionTime = durationMs;
                    ev.CustomTransitionName = customName;
                }
                count = Playlist.Count;
            }
            SystemLog?.Invoke($"Applied transition '{vMixEvent.TransitionTypeString(trans, customName)}' ({durationMs}ms) to all {count} items.");
            PlaylistChanged?.Invoke();
            AutoSaveSchedule();
        }

        /// <summary>
        /// The events do not have to be in Playlist. The count includes every item enumerated,
        /// duplicates included.
        /// </summary>
        public void ApplyTransitionToSelected(IEnumerable<vMixEvent> events, vmTransitionType trans, int durationMs, string customName = "")
        {
            int count = 0;
            lock (_playlistLock)
            {
                foreach (var ev in events)
                {
                    ev.EventTransition = trans;
                    ev.EventTransitionTime = durationMs;
                    ev.CustomTransitionName = customName;
                    count++;
                }
            }
            SystemLog?.Invoke($"Applied transition '{vMixEvent.TransitionTypeString(trans, customName)}' ({durationMs}ms) to {count} selected item(s).");
            PlaylistChanged?.Invoke();
            AutoSaveSchedule();
        }

        public List<vMixInput> GetLivevMixInputs()
        {
            return WebClient.PollLiveInputs();
        }

        /// <summary>
        /// Relinks a live-input event to the mixer's current input. Failures are only logged, and
        /// the event's GUID is left unchanged.
        /// </summary>
        private void ResolveLiveInputGuid(vMixEvent ev)
        {
            try
            {
                var inputs = WebClient.PollLiveInputs();
                if (inputs.Count == 0) return;

                // FirstOrDefault takes the first input, in mixer order, that passes any of the
                // four tests: GUID equals the event GUID, GUID equals EventPath, name equals
                // Title, or Title contains the name. A loose match can beat a better one further
                // down. For example, an input named "Cam" listed before one named "Camera 1"
                // matches the title "Camera 1 Wide" first.
                var match = inputs.FirstOrDefault(x =>
                    (!string.IsNullOrEmpty(ev.GUID) && x.Guid.Equals(ev.GUID, StringComparison.OrdinalIgnoreCase)) ||
                    (!string.IsNullOrEmpty(ev.EventPath) && x.Guid.Equals(ev.EventPath, StringComparison.OrdinalIgnoreCase)) ||
                    x.Name.Equals(ev.Title, StringComparison.OrdinalIgnoreCase) ||
                    (!string.IsNullOrEmpty(x.Name) && ev.Title.Contains(x.Name, StringComparison.OrdinalIgnoreCase)));

                if (match != null)
                {
                    ev.GUID = match.Guid;
                    SystemLog?.Invoke($"Linked live input '{ev.Title}' to vMix Input #{match.Number} [{match.Guid}].");
                }
            }
            catch (Exception ex)
            {
                SystemLog?.Invoke($"Live input resolution warning for '{ev.Title}': {ex.Message}");
            }
        }

        /// <summary>
        /// Photo events may point at a folder or a single file. Every other media type must be an
        /// existing file. A blank path always fails.
        /// </summary>
        private bool MediaTargetExists(vMixEvent ev)
        {
            if (string.IsNullOrWhiteSpace(ev.EventPath)) return false;
            return ev.EventType == vmEventType.photos
                ? (Directory.Exists(ev.EventPath) || File.Exists(ev.EventPath))
                : File.Exists(ev.EventPath);
        }

        /// <summary>
        /// Validates that the media target exists and that vMix accepts it, then registers
        /// its live GUID on the event. Returns false when the item cannot air so callers
        /// can skip it safely without disrupting the currently-playing program.
        /// In Safe Mode (no real vMix connection) media are trusted.
        /// </summary>
        private bool TryPrepareMediaInput(vMixEvent ev)
        {
            if (ev.EventType == vmEventType.input)
            {
                // Live inputs always count as ready, even when no mixer input matched.
                ResolveLiveInputGuid(ev);
                return true;
            }

            if (ev.EventType == vmEventType.black)
            {
                // The black event's own GUID is passed when the colour input is added. In Demo
                // mode the item is treated as ready even if the add fails.
                bool ok = WebClient.AddInputAndResolveGuid("Colour", "black", ev.GUID, out string blackGuid);
                if (ok) ev.GUID = blackGuid;
                return ok || IsSafeMode;
            }

            // Events without media need no mixer input, so they pass without any call.
            if (!ev.HasMedia) return true;
            
            if (!MediaTargetExists(ev))
            {
                // Marking the event Finished makes later micro-events, HandleTick and the 24/7
                // selection skip it.
                ev.State = PlaybackState.Finished;
                SystemLog?.Invoke($"[SKIPPED MISSING] '{ev.Title}' target not found: {ev.EventPath}");
                PlaylistChanged?.Invoke();
                return false;
            }

            bool added = WebClient.AddInputAndResolveGuid(ev.GetvMixAddInputType(), ev.EventPath, ev.GUID, out string inputGuid);
            // In Demo mode a rejected add does not block the item. It goes ahead with whatever
            // GUID it already had.
            if (!added && !IsSafeMode)
            {
                ev.State = PlaybackState.Finished;
                SystemLog?.Invoke($"[SKIPPED UNLOADABLE] '{ev.Title}' rejected by vMix ({WebClient.LastError})");
                PlaylistChanged?.Invoke();
                return false;
            }

            // The event keeps its existing GUID when the mixer returns none.
            if (!string.IsNullOrWhiteSpace(inputGuid))
                ev.GUID = inputGuid;

            // Loop setting is applied only when an explicit duration exists;
            // enabling LOOP without a duration would never end and block playlist rotation.
            if (ev.HasDuration && !IsSafeMode)
                WebClient.SetLoop(ev.GUID, ev.EventLooping);

            return true;
        }

        /// <summary>
        /// A value of "NONE" (any case) disables the bumper for this event, a non-blank value
        /// overrides the default, and otherwise the settings default is used, with null treated as
        /// "".
        /// </summary>
        private string ResolveIntroBumper(vMixEvent ev)
        {
            if (string.Equals(ev.IntroBumperGuid, "NONE", StringComparison.OrdinalIgnoreCase))
                return "";
            if (!string.IsNullOrWhiteSpace(ev.IntroBumperGuid))
                return ev.IntroBumperGuid;
            return Settings.IntroBumperGuid ?? "";
        }

        private string ResolveOutroBumper(vMixEvent ev)
        {
            if (string.Equals(ev.OutroBumperGuid, "NONE", StringComparison.OrdinalIgnoreCase))
                return "";
            if (!string.IsNullOrWhiteSpace(ev.OutroBumperGuid))
                return ev.OutroBumperGuid;
            return Settings.OutroBumperGuid ?? "";
        }

        /// <summary>
        /// Queues the take on the thread pool and returns at once. The result is seen only through
        /// ItemOnAir or a log entry.
        /// </summary>
        public void TakeNow(vMixEvent? ev)
        {
            if (ev == null) return;

            ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    if (ev.IsCancelled) return;

                    // Any manual take ends the cut-to-black hold, so fallback logic can run again
                    // afterwards.
                    _cutToBlackHold = false;
                    if (ev.EventType == vmEventType.input)
                        ResolveLiveInputGuid(ev);
                    else if (ev.State != PlaybackState.Preloaded && ev.State != PlaybackState.OnAir)
                    {
                        if (!TryPrepareMediaInput(ev)) return;
                    }

                    // Timing restarts only when the item is Finished or past its end. For example,
                    // an item scheduled 09:00 to 09:05 and taken at 09:10 restarts at 09:10. Taken
                    // at 09:02, it keeps its 09:00 start and HandleTick finishes it at its 09:05
                    // end.
                    if (ev.HasDuration)
                    {
                        var now = DateTime.Now;
                        if (ev.State == PlaybackState.Finished || now >= ev.EventEnd)
                            ev.EventStart = now;
                    }

                    if (_isInFallbackMode)
                    {
                        _isInFallbackMode = false;
                        FallbackModeChanged?.Invoke(false);

                        string introBumper = ResolveIntroBumper(ev);
                        if (!string.IsNullOrEmpty(introBumper))
                        {
                            // The bumper fades for 500 ms. The 400 ms sleep lets most of that fade
                            // run before the show's own transition is sent.
                            WebClient.Transition(introBumper, "Fade", 500);
                            Thread.Sleep(400);
                        }
                        SystemLog?.Invoke($"[24/7 FALLBACK] Scheduled show '{ev.Title}' taking air. Leaving Music Fallback.");
                    }

                    string function = ev.GetvMixApiFunction();
                    // A cut transition is sent with 0 ms whatever EventTransitionTime holds.
                    int duration = ev.EventTransition == vmTransitionType.cut ? 0 : ev.EventTransitionTime;
                    WebClient.Transition(ev.GUID, function, duration);

                    // The mixer transition is sent before states change. Any other on-air item
                    // becomes Finished, and the scheduled transition micro-event for this item
                    // later finds it already on air and stops.
                    lock (_playlistLock)
                    {
                        foreach (var pl in Playlist)
                        {
                            if (pl != ev && pl.State == PlaybackState.OnAir)
                                pl.State = PlaybackState.Finished;
                        }
                        ev.State = PlaybackState.OnAir;
                        _currentlyOnAir = ev;
                    }

                    ItemOnAir?.Invoke(ev);
                }
                catch (Exception ex)
                {
                    SystemLog?.Invoke($"TakeNow failed for '{ev.Title}': {ex.Message}");
                }
            });
        }

        /// <summary>
        /// Queued on the thread pool. It ends fallback, sets the hold, cuts to a colour input and
        /// marks every on-air item Finished.
        /// </summary>
        public void CutToBlack()
        {
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    _cutToBlackHold = true;
                    _isInFallbackMode = false;
                    FallbackModeChanged?.Invoke(false);

                    if (string.IsNullOrWhiteSpace(_blackInputGuid))
                    {
                        // If resolving the colour input fails, the newly generated GUID string
                        // stays in the field and is used for the cut and for every later cut.
                        _blackInputGuid = Guid.NewGuid().ToString();
                        if (WebClient.AddInputAndResolveGuid("Colour", "black", _blackInputGuid, out var resolvedGuid))
                            _blackInputGuid = resolvedGuid;
                    }

                    WebClient.Transition(_blackInputGuid, "Cut", 0);

                    lock (_playlistLock)
                    {
                        foreach (var ev in Playlist)
                        {
                            if (ev.State == PlaybackState.OnAir)
                                ev.State = PlaybackState.Finished;
                        }
                        _currentlyOnAir = null;
                    }

                    SystemLog?.Invoke("EMERGENCY CUT TO BLACK engaged (fallback hold active until next Take).");
                    PlaylistChanged?.Invoke();
                }
                catch (Exception ex)
                {
                    SystemLog?.Invoke($"CutToBlack failed: {ex.Message}");
                }
            });
        }

        public bool LoadSchedule(string xmlPath)
        {
            return LoadScheduleInternal(xmlPath, firePlaylistChanged: true);
        }

        private bool LoadScheduleInternal(string xmlPath, bool firePlaylistChanged)
        {
            // A missing file returns false and leaves the current playlist untouched.
            if (!File.Exists(xmlPath)) return false;

            try
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(xmlPath);

                // SelectNodes returns an empty list, not null, when nothing matches. A file with
                // no Event elements therefore replaces the playlist with an empty one and returns
                // true.
                XmlNodeList? nodes = doc.SelectNodes("vMixSchedule/Event");
                if (nodes == null) return false;

                int loadedCount;
                lock (_playlistLock)
                {
                    Scheduler.ClearEventList();
                    // The old events are cancelled before the list is cleared, so their queued
                    // micro-events are ignored once the new events exist.
                    foreach (var ev in Playlist) ev.IsCancelled = true;
                    Playlist.Clear();

                    foreach (XmlNode node in nodes)
                    {
                        vMixEvent ev = new vMixEvent(node);
                        Playlist.Add(ev);
                    }

                    if (Settings.Mode == PlayoutMode.Channel247)
                        Playlist.Sort((a, b) => a.EventStart.CompareTo(b.EventStart));
                    loadedCount = Playlist.Count;
                }

                SystemLog?.Invoke($"Loaded {loadedCount} events from schedule. Executing flow synchronization...");
                RecoverAndCatchUp(firePlaylistChanged);
                return true;
            }
            catch (Exception ex)
            {
                SystemLog?.Invoke("Error loading schedule: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Rebuilds playback state from the wall clock. Ended events become Finished, future ones
        /// Queued, and of the events spanning now the one with the latest start goes on air while
        /// the others are Finished. For example, at 10:00, B (09:50 to 10:10) and C (09:55 to
        /// 10:05) both span now, so C airs and B is Finished.
        /// </summary>
        public void RecoverAndCatchUp(bool firePlaylistChanged = true)
        {
            var now = DateTime.Now;
            vMixEvent? currentEvent = null;

            lock (_playlistLock)
            {
                Scheduler.ClearEventList();

                var toSchedule = new List<vMixEvent>();

                foreach (var ev in Playlist)
                {
                    // Every event is un-cancelled, including finished ones, and a future event
                    // previously marked Finished is set back to Queued.
                    ev.IsCancelled = false;
                    if (ev.EventEnd <= now)
                    {
                        ev.State = PlaybackState.Finished;
                    }
                    else if (ev.EventStart <= now && now < ev.EventEnd)
                    {
                        // The >= comparison means that of two spanning events with equal starts,
                        // the later one in the list wins.
                        if (currentEvent == null || ev.EventStart >= currentEvent.EventStart)
                        {
                            currentEvent = ev;
                        }
                    }
                    else
                    {
                        ev.State = PlaybackState.Queued;
                        toSchedule.Add(ev);
                    }
                }

                foreach (var ev in Playlist)
                {
                    if (ev == currentEvent)
                    {
                        ev.State = PlaybackState.OnAir;
                        // The recovered on-air item is scheduled again as well, so its remaining
                        // micro-events, such as its removal, still fire.
                        toSchedule.Add(ev);
                    }
                    else if (ev.EventStart <= now && ev.EventEnd > now)
                    {
                        ev.State = PlaybackState.Finished;
                    }
                }

                Scheduler.AddMicroEventsRange(toSchedule);
                _currentlyOnAir = currentEvent;
            }

            if (currentEvent != null)
            {
                _cutToBlackHold = false;
                _isInFallbackMode = false;
                FallbackModeChanged?.Invoke(false);

                // Elapsed time is now minus the start plus the in-point, clamped at 0. For
                // example, a 09:55 start with a 10-second in-point at 10:00 gives 310,000 ms,
                // logged as 05:10.
                int elapsedMs = (int)Math.Max(0, (now - currentEvent.EventStart + currentEvent.EventInPoint).TotalMilliseconds);
                SystemLog?.Invoke($"FLOW SYNC: Active item '{currentEvent.Title}' (Elapsed: {TimeSpan.FromMilliseconds(elapsedMs):mm\\:ss})");
                
                // Background thread playout recovery seek
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    try
                    {
                        // When preparation fails, the on-air reference is cleared only if nothing
                        // else has replaced it in the meantime. The event's state is whatever
                        // TryPrepareMediaInput left.
                        if (!TryPrepareMediaInput(currentEvent))
                        {
                            lock (_playlistLock)
                            {
                                if (_currentlyOnAir == currentEvent)
                                    _currentlyOnAir = null;
                            }

                            PlaylistChanged?.Invoke();
                            return;
                        }

                        if (currentEvent.HasDuration)
                        {
                            // Seeking comes before the cut, so the input appears already at the
                            // elapsed position and does not start from the beginning on air.
                            WebClient.ForwardTo(currentEvent.GUID, elapsedMs);
                        }
                        WebClient.Transition(currentEvent.GUID, "Cut", 0);
                        ItemOnAir?.Invoke(currentEvent);
                    }
                    catch (Exception ex)
                    {
                        SystemLog?.Invoke($"Error in flow sync: {ex.Message}");
                    }
                });
            }
            else
            {
                SystemLog?.Invoke("FLOW SYNC: No item currently scheduled on-air. Next item will trigger at cue time.");
            }

            if (firePlaylistChanged)
                PlaylistChanged?.Invoke();
        }

        private void WorkerLoop()
        {
            while (!_isShuttingDown)
            {
                try
                {
                    // The 500 ms timeout lets the loop recheck _isShuttingDown even when no
                    // micro-events arrive.
                    if (!_workload.TryTake(out var micro, 500))
                        continue;

                    if (micro.What == vmMicroEventType.exit)
                        break;

                    if (micro.What == vmMicroEventType.tick)
                    {
                        try
                        {
                            // Ticks are handled even while automation is paused, because
                            // HandleTick makes that check itself. MarkTickHandled runs in finally,
                            // so the Scheduler is told the tick is done even if HandleTick throws.
                            HandleTick();
                        }
                        finally
                        {
                            Scheduler.MarkTickHandled();
                        }

                        continue;
                    }

                    // While paused, non-tick micro-events are dropped and not re-queued, so steps
                    // that fall due during a pause never run.
                    if (!IsAutomationRunning)
                        continue;

                    var ev = micro.With;
                    if (ev == null) continue;
                    // A micro-event is ignored when its event is cancelled or when its Generation
                    // no longer equals the event's ScheduleGeneration.
                    if (ev.IsCancelled || micro.Generation != ev.ScheduleGeneration)
                        continue;

                    bool existsInPlaylist;
                    // Events removed from the playlist are skipped even if they were never
                    // cancelled.
                    lock (_playlistLock) existsInPlaylist = Playlist.Contains(ev);

                    if (!existsInPlaylist)
                        continue;

                    switch (micro.What)
                    {
                        case vmMicroEventType.prepare:
                            // Preloading is skipped for items already on air or finished. The
                            // Preloaded state and ItemPreloaded follow only when the input is
                            // ready.
                            if (ev.State != PlaybackState.Finished && ev.State != PlaybackState.OnAir)
                            {
                                if (TryPrepareMediaInput(ev))
                                {
                                    ev.State = PlaybackState.Preloaded;
                                    ItemPreloaded?.Invoke(ev);
                                }
                            }
                            break;

                        case vmMicroEventType.setup:
                            // Only photo events get slideshow settings, sent against the GUID the
                            // prepare step stored.
                            if (ev.State != PlaybackState.Finished && ev.EventType == vmEventType.photos)
                            {
                                WebClient.SetupSlideshow(ev.SlideshowInterval, ev.SlideshowTypeString(), ev.SlideshowTransitionTime, ev.GUID);
                            }
                            break;

                        case vmMicroEventType.fastforward:
                            if (ev.State != PlaybackState.Finished && ev.HasDuration)
                            {
                                DateTime now = DateTime.Now;
                                // The seek target is time since the start plus the in-point. For
                                // example, a 10:00:00 start, a 10:00:03 clock and a 5-second
                                // in-point give 8,000 ms. Before the start only the in-point
                                // counts, and a total of 0 sends nothing.
                                TimeSpan elapsed = now > ev.EventStart ? now - ev.EventStart : TimeSpan.Zero;
                                int fastForwardMs = (int)Math.Max(0, (elapsed + ev.EventInPoint).TotalMilliseconds);
                                if (fastForwardMs > 0)
                                {
                                    WebClient.ForwardTo(ev.GUID, fastForwardMs);
                                }
                            }
                            break;

                        case vmMicroEventType.transition:
                            if (ev.State != PlaybackState.Finished && !ev.IsCancelled)
                            {
                                // An item that was never preloaded is prepared now. A preloaded
                                // one has its file checked again, because it may have vanished
                                // since preload.
                                if (ev.State != PlaybackState.Preloaded && ev.State != PlaybackState.OnAir)
                                {
                                    if (!TryPrepareMediaInput(ev))
                                        break;
                                }
                                else if (ev.HasMedia && !MediaTargetExists(ev))
                                {
                                    ev.State = PlaybackState.Finished;
                                    SystemLog?.Invoke($"[SKIPPED MISSING] '{ev.Title}' missing at air time.");
                                    PlaylistChanged?.Invoke();
                                    break;
                                }
                                _cutToBlackHold = false;

                                lock (_playlistLock)
                                {
                                    // break here leaves the switch, so an item already on air
                                    // through TakeNow or recovery is not transitioned a second
                                    // time.
                                    if (ev.State == PlaybackState.OnAir && _currentlyOnAir == ev)
                                        break;

                                    foreach (var pl in Playlist)
                                    {
                                        if (pl != ev && pl.State == PlaybackState.OnAir)
                                        {
                                            pl.State = PlaybackState.Finished;
                                        }
                                    }
                                    ev.State = PlaybackState.OnAir;
                                    _currentlyOnAir = ev;
                                }

                                // Leaving fallback plays the resolved intro bumper before the
                                // show's transition, the same way TakeNow does.
                                if (_isInFallbackMode)
                                {
                                    _isInFallbackMode = false;
                                    FallbackModeChanged?.Invoke(false);

                                    string introBumper = ResolveIntroBumper(ev);
                                    if (!string.IsNullOrEmpty(introBumper))
                                    {
                                        WebClient.Transition(introBumper, "Fade", 500);
                                        Thread.Sleep(400);
                                    }
                                    SystemLog?.Invoke($"[24/7 FALLBACK] Scheduled show '{ev.Title}' taking air. Leaving Music Fallback.");
                                }

                                string function = ev.GetvMixApiFunction();
                                int duration = ev.EventTransition == vmTransitionType.cut ? 0 : ev.EventTransitionTime;
                                WebClient.Transition(ev.GUID, function, duration);
                                ItemOnAir?.Invoke(ev);
                            }
                            break;

                        case vmMicroEventType.remove:
                            // In Channel247 only the input is closed. The item's state is left for
                            // HandleTick and CheckFallbackAndOverlays, which finish it and decide
                            // what airs next.
                            if (Settings.Mode == PlayoutMode.Channel247)
                            {
                                if (ev.EventType != vmEventType.input)
                                    WebClient.CloseInput(ev.GUID);
                            }
                            else
                            {
                                bool wasOnAir = false;
                                lock (_playlistLock)
                                {
                                    // Outside Channel247 the removal micro-event is what finishes
                                    // the item. PlaylistChanged fires only when the item was the
                                    // one on air.
                                    ev.State = PlaybackState.Finished;
                                    if (_currentlyOnAir == ev)
                                    {
                                        _currentlyOnAir = null;
                                        wasOnAir = true;
                                    }
                                }

                                if (ev.EventType != vmEventType.input)
                                    WebClient.CloseInput(ev.GUID);

                                ItemFinished?.Invoke(ev);
                                if (wasOnAir)
                                    PlaylistChanged?.Invoke();
                            }
                            break;
                    }
                }
                catch (Exception ex)
                {
                    // Errors are logged and the loop goes on, so one failed mixer call does not
                    // stop playout.
                    SystemLog?.Invoke($"Playout worker error: {ex.Message}");
                }
            }
        }

        private void WatchdogLoop()
        {
            bool loggedRemoteWatchdog = false;
            while (!_isShuttingDown)
            {
                // Waits 4 seconds per round. Wait returns true as soon as Shutdown sets the
                // signal, which ends the loop without another check.
                if (_shutdownSignal.Wait(4000))
                    break;

                try
                {
                    // Demo mode, a disabled watchdog or paused automation skip the round.
                    if (IsSafeMode || !Settings.WatchdogEnabled || !IsAutomationRunning)
                        continue;

                    if (!IsLocalHost(Settings.Host))
                    {
                        // A remote host is logged once per stretch of remote configuration. The
                        // flag resets when the host becomes local again.
                        if (!loggedRemoteWatchdog)
                        {
                            SystemLog?.Invoke($"WATCHDOG: Remote vMix host '{Settings.Host}' detected \u2014 local process restart skipped.");
                            loggedRemoteWatchdog = true;
                        }
                        CheckConnection();
                        continue;
                    }

                    loggedRemoteWatchdog = false;

                    bool isRunning;
                    var procs = Process.GetProcessesByName("vMix64");
                    try { isRunning = procs.Length > 0; }
                    finally
                    {
                        foreach (var p in procs)
                            p.Dispose();
                    }

                    if (!isRunning)
                    {
                        SystemLog?.Invoke("WATCHDOG: vMix crash/termination detected! Performing emergency autonomous recovery...");
                        IsConnected = false;
                        ConnectionStatusChanged?.Invoke(false, "vMix Process Terminated");

                        // Blocks this thread for the whole launch-and-wait, up to about 40
                        // seconds, and shares _launchLock with other launch calls.
                        bool launched = EnsurevMixRunningAndReadyAsync().GetAwaiter().GetResult();
                        if (launched && IsConnected)
                        {
                            SystemLog?.Invoke("WATCHDOG: Re-syncing schedule to resume broadcast on air...");
                            // After a relaunch the schedule is replayed from the clock, so the
                            // item due now goes back on air at its elapsed position.
                            RecoverAndCatchUp(firePlaylistChanged: true);
                        }
                    }
                }
                catch (Exception ex)
                {
                    SystemLog?.Invoke($"WATCHDOG error: {ex.Message}");
                }
            }
        }

        private void HandleTick()
        {
            if (!IsAutomationRunning)
                return;

            var now = DateTime.Now;
            bool playlistUpdated = false;
            vMixEvent? active;
            vMixEvent? upNext = null;

            lock (_playlistLock)
            {
                bool is247 = Settings.Mode == PlayoutMode.Channel247;

                // First pass: finish on-air items past their end, and mark Queued or Preloaded
                // items whose window has passed as Finished without airing them.
                foreach (var ev in Playlist)
                {
                    if (ev.State == PlaybackState.OnAir && now >= ev.EventEnd)
                    {
                        // In 24/7 mode, keep old event as OnAir until new one takes over
                        if (!is247 || ev != _currentlyOnAir)
                        {
                            ev.State = PlaybackState.Finished;
                            if (_currentlyOnAir == ev)
                                _currentlyOnAir = null;
                            playlistUpdated = true;
                        }
                    }
                    else if (ev.State == PlaybackState.Queued || ev.State == PlaybackState.Preloaded)
                    {
                        if (now >= ev.EventEnd)
                        {
                            ev.State = PlaybackState.Finished;
                            playlistUpdated = true;
                        }
                    }
                }

                active = _currentlyOnAir;

                // Second pass: next-up is the unfinished, uncancelled event with the earliest
                // start strictly after now. An event already inside its window is never next-up.
                foreach (var ev in Playlist)
                {
                    if (ev.State != PlaybackState.Finished && !ev.IsCancelled && ev.EventStart > now)
                    {
                        if (upNext == null || ev.EventStart < upNext.EventStart)
                        {
                            upNext = ev;
                        }
                    }
                }
                _nextUp = upNext;
            }

            if (playlistUpdated)
                PlaylistChanged?.Invoke();

            if (active != null && active.HasDuration)
            {
                var elapsed = now - active.EventStart;
                var remaining = active.EventEnd - now;
                if (remaining < TimeSpan.Zero) remaining = TimeSpan.Zero;
                ItemProgress?.Invoke(active, elapsed, remaining);
            }

            if (upNext != null)
            {
                // The cast truncates toward zero, so 2.9 seconds shows as 2. A start already
                // passed is clamped to 0.
                int secondsUntil = (int)(upNext.EventStart - now).TotalSeconds;
                NextUpCountdown?.Invoke(upNext, Math.Max(0, secondsUntil));
            }
            else
            {
                NextUpCountdown?.Invoke(null, 0);
            }

            CheckFallbackAndOverlays(now);
        }

        private void CheckFallbackAndOverlays(DateTime now)
        {
            if (!IsAutomationRunning)
                return;

            // The 24/7 branch uses the fallback input whenever a fallback GUID is set. It does not
            // check FallbackEnabled, which only gates the rundown branch below.
            if (Settings.Mode == PlayoutMode.Channel247)
            {
                vMixEvent? finishedEv = null;
                lock (_playlistLock)
                {
                    // The expired show is finished under the lock, and ItemFinished is raised
                    // after the lock is released.
                    if (_currentlyOnAir != null && now >= _currentlyOnAir.EventEnd)
                    {
                        finishedEv = _currentlyOnAir;
                        finishedEv.State = PlaybackState.Finished;
                        _currentlyOnAir = null;
                    }
                }

                if (finishedEv != null)
                {
                    ItemFinished?.Invoke(finishedEv);

                    vMixEvent? nextEv = null;
                    lock (_playlistLock)
                    {
                        // Only decides whether something else is due right now. That item is
                        // actually taken by the CurrentlyOnAir == null block below in the same
                        // call.
                        nextEv = Playlist.FirstOrDefault(x =>
                            x.State != PlaybackState.Finished &&
                            !x.IsCancelled &&
                            now >= x.EventStart &&
                            now < x.EventEnd);
                    }

                    // With nothing due, no black hold and a fallback configured, the finished
                    // show's outro bumper plays and the fallback input fades up and plays.
                    if (nextEv == null && !_cutToBlackHold && !string.IsNullOrEmpty(Settings.FallbackInputGuid))
                    {
                        string outroBumper = ResolveOutroBumper(finishedEv);
                        if (!string.IsNullOrEmpty(outroBumper))
                        {
                            WebClient.Transition(outroBumper, "Fade", 500);
                            Thread.Sleep(400);
                        }

                        WebClient.Transition(Settings.FallbackInputGuid, "Fade", 1000);
                        WebClient.PlayInput(Settings.FallbackInputGuid);
                        _isInFallbackMode = true;
                        FallbackModeChanged?.Invoke(true);
                        SystemLog?.Invoke($"[24/7 CHANNEL] Program '{finishedEv.Title}' finished. Returned to Music Fallback: '{Settings.FallbackInputName}'.");
                    }

                    PlaylistChanged?.Invoke();
                }

                // Reached both right after a show finishes and on idle ticks. Because the list is
                // sorted by start in this mode, the first event spanning now is the
                // earliest-starting one.
                if (CurrentlyOnAir == null)
                {
                    vMixEvent? activeScheduled = null;
                    lock (_playlistLock)
                    {
                        activeScheduled = Playlist.FirstOrDefault(x =>
                            x.State != PlaybackState.Finished &&
                            !x.IsCancelled &&
                            now >= x.EventStart &&
                            now < x.EventEnd);
                    }

                    if (activeScheduled != null)
                    {
                        // A preloaded item is used as it is. Any other item is prepared now, and a
                        // failure leaves the channel on whatever it showed.
                        if (activeScheduled.State == PlaybackState.Preloaded || TryPrepareMediaInput(activeScheduled))
                        {
                            if (_isInFallbackMode)
                            {
                                string introBumper = ResolveIntroBumper(activeScheduled);
                                if (!string.IsNullOrEmpty(introBumper))
                                {
                                    WebClient.Transition(introBumper, "Fade", 500);
                                    Thread.Sleep(400);
                                }
                            }

                            _cutToBlackHold = false;
                            string function = activeScheduled.GetvMixApiFunction();
                            int duration = activeScheduled.EventTransition == vmTransitionType.cut ? 0 : activeScheduled.EventTransitionTime;
                            WebClient.Transition(activeScheduled.GUID, function, duration);
                            // Media items also get an explicit play command after the transition.
                            if (activeScheduled.HasMedia) WebClient.PlayInput(activeScheduled.GUID);

                            lock (_playlistLock)
                            {
                                foreach (var pl in Playlist)
                                {
                                    if (pl != activeScheduled && pl.State == PlaybackState.OnAir)
                                        pl.State = PlaybackState.Finished;
                                }
                                activeScheduled.State = PlaybackState.OnAir;
                                _currentlyOnAir = activeScheduled;
                            }

                            _isInFallbackMode = false;
                            FallbackModeChanged?.Invoke(false);
                            ItemOnAir?.Invoke(activeScheduled);
                            SystemLog?.Invoke($"[24/7 CHANNEL] ON AIR: '{activeScheduled.Title}' (Scheduled: {activeScheduled.EventStart:hh:mm:ss tt} - {activeScheduled.EventEnd:hh:mm:ss tt}).");
                            PlaylistChanged?.Invoke();
                        }
                    }
                    else if (!_cutToBlackHold && !_isInFallbackMode && !string.IsNullOrEmpty(Settings.FallbackInputGuid))
                    {
                        WebClient.Transition(Settings.FallbackInputGuid, "Fade", 1000);
                        WebClient.PlayInput(Settings.FallbackInputGuid);
                        _isInFallbackMode = true;
                        FallbackModeChanged?.Invoke(true);
                        SystemLog?.Invoke($"[24/7 CHANNEL] Channel idle. Continuous Music Fallback playing: '{Settings.FallbackInputName}'.");
                    }
                }
            }
            else if (Settings.FallbackEnabled && !_cutToBlackHold && !string.IsNullOrEmpty(Settings.FallbackInputGuid))
            {
                bool hasOnAir = CurrentlyOnAir != null;
                vMixEvent? next = NextUp;
                bool cueImminent = false;

                if (!hasOnAir && next != null)
                {
                    TimeSpan untilCue = next.EventStart - now;
                    // The cue counts as imminent when the next start is between 1 second ago and
                    // the runway, which is at least 3 seconds or MediaPreload if larger. For
                    // example, with MediaPreload 10, a start 8 seconds away keeps fallback off,
                    // while one 12 seconds away lets fallback come up.
                    int runwaySeconds = Math.Max(3, Settings.MediaPreload);
                    if (untilCue.TotalSeconds <= runwaySeconds && untilCue.TotalSeconds >= -1.0)
                        cueImminent = true;
                }

                if (!hasOnAir && !cueImminent && !_isInFallbackMode)
                {
                    _isInFallbackMode = true;
                    FallbackModeChanged?.Invoke(true);
                    // This branch uses the settings outro bumper directly, with no per-event
                    // override. Leaving this fallback happens in the transition micro-event or in
                    // TakeNow.
                    if (!string.IsNullOrEmpty(Settings.OutroBumperGuid))
                    {
                        WebClient.Transition(Settings.OutroBumperGuid, "Fade", 500);
                        Thread.Sleep(400);
                    }
                    WebClient.Transition(Settings.FallbackInputGuid, "Fade", 1000);
                    WebClient.PlayInput(Settings.FallbackInputGuid);
                    SystemLog?.Invoke($"[24/7 FALLBACK] Rundown idle. Switched to Music Fallback: '{Settings.FallbackInputName}'.");
                }
            }

            // Disabling the ident while it is showing turns it off at once when a GUID is set.
            if (!Settings.IdentOverlayEnabled && _isIdentOn)
            {
                if (!string.IsNullOrEmpty(Settings.IdentOverlayGuid))
                    WebClient.TriggerOverlay(Settings.IdentOverlayChannel, Settings.IdentOverlayGuid, false);
                _isIdentOn = false;
            }
            else if (Settings.IdentOverlayEnabled && !string.IsNullOrEmpty(Settings.IdentOverlayGuid))
            {
                if (_isIdentOn)
                {
                    if (now >= _identOffTime)
                    {
                        WebClient.TriggerOverlay(Settings.IdentOverlayChannel, Settings.IdentOverlayGuid, false);
                        _isIdentOn = false;
                        _lastIdentTime = now;
                    }
                }
                else
                {
                    // The first enabled pass only records the time, so the first ident waits a
                    // full interval. Later intervals are counted from the moment it went off. For
                    // example, with a 15-minute interval and a 10-second duration, an ident on at
                    // 10:15:00 goes off at 10:15:10 and next comes on at 10:30:10.
                    if (_lastIdentTime == DateTime.MinValue)
                        _lastIdentTime = now;

                    if ((now - _lastIdentTime).TotalMinutes >= Settings.IdentIntervalMinutes)
                    {
                        WebClient.TriggerOverlay(Settings.IdentOverlayChannel, Settings.IdentOverlayGuid, true);
                        _isIdentOn = true;
                        _identOffTime = now.AddSeconds(Settings.IdentDurationSeconds);
                        SystemLog?.Invoke($"[OVERLAY] Station Ident '{Settings.IdentOverlayName}' triggered on Overlay {Settings.IdentOverlayChannel} ({Settings.IdentDurationSeconds}s).");
                    }
                }
            }

            if (!Settings.RundownOverlayEnabled && _isRundownOverlayOn)
            {
                if (!string.IsNullOrEmpty(Settings.RundownOverlayGuid))
                    WebClient.TriggerOverlay(Settings.RundownOverlayChannel, Settings.RundownOverlayGuid, false);
                _isRundownOverlayOn = false;
            }
            else if (Settings.RundownOverlayEnabled && !string.IsNullOrEmpty(Settings.RundownOverlayGuid))
            {
                if (_isRundownOverlayOn)
                {
                    if (now >= _rundownOverlayOffTime)
                    {
                        WebClient.TriggerOverlay(Settings.RundownOverlayChannel, Settings.RundownOverlayGuid, false);
                        _isRundownOverlayOn = false;
                        _lastRundownOverlayTime = now;
                    }
                }
                else
                {
                    if (_lastRundownOverlayTime == DateTime.MinValue)
                        _lastRundownOverlayTime = now;

                    // When the interval has passed but nothing is queued, the timestamp is left
                    // unchanged, so the overlay shows on the first tick after something is queued.
                    if ((now - _lastRundownOverlayTime).TotalMinutes >= Settings.RundownOverlayIntervalMinutes)
                    {
                        List<vMixEvent> upcoming;
                        lock (_playlistLock)
                        {
                            // Shows at most the two earliest Queued or Preloaded items, each as
                            // "NEXT:" with a 12-hour start time and the title.
                            upcoming = Playlist
                                .Where(x => !x.IsCancelled && (x.State == PlaybackState.Queued || x.State == PlaybackState.Preloaded))
                                .OrderBy(x => x.EventStart)
                                .Take(2)
                                .ToList();
                        }

                        if (upcoming.Count > 0)
                        {
                            string epgString = string.Join("  •  ", upcoming.Select(x => $"NEXT: {x.EventStart:hh:mm tt} {x.Title}"));
                            WebClient.SetTitleText(Settings.RundownOverlayGuid, epgString);
                            WebClient.TriggerOverlay(Settings.RundownOverlayChannel, Settings.RundownOverlayGuid, true);
                            _isRundownOverlayOn = true;
                            _rundownOverlayOffTime = now.AddSeconds(Settings.RundownOverlayDurationSeconds);
                            SystemLog?.Invoke($"[OVERLAY] Rundown EPG display: '{epgString}' ({Settings.RundownOverlayDurationSeconds}s).");
                        }
                    }
                }
            }
        }

        public bool SaveSchedule(string xmlPath)
        {
            // Re-entrant for a thread that already holds _saveLock, such as a mode switch or an
            // auto-save task.
            lock (_saveLock)
            {
                try
                {
                    string? directory = Path.GetDirectoryName(xmlPath);
                    if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                        Directory.CreateDirectory(directory);

                    XmlDocument doc = new XmlDocument();
                    XmlElement root = doc.CreateElement("vMixSchedule");
                    doc.AppendChild(root);

                    lock (_playlistLock)
                    {
                        foreach (vMixEvent ev in Playlist)
                        {
                            // The XML is built while the playlist lock is held, but the file is
                            // written after it is released, so disk I/O does not block playout.
                            root.AppendChild(ev.ToXMLNode(doc));
                        }
                    }

                    // For "schedule.xml" the new content goes to "schedule.xml.tmp" and the
                    // previous file is copied to "schedule.xml.bak". The target is then replaced
                    // by a fully written file, not truncated in place.
                    string tempPath = xmlPath + ".tmp";
                    string backupPath = xmlPath + ".bak";

                    doc.Save(tempPath);

                    if (File.Exists(xmlPath))
                        File.Copy(xmlPath, backupPath, true);

                    // The move overwrites the target. If any step throws, the failure is logged
                    // and false is returned, and the .tmp file may be left behind.
                    File.Move(tempPath, xmlPath, true);
                    return true;
                }
                catch (Exception ex)
                {
                    SystemLog?.Invoke($"Failed to save schedule '{xmlPath}': {ex.Message}");
                    return false;
                }
            }
        }

        private void AutoSaveSchedule()
        {
            // Demo mode never writes schedules automatically, so editing a preview rundown leaves
            // the saved file unchanged.
            if (IsSafeMode)
                return;

            // The mode and path are fixed before queuing. A mode switch before the save runs has
            // already saved this mode's schedule and loaded the other, so the save is dropped.
            var mode = Settings.Mode;
            string targetPath = AppSettings.GetSchedulePath(mode);
            // The save runs on the thread pool under _saveLock, and SaveSchedule takes the same
            // lock again on that thread without blocking.
            ThreadPool.QueueUserWorkItem(_ => { lock (_saveLock) if (Settings.Mode == mode) SaveSchedule(targetPath); });
        }
    }
}
