/*
 * Handles the main window's toolbar and side-panel actions for schedule playout: saving and
 * opening schedule files, clearing and shuffling the rundown, switching between the Linear, 24/7
 * and AutoMix modes, and moving an AutoMix playlist into another mode. Nearly every action calls
 * the shared `_engine` and then updates labels, the grid or the mode-specific panels. Engine
 * events may arrive on worker threads, so their handlers send themselves back to the UI thread
 * before touching controls. `UpdateModeUI` is the one place that restyles the window for a mode,
 * and several dialogs call it again after they close. `_isUpdatingUi` and `_isSwitchingMode` are
 * flags shared with the rest of the form; they stop checkbox echoes and overlapping mode switches.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Linq;
using System.Windows.Forms;

namespace Schedulr
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Builds the one-line rundown summary from the engine playlist. Callers that already hold
        /// the snapshot or the filtered scope can pass them in, which avoids a second copy and a
        /// second filter pass. The wording depends on the current mode: 24/7 shows the show count
        /// and the fallback input, while the other modes add up a runtime.
        /// </summary>
        private void UpdateRundownSummary(System.Collections.Generic.List<vMixEvent>? preloadedSnapshot = null, System.Collections.Generic.List<vMixEvent>? preloadedScope = null)
        {
            var snapshot = preloadedSnapshot ?? _engine.GetPlaylistSnapshot();
            bool filterByDate = playoutCalendar.FilterBySelectedDate;
            DateTime targetDay = playoutCalendar.SelectedDate.Date;
            
            // A supplied scope is used as given, even when the calendar date filter is on. Without
            // one, the date filter keeps only events whose start falls on the selected calendar
            // day.
            var scopeEvents = preloadedScope ?? (filterByDate 
                ? snapshot.Where(e => e.EventStart.Date == targetDay).ToList() 
                : snapshot);

            // When the date filter is on, the summary starts with the abbreviated month and the
            // two-digit day, so the counts read as being for that day only.
            string prefix = filterByDate ? $"{targetDay:MMM dd} • " : "";

            if (_engine.CurrentMode == PlayoutMode.Channel247)
            {
                // 24/7 mode reports no runtime, because its time outside the scheduled shows is
                // filled by the fallback input.
                string fallbackFile = string.IsNullOrEmpty(_engine.Settings.FallbackInputName)
                    ? "(None Selected)"
                    : _engine.Settings.FallbackInputName;
                lblRundownSummary.Text = $"{prefix}{scopeEvents.Count} Shows • Fallback: {fallbackFile}";
            }
            else if (_engine.CurrentMode == PlayoutMode.AutoMix)
            {
                TimeSpan dur = TimeSpan.Zero;
                foreach (var ev in scopeEvents)
                {
                    // Events without a duration add nothing. For example, items of 30 and 45
                    // minutes plus one unknown-length item give `dur` = 01:15:00, so the runtime
                    // shown is a lower bound.
                    if (ev.HasDuration) dur += ev.EventDuration;
                }
                lblRundownSummary.Text = $"{prefix}AutoMix: {scopeEvents.Count} Items • {_settings.AutoMixMood} • {FormatDuration(dur)}";
            }
            else
            {
                TimeSpan dur = TimeSpan.Zero;
                foreach (var ev in scopeEvents)
                {
                    if (ev.HasDuration) dur += ev.EventDuration;
                }
                lblRundownSummary.Text = $"{prefix}{scopeEvents.Count} Items • Runtime: {FormatDuration(dur)}";
            }
        }

        private void btnQuickSave_Click(object? sender, EventArgs e)
        {
            // Saves to the fixed schedule path for the current mode, so each mode keeps its own
            // file. Nothing here catches a failed save, so an exception leaves the status label
            // unchanged.
            string path = AppSettings.GetSchedulePath(_engine.CurrentMode);
            _engine.SaveSchedule(path);
            lblLastAction.Text = $"[Saved] Schedule saved at {DateTime.Now:HH:mm:ss}";
            MessageBox.Show("Schedule saved successfully!", "Saved", MessageBoxButtons.OK, MessageBoxIcon.Information);
            // Refreshes the summary after saving so it matches the engine's current playlist.
            UpdateRundownSummary();
        }

        private void btnClearRundown_Click(object? sender, EventArgs e)
        {
            if (MessageBox.Show("Are you sure you want to clear the rundown playlist and create a new schedule?",
                "New / Clear Playlist", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
            {
                // The playlist is cleared only after the user confirms. `RefreshGrid` then shows
                // the empty rundown.
                _engine.ClearPlaylist();
                RefreshGrid();
            }
        }

        private void btnSaveAs_Click(object? sender, EventArgs e)
        {
            // The default file name carries today's date as year, month and day digits. Unlike
            // quick save, this path changes neither the status label nor the summary.
            using var sfd = new SaveFileDialog
            {
                Title = "Save Schedule XML",
                Filter = "XML File|*.xml",
                FileName = $"Schedule_{DateTime.Now:yyyyMMdd}"
            };
            if (sfd.ShowDialog() == DialogResult.OK)
            {
                _engine.SaveSchedule(sfd.FileName);
                MessageBox.Show("Schedule saved successfully!", "Saved", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        private void btnShuffleRundown_Click(object? sender, EventArgs e)
        {
            // This check counts the whole playlist, not just queued items. A list of finished
            // items can therefore pass it, and the engine decides which items actually move.
            if (_engine.GetPlaylistCount() <= 1)
            {
                MessageBox.Show("Need at least 2 items to shuffle the rundown.", "Shuffle Rundown", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            if (MessageBox.Show("Randomize the order of all upcoming (queued) items in the rundown?\n\nNote: Finished items and any item currently ON AIR will remain untouched.",
                "Shuffle Upcoming Rundown", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
            {
                _engine.ShuffleQueuedPlaylist();
            }
        }

        /// <summary>
        /// An `async void` handler has no caller to receive its exceptions, so the outer `try`
        /// catches both dialog errors and load errors. The load runs on the thread pool, which
        /// keeps the window responsive while the marquee bar spins.
        /// </summary>
        private async void btnOpen_Click(object? sender, EventArgs e)
        {
            try
            {
                using var ofd = new OpenFileDialog
                {
                    Title = "Open Schedule XML",
                    Filter = "XML File|*.xml|All Files|*.*"
                };
                if (ofd.ShowDialog() == DialogResult.OK)
                {
                    string xmlPath = ofd.FileName;
                    pbStatusBusy.Style = ProgressBarStyle.Marquee;
                    pbStatusBusy.Visible = true;
                    lblLastAction.Text = "Loading schedule " + Path.GetFileName(xmlPath) + "...";
                    try
                    {
                        // `await` rethrows any load failure here. The `finally` block resets the
                        // progress bar first, and the outer `catch` then shows the message.
                        await Task.Run(() => _engine.LoadSchedule(xmlPath));
                    }
                    finally
                    {
                        // The form may be closed while the load is awaited, so controls are
                        // touched only if it still exists.
                        if (!IsDisposed)
                        {
                            pbStatusBusy.Visible = false;
                            pbStatusBusy.Style = ProgressBarStyle.Blocks;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (!IsDisposed)
                {
                    MessageBox.Show("Error opening schedule: " + ex.Message, "Load Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        private void btnSettings_Click(object? sender, EventArgs e)
        {
            using var dlg = new SettingsDialog(_engine);
            dlg.ShowDialog(this);
        }

        private void btnAbout_Click(object? sender, EventArgs e)
        {
            // After the About dialog closes, the safe-mode visuals are re-applied from the
            // engine's current flag, so any change made while the dialog was open shows up.
            using var dlg = new AboutDialog(_engine.License);
            dlg.ShowDialog(this);
            UpdateSafeModeVisuals(_engine.IsSafeMode);
        }

        private void btnCatchUp_Click(object? sender, EventArgs e)
        {
            // The flag is set before the engine call so that the grid updates triggered by the
            // catch-up scroll to the live item.
            _scrollToLivePending = true;
            _engine.RecoverAndCatchUp(true);
        }

        private void chkWindowsStartup_CheckedChanged(object? sender, EventArgs e)
        {
            // Skips the change when the checkbox is being set in code while the UI loads, so
            // loading settings does not write them straight back.
            if (_isUpdatingUi) return;
            _settings.SetWindowsStartup(chkWindowsStartup.Checked);
        }

        private void chkAutoLaunchvMix_CheckedChanged(object? sender, EventArgs e)
        {
            if (_isUpdatingUi) return;
            _settings.AutoLaunchvMix = chkAutoLaunchvMix.Checked;
            _settings.Save();
        }

        private void chkWatchdog_CheckedChanged(object? sender, EventArgs e)
        {
            if (_isUpdatingUi) return;
            _settings.WatchdogEnabled = chkWatchdog.Checked;
            _settings.Save();
        }

        /// <summary>
        /// Mode changes can be raised off the UI thread. `SafeBeginInvoke` posts the same call to
        /// the UI thread, which then does the work on re-entry.
        /// </summary>
        private void Engine_ModeChanged(PlayoutMode mode)
        {
            if (InvokeRequired)
            {
                SafeBeginInvoke(() => Engine_ModeChanged(mode));
                return;
            }
            UpdateModeUI(mode);
            
            // Sets the pending flag and then scrolls at once, so the grid rebuilt by
            // `UpdateModeUI` jumps to the live item.
            _scrollToLivePending = true;
            ScrollToLiveItem();
        }

        private void UpdateModeUI(PlayoutMode mode)
        {
            // Layout is suspended while the many control changes below are made, and it is resumed
            // in `finally` so that an exception cannot leave it suspended.
            SuspendLayout();
            try
            {
                bool isLinear = mode == PlayoutMode.LinearPlaylist;
                bool is247 = mode == PlayoutMode.Channel247;
                bool isAutoMix = mode == PlayoutMode.AutoMix;

                // The active mode's button is filled with the blue accent and white text. The
                // other two buttons fall back to the card colour and the secondary text colour.
                btnModeLinear.BackColor = isLinear ? BroadcastTheme.AccentBlue : BroadcastTheme.BgCard;
                btnModeLinear.ForeColor = isLinear ? Color.White : BroadcastTheme.TextSecondary;

                btnMode247.BackColor = is247 ? BroadcastTheme.AccentBlue : BroadcastTheme.BgCard;
                btnMode247.ForeColor = is247 ? Color.White : BroadcastTheme.TextSecondary;

                btnModeAutoMix.BackColor = isAutoMix ? BroadcastTheme.AccentBlue : BroadcastTheme.BgCard;
                btnModeAutoMix.ForeColor = isAutoMix ? Color.White : BroadcastTheme.TextSecondary;

                btnChannelSettings.Visible = is247;
                btnTransferToLinearToolbar.Visible = isAutoMix;

                if (is247)
                {
                    gbMediaActions.CardTitle = "24/7 Channel Actions";
                    gbMediaActions.RightBadgeText = "24/7";
                    gbMediaActions.RightBadgeForeColor = BroadcastTheme.AccentAmber;
                    lblRundownCardTitle.Text = "24/7 Station Clock";
                }
                else if (isAutoMix)
                {
                    gbMediaActions.CardTitle = "AutoMix Curator";
                    gbMediaActions.RightBadgeText = "MIX";
                    gbMediaActions.RightBadgeForeColor = BroadcastTheme.AccentViolet;
                    lblRundownCardTitle.Text = "AutoMix Harmonized Queue";
                }
                else
                {
                    gbMediaActions.CardTitle = "Add / Manage Items";
                    gbMediaActions.RightBadgeText = "LINEAR";
                    gbMediaActions.RightBadgeForeColor = BroadcastTheme.AccentCyan;
                    lblRundownCardTitle.Text = "Linear Rundown Queue";
                }

                pnlLinearActions.Visible = isLinear;
                pnl247Actions.Visible = is247;
                pnlAutoMixActions.Visible = isAutoMix;

                // The 24/7 fallback label is refreshed in every mode, so it is already current
                // when the 24/7 panel becomes visible.
                string fallbackFile = string.IsNullOrEmpty(_engine.Settings.FallbackInputName)
                    ? "Not Configured (Click 24/7 Setup)"
                    : _engine.Settings.FallbackInputName;
                lblFallbackInfo247.Text = "Fallback: " + fallbackFile + "\nPlays continuously outside scheduled shows.";

                if (is247)
                {
                    lblModeDescription.Text = "24/7 Time-Slot Channel (Music Fallback + Scheduled Shows)";
                }
                else if (isAutoMix)
                {
                    lblModeDescription.Text = "AutoMix Studio (Daypart Moods & BPM Harmonizer)";
                }
                else
                {
                    lblModeDescription.Text = "Continuous Gapless Linear Playlist Rundown";
                }

                // This AutoMix side summary is rebuilt on every call. It reflects mood or
                // harmonize settings changed in AutoMix Studio once that dialog calls this method
                // again.
                lblAutoMixSummarySide.Text = $"Mood: {_settings.AutoMixMood} | Harmonize: {(_settings.AutoMixSmoothBpm ? "ON" : "OFF")}\nTransfer to Linear to edit or broadcast.";

                // The grid headings change with the mode: "Air Time" and "Show Title" for 24/7,
                // and a harmonized title heading for AutoMix.
                colTime.Text = is247 ? "Air Time" : "Start Time";
                colTitle.Text = is247 ? "Show Title" : isAutoMix ? "Harmonized Title" : "Media Title";

                // The grid is rebuilt while layout is still suspended, so its new contents are
                // laid out together with the restyled panels.
                RefreshGrid();
            }
            finally
            {
                ResumeLayout(true);
            }
        }

        private async Task SwitchModeUiAsync(PlayoutMode targetMode)
        {
            // Ignores a request for the mode that is already active, and any request made while a
            // switch is still running. This stops double clicks from starting overlapping
            // switches.
            if (_isSwitchingMode || _engine.CurrentMode == targetMode) return;
            _isSwitchingMode = true;
            UseWaitCursor = true;
            lblLastAction.Text = $"Switching workspace to {targetMode}...";

            try
            {
                // The wait cursor and the flag are reset in `finally`. Nothing here catches an
                // exception, so a failed switch surfaces through the `async void` click handler.
                await _engine.SwitchModeAsync(targetMode);
            }
            finally
            {
                _isSwitchingMode = false;
                if (!IsDisposed) UseWaitCursor = false;
            }
        }

        private async void btnModeLinear_Click(object? sender, EventArgs e) => await SwitchModeUiAsync(PlayoutMode.LinearPlaylist);
        private async void btnMode247_Click(object? sender, EventArgs e) => await SwitchModeUiAsync(PlayoutMode.Channel247);
        private async void btnModeAutoMix_Click(object? sender, EventArgs e) => await SwitchModeUiAsync(PlayoutMode.AutoMix);

        private void btnOpenAutoMixStudio_Click(object? sender, EventArgs e)
        {
            // This and `btnGenerateMixSide_Click` open the same studio dialog for the selected
            // calendar date. Afterwards they re-run `UpdateModeUI` so the side summary and the
            // grid show any newly generated mix.
            using var dlg = new AutoMixStudioDialog(_engine, playoutCalendar.SelectedDate);
            dlg.ShowDialog(this);
            UpdateModeUI(_engine.CurrentMode);
        }

        private void btnGenerateMixSide_Click(object? sender, EventArgs e)
        {
            using var dlg = new AutoMixStudioDialog(_engine, playoutCalendar.SelectedDate);
            dlg.ShowDialog(this);
            UpdateModeUI(_engine.CurrentMode);
        }

        private async void btnTransferToLinearToolbar_Click(object? sender, EventArgs e)
        {
            await TransferAutoMixToLinearAsync();
        }

        private async void btnTransferLinearSide_Click(object? sender, EventArgs e)
        {
            await TransferAutoMixToLinearAsync();
        }

        private async Task TransferAutoMixToLinearAsync()
        {
            // The snapshot is taken before the mode switch, so it holds the playlist of the mode
            // active at click time. The method is meant for the AutoMix playlist, but it does not
            // check the current mode.
            var itemsToTransfer = _engine.GetPlaylistSnapshot();
            if (itemsToTransfer.Count == 0)
            {
                MessageBox.Show("AutoMix playlist is currently empty. Generate a mix in AutoMix Studio first.", "AutoMix Empty", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            var confirm = MessageBox.Show($"Transfer {itemsToTransfer.Count} items from AutoMix to the Linear Playlist for broadcasting and manual editing?\n\nThis will switch your mode to Linear Playlist.", "Confirm Transfer to Linear", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (confirm != DialogResult.Yes) return;

            // The mode is switched before the items are added, so `AddEventsRange` puts them into
            // the Linear playlist.
            await _engine.SwitchModeAsync(PlayoutMode.LinearPlaylist);

            // Enqueue on a background thread
            await Task.Run(() =>
            {
                // Lays the items out back to back, starting five seconds from now. Each start is
                // the previous item's `EventEnd`. For example, items of 3 and 4 minutes starting
                // at T+5s give starts of T+0:05 and T+3:05. This relies on `EventEnd` following
                // the newly set `EventStart`.
                DateTime cursor = DateTime.Now.AddSeconds(5);
                foreach (var ev in itemsToTransfer)
                {
                    ev.EventStart = cursor;
                    ev.State = PlaybackState.Queued;
                    cursor = ev.EventEnd;
                }
                _engine.AddEventsRange(itemsToTransfer);
                // The result is saved at once to the Linear mode's own schedule path, so the
                // transfer is kept even without a manual save.
                _engine.SaveSchedule(AppSettings.GetSchedulePath(PlayoutMode.LinearPlaylist));
            });

            // The background step may finish after the window has closed, in which case no
            // confirmation is shown.
            if (IsDisposed) return;
            MessageBox.Show($"Successfully transferred {itemsToTransfer.Count} items to Linear Playlist Mode!\n\nYou can now reorder, edit transitions, and take shows live.", "Transfer Complete", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private async void btnTransfer247Side_Click(object? sender, EventArgs e)
        {
            // Unlike the Linear transfer, this keeps each item's existing start time as its 24/7
            // time slot. It only resets the items to queued before adding and saving them.
            var itemsToTransfer = _engine.GetPlaylistSnapshot();
            if (itemsToTransfer.Count == 0)
            {
                MessageBox.Show("AutoMix playlist is currently empty. Generate a mix in AutoMix Studio first.", "AutoMix Empty", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            var confirm = MessageBox.Show($"Transfer {itemsToTransfer.Count} items from AutoMix to the 24/7 Channel Schedule as time-slotted shows?\n\nThis will switch your mode to 24/7 Channel.", "Confirm Transfer to 24/7 Channel", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (confirm != DialogResult.Yes) return;

            await _engine.SwitchModeAsync(PlayoutMode.Channel247);

            // Enqueue on a background thread
            await Task.Run(() =>
            {
                foreach (var ev in itemsToTransfer)
                {
                    ev.State = PlaybackState.Queued;
                }
                _engine.AddEventsRange(itemsToTransfer);
                _engine.SaveSchedule(AppSettings.GetSchedulePath(PlayoutMode.Channel247));
            });

            if (IsDisposed) return;
            MessageBox.Show($"Successfully transferred {itemsToTransfer.Count} items to 24/7 Channel Mode!", "Transfer Complete", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private void btnChannelSettings_Click(object? sender, EventArgs e)
        {
            using var dlg = new ChannelAutomationDialog(_engine);
            dlg.ShowDialog(this);
            // Channel settings can change the fallback input, so the mode UI labels and the on-air
            // fallback display are both refreshed.
            UpdateModeUI(_engine.CurrentMode);
            UpdateChannelModeVisuals(_engine.IsInFallbackMode);
        }

        private void btnScheduleShow247_Click(object? sender, EventArgs e)
        {
            // This handler and `btnSchedLive247_Click` open the same dialog with the "live" kind
            // for the selected date. An event is added only when the dialog returns OK together
            // with a result.
            using var dlg = new ScheduleShowDialog(_engine, "live", playoutCalendar.SelectedDate);
            if (dlg.ShowDialog(this) == DialogResult.OK && dlg.ResultEvent != null)
            {
                _engine.AddEvent(dlg.ResultEvent);
            }
        }

        private void btnSchedLive247_Click(object? sender, EventArgs e)
        {
            using var dlg = new ScheduleShowDialog(_engine, "live", playoutCalendar.SelectedDate);
            if (dlg.ShowDialog(this) == DialogResult.OK && dlg.ResultEvent != null)
            {
                _engine.AddEvent(dlg.ResultEvent);
            }
        }

        private void btnSchedVideo247_Click(object? sender, EventArgs e)
        {
            // Same flow as the live version, but the dialog opens with the "video" kind.
            using var dlg = new ScheduleShowDialog(_engine, "video", playoutCalendar.SelectedDate);
            if (dlg.ShowDialog(this) == DialogResult.OK && dlg.ResultEvent != null)
            {
                _engine.AddEvent(dlg.ResultEvent);
            }
        }

        private void Engine_FallbackModeChanged(bool inFallback)
        {
            // Sends the call to the UI thread in the same way as `Engine_ModeChanged`, because
            // fallback changes can come from the engine's worker threads.
            if (InvokeRequired)
            {
                SafeBeginInvoke(() => Engine_FallbackModeChanged(inFallback));
                return;
            }
            UpdateChannelModeVisuals(inFallback);
        }

        /// <summary>
        /// In fallback the on-air card shows a "MUSIC" badge, the fallback input name and
        /// "CONTINUOUS" with an empty progress bar. Out of fallback it restores the "ON AIR"
        /// styling, but it resets the title and timer only when nothing is on air; otherwise those
        /// labels are left unchanged.
        /// </summary>
        private void UpdateChannelModeVisuals(bool inFallback)
        {
            if (inFallback)
            {
                lblOnAirBadge.Text = "MUSIC";
                lblOnAirBadge.BackColor = BroadcastTheme.SafeModeBg;
                lblOnAirBadge.ForeColor = BroadcastTheme.SafeModeFg;

                string fallbackFile = string.IsNullOrEmpty(_engine.Settings.FallbackInputName) ? "Not Configured" : _engine.Settings.FallbackInputName;
                lblOnAirTitle.Text = "24/7 Music Fallback: " + fallbackFile;
                lblOnAirRemaining.Text = "CONTINUOUS";
                lblOnAirRemaining.ForeColor = BroadcastTheme.AccentAmber;
                pbOnAirProgress.Value = 0;
            }
            else
            {
                lblOnAirBadge.Text = "ON AIR";
                lblOnAirBadge.BackColor = BroadcastTheme.AccentRed;
                lblOnAirBadge.ForeColor = Color.FromArgb(24, 24, 27);
                lblOnAirRemaining.ForeColor = BroadcastTheme.LiveGreenFg;

                if (_engine.CurrentlyOnAir == null)
                {
                    lblOnAirTitle.Text = "No Media On Air";
                    lblOnAirRemaining.Text = "00:00:00";
                    pbOnAirProgress.Value = 0;
                }
            }
        }

        /// <summary>
        /// Suggests a start time for a new item. It uses the end of the latest-ending event that
        /// starts on the selected day. If there is none and the date filter is off, it uses the end
        /// of the playlist's last item. Otherwise a future day gives 06:00 on that day, and today
        /// or a past day gives now plus five seconds.
        /// </summary>
        private DateTime GetNextScheduledStartTime()
        {
            DateTime targetDay = playoutCalendar.SelectedDate.Date;
            var snapshot = _engine.GetPlaylistSnapshot();

            // Sorting by end time and taking the last item gives the event that finishes latest,
            // not the one that starts latest. Its end can fall on the following day.
            var lastOnDay = snapshot
                .Where(x => x.EventStart.Date == targetDay)
                .OrderBy(x => x.EventEnd)
                .LastOrDefault();

            if (lastOnDay != null)
            {
                return lastOnDay.EventEnd;
            }

            if (!playoutCalendar.FilterBySelectedDate && snapshot.Count > 0)
            {
                // Here "last" means last in playlist order, not the latest end time.
                return snapshot[snapshot.Count - 1].EventEnd;
            }

            return targetDay > DateTime.Today ? targetDay.AddHours(6) : DateTime.Now.AddSeconds(5);
        }

        protected override void Dispose(bool disposing)
        {
            // `components` holds the designer-created components, which are disposed only on an
            // explicit dispose and not during finalization.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
