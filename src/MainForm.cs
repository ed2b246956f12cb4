/*
 * Drives the rundown grid, the event inspector, media import and the transport buttons for the
 * main window. `RefreshGrid` takes a snapshot of the engine's playlist and filters it by the
 * calendar day into `_virtualEvents`, which backs the virtual list through
 * `lvRundown_RetrieveVirtualItem`. Selection maps list indices back to events in that filtered
 * list. Inspector handlers either write straight into `_selectedEvent` and redraw one row, or pass
 * the change to the engine. `_isUpdatingUi` is raised whenever code sets controls itself, so their
 * change handlers return early instead of writing values back. Imports analyse files on a worker
 * thread, chain each clip's start to the previous clip's end, and hand the results to the engine
 * in one call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Drawing;
using MediaInfoLib;
using vMixElite;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace Schedulr
{
    /// <summary>
    /// Main control window of the vMix broadcast coordinator.
    /// Implements a virtual list view rendering in-place on item triggers to prevent flickering.
    /// </summary>
    public partial class MainForm : Form
    {
        // Grid refresh, virtualization & live highlight

        private void RefreshGrid()
        {
            // Selection is captured as event objects rather than indices, because filtering or
            // reordering shifts indices; the same events are re-selected after the rebuild below.
            var selectedEvents = new HashSet<vMixEvent>();
            foreach (int idx in lvRundown.SelectedIndices)
            {
                if (idx >= 0 && idx < _virtualEvents.Count)
                    selectedEvents.Add(_virtualEvents[idx]);
            }

            // When the list has no selection but the inspector still holds an event, that event is
            // carried over so the inspector selection survives the refresh.
            if (selectedEvents.Count == 0 && _selectedEvent != null)
                selectedEvents.Add(_selectedEvent);

            int topIndex = -1;
            // Any exception from reading `TopItem` is swallowed and leaves -1, which means the
            // scroll position is not restored.
            try { topIndex = lvRundown.TopItem?.Index ?? -1; } catch { }

            // The snapshot is read once, so the calendar, timeline, counts and summary below all
            // describe the same playlist state.
            var masterEvents = _engine.GetPlaylistSnapshot();
            var onAir = _engine.CurrentlyOnAir;

            // The calendar is given the date part of every event start, so each day with at least
            // one event can be marked.
            playoutCalendar.SetScheduledDates(masterEvents.Select(ev => ev.EventStart.Date));

            bool filterByDay = playoutCalendar.FilterBySelectedDate;
            var targetDay = playoutCalendar.SelectedDate.Date;
            // Any mode other than `Channel247` or `AutoMix` falls through to the "Linear" label.
            string modeStr = _engine.CurrentMode switch { PlayoutMode.Channel247 => "24/7", PlayoutMode.AutoMix => "AutoMix", _ => "Linear" };
            lblCalendarHeading.Text = targetDay.ToString("MMMM yyyy");
            // The badge shows "Today" for the current date, otherwise the month abbreviation and
            // day, followed by the mode label.
            lblModePillBadge.Text = $"{(targetDay == DateTime.Today ? "Today" : targetDay.ToString("MMM dd"))} • {modeStr}";

            // Without day filtering, `_virtualEvents` is the snapshot list itself rather than a
            // filtered copy.
            _virtualEvents = filterByDay
                ? masterEvents.Where(ev => ev.EventStart.Date == targetDay).ToList()
                : masterEvents;

            // A selected event that the day filter hides is dropped, so the inspector never edits
            // a row that is not in the list; after this line `_selectedEvent` is either null or
            // present in `_virtualEvents`.
            if (_selectedEvent != null && !_virtualEvents.Contains(_selectedEvent))
                _selectedEvent = null;

            // The timeline receives the full master list, not the filtered one, along with the
            // possibly cleared selection.
            scheduleTimeline.SetScheduleData(targetDay, masterEvents, onAir, _selectedEvent);

            // While this flag is up, the `SelectedIndexChanged` events raised by the Clear and Add
            // calls below return early instead of overwriting `_selectedEvent` or clearing the
            // inspector.
            _isUpdatingUi = true;
            lvRundown.BeginUpdate();
            try
            {
                // The list is resized before selection is restored, so every index re-added in the
                // loop lies within the new size.
                lvRundown.VirtualListSize = _virtualEvents.Count;
                lvRundown.SelectedIndices.Clear();
                // Each row is re-selected when its event was in the captured set; the hash set
                // keeps each check cheap.
                for (int i = 0; i < _virtualEvents.Count; i++)
                {
                    if (selectedEvents.Contains(_virtualEvents[i]))
                        lvRundown.SelectedIndices.Add(i);
                }

                // The old top index is restored by position, so after a filter change it may now
                // show a different event; an index past the new count is ignored.
                if (topIndex >= 0 && topIndex < _virtualEvents.Count)
                {
                    try { lvRundown.TopItem = lvRundown.Items[topIndex]; } catch { }
                }
            }
            finally
            {
                lvRundown.EndUpdate();
                _isUpdatingUi = false;
            }

            if (_followLiveItem)
            {
                // A null on-air item never counts as a change, and the comparison is by reference
                // against the last item scrolled to.
                bool onAirChanged = onAir != null && !ReferenceEquals(onAir, _lastScrolledLiveItem);
                if (_scrollToLivePending || onAirChanged)
                {
                    // The pending flag is cleared and the live item remembered before scrolling,
                    // so the next refresh does not scroll again unless the on-air item changes.
                    _scrollToLivePending = false;
                    _lastScrolledLiveItem = onAir;
                    ScrollToLiveItem();
                }
            }

            if (_selectedEvent != null)
            {
                int idx = _virtualEvents.IndexOf(_selectedEvent);
                // The badge is the 1-based position in the filtered list with two digits, for
                // example index 6 shows "#07".
                pnlEventDetails.RightBadgeText = idx >= 0 ? $"#{idx + 1:D2}" : "--";
                LoadEventDetails(_selectedEvent);
            }
            else
            {
                ResetInspectorFields();
            }

            FitRundownColumns();
            // The row count can stay the same while row contents change, so the visible rows are
            // repainted explicitly.
            lvRundown.Invalidate();

            // With filtering on, the label reads for example "12 of 40 Total Items", the first
            // count being the filtered rows and the second the whole playlist.
            lblTotalCount.Text = filterByDay
                ? $"Showing {targetDay:MMM dd}: {_virtualEvents.Count} of {masterEvents.Count} Total Items"
                : $"Total Items: {masterEvents.Count}";
            UpdateRundownSummary(masterEvents, _virtualEvents);
        }

        private void lvRundown_RetrieveVirtualItem(object? sender, RetrieveVirtualItemEventArgs e)
        {
            // The handler must always supply an item, so a request outside the filtered list gets
            // a row of eight empty cells, one per column.
            if (e.ItemIndex < 0 || e.ItemIndex >= _virtualEvents.Count)
            {
                e.Item = new ListViewItem(new[] { "", "", "", "", "", "", "", "" });
                return;
            }

            var ev = _virtualEvents[e.ItemIndex];
            // Status is computed on each request against the current on-air item, so any redraw
            // picks up the live state without rebuilding the list.
            string statusStr = GetEventStatusText(ev, _engine.CurrentlyOnAir);
            string transStr = GetTransitionDesc(ev);

            // The cells are: 1-based row number, status, start time, title, duration, transition,
            // event type and path, in that order.
            e.Item = new ListViewItem(new[]
            {
                (e.ItemIndex + 1).ToString("D2"),
                statusStr,
                ev.EventStart.ToString("HH:mm:ss"),
                ev.Title,
                FormatDuration(ev.EventDuration),
                transStr,
                ev.EventTypeString(),
                ev.EventPath
            })
            {
                // The event is kept on the item so code reading list items can reach the
                // underlying object.
                Tag = ev
            };
        }

        /// <summary>
        /// Redraws a single virtual row in-place (no scroll position change).
        /// </summary>
        private void UpdateEventRowInPlace(vMixEvent ev)
        {
            // The row is found in the filtered list; an event that is not currently shown skips
            // the redraw but still refreshes the summary and timeline.
            int index = _virtualEvents.IndexOf(ev);
            if (index >= 0 && index < lvRundown.VirtualListSize)
            {
                // Only the one row is redrawn, which leaves the scroll position and list size
                // untouched; if that call fails, the whole list is invalidated instead.
                try { lvRundown.RedrawItems(index, index, false); }
                catch { lvRundown.Invalidate(); }
            }

            // A fresh snapshot is taken so the summary and timeline reflect the edit just made.
            var masterEvents = _engine.GetPlaylistSnapshot();
            UpdateRundownSummary(masterEvents, _virtualEvents);
            scheduleTimeline.SetScheduleData(playoutCalendar.SelectedDate, masterEvents, _engine.CurrentlyOnAir, _selectedEvent);
        }

        // Inspector reset, selection & loading

        private void ResetInspectorFields()
        {
            pnlEventDetails.RightBadgeText = "--";
            // The guard stops the text and checkbox change handlers from writing these cleared
            // values into an event; the transition combo and time box are left as they were.
            _isUpdatingUi = true;
            try
            {
                tbEventTitle.Text = "";
                tbStartTime.Text = "";
                tbDuration.Text = "";
                rtbFileInfo.Text = "";
                tbCustomTransition.Visible = false;
                cbLooping.Checked = false;
                btnApplyToSelected.Enabled = false;
            }
            finally
            {
                _isUpdatingUi = false;
            }
        }

        private void lvRundown_SelectedIndexChanged(object? sender, EventArgs e)
        {
            // Selection changes made by `RefreshGrid` while it restores selection are ignored
            // here.
            if (_isUpdatingUi) return;

            if (lvRundown.SelectedIndices.Count > 0)
            {
                // With several rows selected, the first entry in `SelectedIndices` drives the
                // inspector.
                int idx = lvRundown.SelectedIndices[0];
                if (idx >= 0 && idx < _virtualEvents.Count)
                {
                    _selectedEvent = _virtualEvents[idx];
                    pnlEventDetails.RightBadgeText = $"#{idx + 1:D2}";
                    LoadEventDetails(_selectedEvent);
                    scheduleTimeline.UpdateSelectedEvent(_selectedEvent);
                    return;
                }
            }

            // No selection, or an index outside the filtered list, clears the inspector and the
            // timeline highlight.
            _selectedEvent = null;
            ResetInspectorFields();
            scheduleTimeline.UpdateSelectedEvent(null);
        }

        private void LoadEventDetails(vMixEvent ev)
        {
            if (ev == null) return;

            // The guard keeps the inspector's change handlers from writing the loaded values back
            // into the event and redrawing it.
            _isUpdatingUi = true;
            try
            {
                btnApplyToSelected.Enabled = true;
                tbEventTitle.Text = ev.Title;
                tbStartTime.Text = ev.EventStart.ToString("HH:mm:ss");
                tbDuration.Text = FormatDuration(ev.EventDuration);

                if (ev.EventTransition == vmTransitionType.custom)
                {
                    // A custom transition is shown by selecting the "Custom..." entry and putting
                    // the stored name in the visible text box.
                    cbTransition.SelectedItem = "Custom...";
                    tbCustomTransition.Text = ev.CustomTransitionName;
                    tbCustomTransition.Visible = true;
                }
                else
                {
                    cbTransition.SelectedItem = vMixEvent.TransitionTypeString(ev.EventTransition, "");
                    tbCustomTransition.Visible = false;
                }

                // Setting a `NumericUpDown` value outside its range throws, so the stored time is
                // clamped for display; for example, a value above the control's `Maximum` shows as
                // `Maximum`, while the event keeps its own value.
                nudTransitionTime.Value = Math.Clamp(ev.EventTransitionTime, (int)nudTransitionTime.Minimum, (int)nudTransitionTime.Maximum);
                // A cut has no duration, so the time box is disabled for it.
                nudTransitionTime.Enabled = ev.EventTransition != vmTransitionType.cut;

                cbLooping.Checked = ev.EventLooping;
                rtbFileInfo.Text = ev.EventInfoText;
            }
            finally
            {
                _isUpdatingUi = false;
            }
        }

        private void cbTransition_SelectedIndexChanged(object? sender, EventArgs e)
        {
            if (_isUpdatingUi) return;

            // No combo selection is treated as "Cut".
            string selected = cbTransition.SelectedItem?.ToString() ?? "Cut";
            bool isCustom = selected == "Custom...";
            bool isCut = selected == "Cut";

            tbCustomTransition.Visible = isCustom;
            nudTransitionTime.Enabled = !isCut;

            // The change applies at once, only to the inspector's event; other selected rows
            // change only through the apply buttons.
            if (_selectedEvent != null)
            {
                ApplyCurrentTransitionToEvent(_selectedEvent);
                UpdateEventRowInPlace(_selectedEvent);
            }
        }

        private void nudTransitionTime_ValueChanged(object? sender, EventArgs e)
        {
            if (_isUpdatingUi) return;

            if (_selectedEvent != null)
            {
                // The raw box value is stored as-is; forcing 0 for a cut happens only in
                // `ApplyCurrentTransitionToEvent`.
                _selectedEvent.EventTransitionTime = (int)nudTransitionTime.Value;
                UpdateEventRowInPlace(_selectedEvent);
            }
        }

        private void tbCustomTransition_TextChanged(object? sender, EventArgs e)
        {
            if (_isUpdatingUi) return;

            // The name is stored only while the combo shows "Custom...", trimmed of surrounding
            // spaces.
            if (_selectedEvent != null &&
                cbTransition.SelectedItem?.ToString() == "Custom...")
            {
                _selectedEvent.CustomTransitionName = tbCustomTransition.Text.Trim();
                UpdateEventRowInPlace(_selectedEvent);
            }
        }

        private void ApplyCurrentTransitionToEvent(vMixEvent ev)
        {
            string selected = cbTransition.SelectedItem?.ToString() ?? "Cut";
            // "Custom..." maps to the custom type with the trimmed name; any other entry is parsed
            // by name and clears any previous custom name.
            if (selected == "Custom...")
            {
                ev.EventTransition = vmTransitionType.custom;
                ev.CustomTransitionName = tbCustomTransition.Text.Trim();
            }
            else
            {
                ev.EventTransition = vMixEvent.TransitionTypeFromString(selected);
                ev.CustomTransitionName = "";
            }

            // A cut always gets 0 ms here whatever the time box shows; other types take the box
            // value.
            ev.EventTransitionTime = ev.EventTransition == vmTransitionType.cut ? 0 : (int)nudTransitionTime.Value;
        }

        private void btnApplyToSelected_Click(object? sender, EventArgs e)
        {
            // Only the list selection counts here, unlike Delete, which falls back to the
            // inspector's event.
            if (lvRundown.SelectedIndices.Count == 0)
            {
                MessageBox.Show(
                    "Please select one or more items from the rundown list first.",
                    "No Selection",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // The type, time and name are worked out the same way as in
            // `ApplyCurrentTransitionToEvent`, but the engine applies them to every target.
            string selected = cbTransition.SelectedItem?.ToString() ?? "Cut";
            vmTransitionType type = selected == "Custom..."
                ? vmTransitionType.custom
                : vMixEvent.TransitionTypeFromString(selected);

            int time = type == vmTransitionType.cut ? 0 : (int)nudTransitionTime.Value;
            string customName = selected == "Custom..." ? tbCustomTransition.Text.Trim() : "";

            var targets = new List<vMixEvent>();
            // Indices are mapped to events in the filtered list, and any index outside it is
            // ignored.
            foreach (int idx in lvRundown.SelectedIndices)
            {
                if (idx >= 0 && idx < _virtualEvents.Count)
                    targets.Add(_virtualEvents[idx]);
            }

            _engine.ApplyTransitionToSelected(targets, type, time, customName);
        }

        private void btnApplyToAll_Click(object? sender, EventArgs e)
        {
            // The count is for the whole playlist, not just the day shown.
            int count = _engine.GetPlaylistCount();
            if (count == 0)
            {
                MessageBox.Show(
                    "The rundown is currently empty.",
                    "Empty Rundown",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            string selected = cbTransition.SelectedItem?.ToString() ?? "Cut";
            vmTransitionType type = selected == "Custom..."
                ? vmTransitionType.custom
                : vMixEvent.TransitionTypeFromString(selected);

            int time = type == vmTransitionType.cut ? 0 : (int)nudTransitionTime.Value;
            string customName = selected == "Custom..." ? tbCustomTransition.Text.Trim() : "";
            // The confirmation reads for example "Apply 'Fade' (1000ms) to ALL 12 items", using
            // the same display text as the grid's transition column source.
            string displayStr = vMixEvent.TransitionTypeString(type, customName);

            var result = MessageBox.Show(
                $"Apply '{displayStr}' ({time}ms) to ALL {count} items in the rundown?",
                "Apply Transition To All",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question);

            if (result == DialogResult.Yes)
            {
                _engine.ApplyTransitionToAll(type, time, customName);
            }
        }

        private (vmTransitionType Type, int Time, string CustomName) GetDefaultTransition()
        {
            // Imports use this default: with nothing selected it falls back to "Fade (Mix)", any
            // type other than cut gets a fixed 1000 ms, and no custom name is set.
            string selected = cbDefaultTransition.SelectedItem?.ToString() ?? "Fade (Mix)";
            vmTransitionType type = vMixEvent.TransitionTypeFromString(selected);
            int time = type == vmTransitionType.cut ? 0 : 1000;
            return (type, time, "");
        }

        /// <summary>
        /// An exception escaping an async void handler would be raised on the UI context, so it is
        /// caught here; the message is skipped if the form has already closed.
        /// </summary>
        private async void btnAddVideo_Click(object? sender, EventArgs e)
        {
            try
            {
                await AddVideosAsync(false);
            }
            catch (Exception ex)
            {
                if (!IsDisposed)
                    MessageBox.Show(
                        "Error adding videos: " + ex.Message,
                        "Import Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private async void btnAddShuffle_Click(object? sender, EventArgs e)
        {
            try
            {
                await AddVideosAsync(true);
            }
            catch (Exception ex)
            {
                if (!IsDisposed)
                    MessageBox.Show(
                        "Error adding videos: " + ex.Message,
                        "Import Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Selects media files and forwards the chosen file set to
        /// <see cref="ImportMediaFilesAsync"/> for background analysis and rundown insertion
        /// (shuffled or original order). Mirrors <see cref="btnAddAudio_Click"/>.
        /// </summary>
        private async Task AddVideosAsync(bool shuffle)
        {
            // This returns early while an import is running; `ImportMediaFilesAsync` checks the
            // same flag again.
            if (_isBusyImporting) return;

            using var ofd = new OpenFileDialog
            {
                Title = shuffle ? "Select Video Files to Shuffle & Add" : "Select Video Files",
                Filter = "Video Files|*.mp4;*.mkv;*.mov;*.avi;*.ts;*.m4v;*.wmv;*.mpg;*.mpeg;*.webm;*.flv|All Files|*.*",
                Multiselect = true
            };
            if (ofd.ShowDialog() == DialogResult.OK)
            {
                await ImportMediaFilesAsync(ofd.FileNames, false, shuffle);
            }
        }

        /// <summary>
        /// This follows the video path but passes the audio flag and never shuffles; the busy check
        /// sits before the try, so a second click during an import does nothing.
        /// </summary>
        private async void btnAddAudio_Click(object? sender, EventArgs e)
        {
            if (_isBusyImporting) return;

            try
            {
                using var ofd = new OpenFileDialog
                {
                    Title = "Select Audio Files",
                    Filter = "Audio Files|*.mp3;*.wav;*.aac;*.m4a;*.flac;*.ogg;*.wma|All Files|*.*",
                    Multiselect = true
                };
                if (ofd.ShowDialog() == DialogResult.OK)
                {
                    await ImportMediaFilesAsync(ofd.FileNames, true, false);
                }
            }
            catch (Exception ex)
            {
                if (!IsDisposed)
                    MessageBox.Show(
                        "Error adding audio: " + ex.Message,
                        "Import Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Analyzes selected media files on a background thread while reporting progress.
        /// Corrupt or unsupported files are skipped so one bad clip cannot break the sequence.
        /// </summary>
        private async Task ImportMediaFilesAsync(string[] selectedFiles, bool isAudio, bool shuffle)
        {
            // An empty selection, or an import already running, returns before any progress UI is
            // shown.
            if (selectedFiles.Length == 0 || _isBusyImporting) return;

            // The flag is raised before the first await and cleared in the finally block below, so
            // an exception cannot leave imports blocked.
            _isBusyImporting = true;
            var fileList = selectedFiles.ToList();

            // Fisher–Yates shuffle: walking from the last index down, each slot i swaps with a
            // random j in 0..i; with 3 files, slot 2 swaps with 0–2, then slot 1 with 0–1.
            if (shuffle && fileList.Count > 1)
            {
                var rnd = new Random();
                for (int i = fileList.Count - 1; i > 0; i--)
                {
                    int j = rnd.Next(i + 1);
                    (fileList[i], fileList[j]) = (fileList[j], fileList[i]);
                }
            }

            // The default transition reads a combo box, so it and the first start time are
            // captured here on the UI thread; the worker below uses only these captured values.
            var def = GetDefaultTransition();
            DateTime nextStart = GetNextScheduledStartTime();

            pbStatusBusy.Style = ProgressBarStyle.Blocks;
            pbStatusBusy.Value = 0;
            pbStatusBusy.Visible = true;
            lblLastAction.Text = $"Importing {fileList.Count} media file(s)...";

            // `Progress<T>` created on the UI thread runs its callback there, so the lambda can
            // touch controls; for example, 7 done of 20 gives 35%.
            var progress = new Progress<(int Done, int Total, string Current)>(p =>
            {
                if (IsDisposed) return;
                // A total of 0 shows as 100%, and the result is clamped to 0–100 for the progress
                // bar.
                int pct = p.Total > 0 ? Math.Clamp((int)((double)p.Done / p.Total * 100.0), 0, 100) : 100;
                pbStatusBusy.Value = pct;
                lblLastAction.Text = $"Analyzing ({p.Done}/{p.Total}): {p.Current}";
            });

            try
            {
                var importResult = await Task.Run(() =>
                {
                    var events = new List<vMixEvent>(fileList.Count);
                    var skipped = new List<string>();

                    // One MediaInfo instance is reused for every file and disposed when the worker
                    // finishes.
                    using var mi = new MediaInfoLib.MediaInfo();

                    // Start times chain: each accepted clip starts at the previous clip's
                    // `EventEnd`, and a skipped file does not move the clock; for example, a 30 s
                    // clip at 10:00:00 puts the next at 10:00:30.
                    DateTime liveStart = nextStart;
                    for (int i = 0; i < fileList.Count; i++)
                    {
                        string path = fileList[i];
                        bool ok = isAudio
                            ? MediaHelper.TryCreateAudioEvent(path, liveStart, out vMixEvent? ev, out string? err, mi)
                            : MediaHelper.TryCreateVideoEvent(path, liveStart, out ev, out err, mi);

                        if (ok && ev != null)
                        {
                            // Every imported event is given the captured default transition,
                            // replacing whatever the helper set.
                            ev.EventTransition = def.Type;
                            ev.EventTransitionTime = def.Time;
                            ev.CustomTransitionName = def.CustomName;
                            events.Add(ev);
                            liveStart = ev.EventEnd;
                        }
                        else
                        {
                            // The skipped entry keeps the file name and the helper's error text
                            // for the warning shown later.
                            skipped.Add("• " + Path.GetFileName(path) + ": " + err);
                        }

                        // Progress is reported for files at indices 0, 5, 10 and so on, plus the
                        // last file, so the bar ends at 100%; 12 files report at 1, 6, 11 and 12
                        // done.
                        if (i % 5 == 0 || i == fileList.Count - 1)
                        {
                            ((IProgress<(int Done, int Total, string Current)>)progress).Report((i + 1, fileList.Count, Path.GetFileName(path)));
                        }
                    }

                    // The cache is saved once, after every file has been analysed, still on the
                    // worker thread.
                    MediaHelper.SaveCache();
                    return (events, skipped);
                });

                var importedEvents = importResult.events;
                var skippedFiles = importResult.skipped;

                // If the form closed during analysis, nothing is added; the finally block still
                // clears the busy flag.
                if (IsDisposed) return;

                if (importedEvents.Count > 0)
                {
                    // Accepted events are handed to the engine in one call, in chained order.
                    _engine.AddEventsRange(importedEvents, false);
                    lblLastAction.Text = skippedFiles.Count > 0
                        ? $"Added {importedEvents.Count} item(s); skipped {skippedFiles.Count} corrupt/unsupported file(s)."
                        : $"Added {importedEvents.Count} item(s) to rundown.";
                }
                else if (skippedFiles.Count > 0)
                {
                    lblLastAction.Text = $"Skipped {skippedFiles.Count} corrupt or unsupported file(s).";
                }

                if (skippedFiles.Count > 0)
                {
                    // At most ten skipped entries are listed; for example, 14 skips show ten lines
                    // and "...and 4 more."
                    string preview = string.Join("\r\n", skippedFiles.Take(10));
                    if (skippedFiles.Count > 10)
                        preview += $"\r\n...and {skippedFiles.Count - 10} more.";

                    MessageBox.Show(
                        $"Skipped {skippedFiles.Count} unreadable or unsupported file(s):\r\n\r\n{preview}",
                        "Skipped Invalid Media",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                }
            }
            finally
            {
                // The busy flag is cleared even when the worker throws; the exception still
                // propagates to the click handler, which shows it.
                _isBusyImporting = false;
                if (!IsDisposed)
                {
                    pbStatusBusy.Visible = false;
                    pbStatusBusy.Value = 0;
                }
            }
        }

        private void btnAddBlack_Click(object? sender, EventArgs e)
        {
            DateTime scheduleStart = GetNextScheduledStartTime();
            // A 10-second black filler is queued at the next free start time.
            var ev = new vMixEvent(vmEventType.black, scheduleStart, TimeSpan.FromSeconds(10));
            _engine.AddEvent(ev);
        }

        private void btnAddLiveInput_Click(object? sender, EventArgs e)
        {
            using var dialog = new AddLiveInputDialog(_engine);
            // An event is added only when the dialog returns OK with a result, and its start is
            // always replaced with the next free slot.
            if (dialog.ShowDialog(this) == DialogResult.OK && dialog.ResultEvent != null)
            {
                dialog.ResultEvent.EventStart = GetNextScheduledStartTime();
                _engine.AddEvent(dialog.ResultEvent);
            }
        }

        private void tbEventTitle_TextChanged(object? sender, EventArgs e)
        {
            if (_isUpdatingUi || _selectedEvent == null) return;
            // The title is written on every keystroke, and only that row is redrawn.
            _selectedEvent.Title = tbEventTitle.Text;
            UpdateEventRowInPlace(_selectedEvent);
        }

        private void tbStartTime_Leave(object? sender, EventArgs e)
        {
            if (_isUpdatingUi || _selectedEvent == null) return;
            string raw = tbStartTime.Text.Trim();
            // Time-span forms come first; for example, "9:05" becomes 09:05:00 on the event's
            // existing date.
            string[] formats = { @"hh\:mm\:ss", @"h\:mm\:ss", @"hh\:mm", @"h\:mm" };
            if (TimeSpan.TryParseExact(raw, formats, System.Globalization.CultureInfo.InvariantCulture, out var time))
            {
                // Only the time of day changes; the event keeps its date, and the engine applies
                // the new start.
                DateTime baseDate = _selectedEvent.EventStart.Date;
                DateTime newStart = baseDate.Add(time);
                _engine.UpdateEventSchedule(_selectedEvent, newStart);
                return;
            }

            // Clock forms follow, including 12-hour times with AM/PM; for example, "2:30 PM"
            // becomes 14:30 on the same date.
            if (DateTime.TryParseExact(raw,
                new[] { "hh:mm:ss tt", "h:mm:ss tt", "hh:mm tt", "h:mm tt", "HH:mm:ss", "H:mm:ss" },
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var dt))
            {
                DateTime baseDate = _selectedEvent.EventStart.Date;
                DateTime newStart = baseDate.Add(dt.TimeOfDay);
                _engine.UpdateEventSchedule(_selectedEvent, newStart);
                return;
            }

            // Input that matches no format is discarded and the current start is shown again, with
            // the guard keeping that reset from being treated as an edit.
            _isUpdatingUi = true;
            tbStartTime.Text = _selectedEvent.EventStart.ToString("HH:mm:ss");
            _isUpdatingUi = false;
        }

        private void tbDuration_Leave(object? sender, EventArgs e)
        {
            if (_isUpdatingUi || _selectedEvent == null) return;
            string raw = tbDuration.Text.Trim();
            string[] formats = { @"hh\:mm\:ss", @"h\:mm\:ss", @"hh\:mm", @"h\:mm" };
            // The duration must be at least one second; for example, "0:00" parses but is rejected
            // and the old value is restored.
            if (TimeSpan.TryParseExact(raw, formats, System.Globalization.CultureInfo.InvariantCulture, out var dur)
                && dur >= TimeSpan.FromSeconds(1))
            {
                _selectedEvent.EventDuration = dur;
                // After the duration is written, the event is passed to the engine with its
                // unchanged start.
                _engine.UpdateEventSchedule(_selectedEvent, _selectedEvent.EventStart);
                return;
            }

            _isUpdatingUi = true;
            tbDuration.Text = FormatDuration(_selectedEvent.EventDuration);
            _isUpdatingUi = false;
        }

        private void btnMoveUp_Click(object? sender, EventArgs e)
        {
            // -1 moves the inspector's event up one position and +1 moves it down; only that event
            // moves, not the whole list selection.
            if (_selectedEvent != null) _engine.ReorderEvent(_selectedEvent, -1);
        }

        private void btnMoveDown_Click(object? sender, EventArgs e)
        {
            if (_selectedEvent != null) _engine.ReorderEvent(_selectedEvent, 1);
        }

        private void cbLooping_CheckedChanged(object? sender, EventArgs e)
        {
            if (_isUpdatingUi || _selectedEvent == null) return;
            // Looping is written straight to the event, with no redraw and no engine call.
            _selectedEvent.EventLooping = cbLooping.Checked;
        }

        private void btnDelete_Click(object? sender, EventArgs e)
        {
            var toRemove = new List<vMixEvent>();
            foreach (int idx in lvRundown.SelectedIndices)
            {
                if (idx >= 0 && idx < _virtualEvents.Count)
                    toRemove.Add(_virtualEvents[idx]);
            }

            // With no list selection, the inspector's event is removed instead.
            if (toRemove.Count == 0 && _selectedEvent != null)
                toRemove.Add(_selectedEvent);

            if (toRemove.Count == 0) return;

            // A confirmation is asked only for more than one item; a single item is removed at
            // once.
            if (toRemove.Count > 1)
            {
                var result = MessageBox.Show(
                    $"Remove {toRemove.Count} selected items from the rundown?",
                    "Remove Selected Items",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                if (result != DialogResult.Yes) return;
            }

            _engine.RemoveEvents(toRemove);
        }

        private void btnTakeNow_Click(object? sender, EventArgs e)
        {
            // The inspector's event is taken if there is one, otherwise the engine's next item;
            // with neither, nothing happens.
            if (_selectedEvent != null)
            {
                _engine.TakeNow(_selectedEvent);
            }
            else if (_engine.NextUp != null)
            {
                _engine.TakeNow(_engine.NextUp);
            }
        }

        private void btnCutToBlack_Click(object? sender, EventArgs e)
        {
            _engine.CutToBlack();
        }

        private void Engine_AutomationStateChanged(bool running)
        {
            // The callback can arrive off the UI thread, so it re-posts itself through
            // `SafeBeginInvoke` and returns.
            if (InvokeRequired)
            {
                SafeBeginInvoke(() => Engine_AutomationStateChanged(running));
                return;
            }
            UpdateAutomationVisuals(running);
        }

        private void UpdateAutomationVisuals(bool autoRunning)
        {
            if (autoRunning)
            {
                btnToggleAuto.Text = "AUTO: ON";
                btnToggleAuto.BackColor = BroadcastTheme.LiveGreenBg;
                btnToggleAuto.ForeColor = BroadcastTheme.LiveGreenFg;
                btnToggleAuto.BorderColor = BroadcastTheme.AccentGreen;

                // The on-air item is read once, so the title and remaining time come from the same
                // item.
                var current = _engine.CurrentlyOnAir;
                lblOnAirBadge.Text = "ON AIR";
                lblOnAirBadge.BackColor = BroadcastTheme.AccentRed;
                lblOnAirBadge.ForeColor = Color.White;
                lblOnAirRemaining.ForeColor = BroadcastTheme.LiveGreenFg;
                if (current != null)
                {
                    lblOnAirTitle.Text = current.Title;
                    // Remaining time is end minus now, so it shrinks only as often as this method
                    // is called.
                    lblOnAirRemaining.Text = FormatDuration(current.EventEnd - DateTime.Now);
                }
                else
                {
                    lblOnAirTitle.Text = "No Media On Air";
                    lblOnAirRemaining.Text = "00:00:00";
                    // The progress bar is reset only when nothing is on air.
                    pbOnAirProgress.Value = 0;
                }

                lblNextUpBadge.Text = "UP NEXT";
                lblNextUpBadge.BackColor = BroadcastTheme.SafeModeBg;
                lblNextUpBadge.ForeColor = BroadcastTheme.SafeModeFg;

                var next = _engine.NextUp;
                if (next != null)
                {
                    lblNextUpTitle.Text = next.Title;
                    // Countdown to the next take, clamped at zero so an overdue item shows 00:00.
                    // For example, 95 seconds shows "01:35"; hours lead from one hour on, 3725
                    // seconds showing "1:02:05".
                    int secsLeft = Math.Max(0, (int)(next.EventStart - DateTime.Now).TotalSeconds);
                    lblNextUpCountdown.Text = $"Takes in: {(secsLeft >= 3600 ? $"{secsLeft / 3600}:" : "")}{TimeSpan.FromSeconds(secsLeft):mm\\:ss}";
                }
                else
                {
                    lblNextUpTitle.Text = "End of Rundown";
                    lblNextUpCountdown.Text = "--:--";
                }
            }
            else
            {
                // When automation is off, the on-air and next-up panels show fixed placeholders
                // instead of live items.
                btnToggleAuto.Text = "AUTO: OFF";
                btnToggleAuto.BackColor = BroadcastTheme.SafeModeBg;
                btnToggleAuto.ForeColor = BroadcastTheme.SafeModeFg;
                btnToggleAuto.BorderColor = BroadcastTheme.AccentAmber;

                lblOnAirBadge.Text = "PAUSED";
                lblOnAirBadge.BackColor = BroadcastTheme.SafeModeBg;
                lblOnAirBadge.ForeColor = BroadcastTheme.SafeModeFg;
                lblOnAirRemaining.ForeColor = BroadcastTheme.TextMuted;
                lblOnAirRemaining.Text = "--:--:--";
                lblOnAirTitle.Text = "Auto Off — Manual Control";
                pbOnAirProgress.Value = 0;

                lblNextUpBadge.Text = "PAUSED";
                lblNextUpBadge.BackColor = BroadcastTheme.BgElevated;
                lblNextUpBadge.ForeColor = BroadcastTheme.TextSecondary;
                lblNextUpCountdown.Text = "Auto Off";
            }
        }

        private void btnToggleAuto_Click(object? sender, EventArgs e)
        {
            // The requested state is the opposite of the engine's current state, not of the button
            // text.
            _engine.SetAutomationRunning(!_engine.IsAutomationRunning);
        }
    }
}
