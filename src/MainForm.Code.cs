/*
 * Drives the playout window from a PlayoutEngine: the constructor loads settings, builds the
 * engine from them, subscribes to its events and starts a one-second timer that updates the clock
 * and polls the connection. Engine callbacks can arrive off the UI thread, so each handler
 * re-posts itself through SafeBeginInvoke before it touches any control. MainForm_Load seeds the
 * toggles and hooks the list, calendar and timeline events, then syncs every status visual to the
 * engine before calling StartAsync. _virtualEvents maps rundown row numbers to events, and the
 * follow-live flags decide when the list auto-scrolls. FormClosing stops the timer, detaches the
 * named handlers and shuts the engine down.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Schedulr
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Created in the constructor from the loaded settings; every handler below reads live
        /// state from it (safe mode, connection, current and next item).
        /// </summary>
        private PlayoutEngine _engine;
        private AppSettings _settings;
        /// <summary>
        /// Event last picked from the timeline; SelectEventFromTimeline sets it together with the
        /// list selection and the inspector contents.
        /// </summary>
        private vMixEvent? _selectedEvent = null;
        private System.Windows.Forms.Timer _uiTimer = null!;
        /// <summary>
        /// Rows of the virtual rundown list: a row number is an index into this list, which is how
        /// timeline picks and live-item scrolling find the row to select or show.
        /// </summary>
        private List<vMixEvent> _virtualEvents = new List<vMixEvent>();
        /// <summary>
        /// Raised while MainForm_Load writes control values and cleared in a finally block, so an
        /// exception during seeding cannot leave it stuck on.
        /// </summary>
        private bool _isUpdatingUi = false;
        /// <summary>
        /// When false, ScrollToLiveItem returns at once, so the list stays where the operator
        /// scrolled it.
        /// </summary>
        private bool _followLiveItem = true;
        /// <summary>
        /// Starts true and is set again whenever an item goes on air or follow mode is turned back
        /// on.
        /// </summary>
        private bool _scrollToLivePending = true;
        private bool _isBusyImporting = false;
        private bool _isSwitchingMode = false;
        private vMixEvent? _lastScrolledLiveItem = null;

        /// <summary>
        /// Every designer field below is assigned in InitializeComponent; the null! initialisers
        /// only satisfy nullable analysis, so none of them may be used before that call.
        /// </summary>
        private IContainer components = null!;
        private Panel pnlSafeBanner = null!;
        private Label lblSafeBanner = null!;
        private Panel pnlTopHeader = null!;
        private TableLayoutPanel tableTopHeader = null!;
        private Panel pnlBrandBox = null!;
        private Panel pnlBrandIcon = null!;
        private Label lblTitle = null!;
        private Label lblConnectionBadge = null!;
        private Panel pnlModeBar = null!;
        private ModernButton btnModeLinear = null!;
        private ModernButton btnMode247 = null!;
        private ModernButton btnModeAutoMix = null!;
        private FlowLayoutPanel flowHeaderControls = null!;
        private ModernButton btnSafeMode = null!;
        private ModernButton btnToggleAuto = null!;
        private ModernButton btnCatchUp = null!;
        private ModernButton btnTakeNow = null!;
        private ModernButton btnCutToBlack = null!;
        private ModernButton btnSettings = null!;
        private ModernButton btnAbout = null!;
        private Panel pnlClockBox = null!;
        private Label lblClockCaption = null!;
        private Label lblClock = null!;
        private TableLayoutPanel tableWorkspace = null!;
        private Panel pnlLeft = null!;
        private PlayoutCalendarCard playoutCalendar = null!;
        private Panel pnlLeftSpacer1 = null!;
        private ModernCardPanel gbCueMonitor = null!;
        private ModernCardPanel gbOnAir = null!;
        private Panel pnlOnAirTop = null!;
        private Label lblOnAirBadge = null!;
        private Label lblOnAirRemaining = null!;
        private Label lblOnAirTitle = null!;
        private ModernProgressBar pbOnAirProgress = null!;
        private Panel pnlLeftCueSpacer = null!;
        private ModernCardPanel gbNextUp = null!;
        private Panel pnlNextUpTop = null!;
        private Label lblNextUpBadge = null!;
        private Label lblNextUpCountdown = null!;
        private Label lblNextUpTitle = null!;
        private Label lblNextUpSub = null!;
        private Panel pnlLeftSpacer2 = null!;
        private ModernCardPanel gbPowerRecovery = null!;
        private ModernToggleSwitch chkWindowsStartup = null!;
        private ModernToggleSwitch chkAutoLaunchvMix = null!;
        private ModernToggleSwitch chkWatchdog = null!;
        private Panel pnlMain = null!;
        private ModernCardPanel gbScheduleTimeline = null!;
        private Panel pnlTimelineHeader = null!;
        private Panel pnlTimelineLeft = null!;
        private FlowLayoutPanel flowCalendarTitle = null!;
        private Label lblCalendarHeading = null!;
        private Label lblModePillBadge = null!;
        private Label lblModeDescription = null!;
        private FlowLayoutPanel flowRundownToolbar = null!;
        private ModernButton btnLoadPlaylist = null!;
        private ModernButton btnSavePlaylist = null!;
        private ModernButton btnSaveAs = null!;
        private ModernButton btnClearRundown = null!;
        private ModernButton btnShuffleRundown = null!;
        private ModernButton btnChannelSettings = null!;
        private ModernButton btnTransferToLinearToolbar = null!;
        private MultiDayScheduleGrid scheduleTimeline = null!;
        private Panel pnlMainSpacer = null!;
        private ModernCardPanel gbRundownCard = null!;
        private Panel pnlRundownCardHeader = null!;
        private Label lblRundownCardTitle = null!;
        private Label lblRundownSummary = null!;
        private Panel pnlFollowLiveWrap = null!;
        private ModernButton btnFollowLive = null!;
        private ListView lvRundown = null!;
        private ColumnHeader colIndex = null!;
        private ColumnHeader colStatus = null!;
        private ColumnHeader colTime = null!;
        private ColumnHeader colTitle = null!;
        private ColumnHeader colDuration = null!;
        private ColumnHeader colTransition = null!;
        private ColumnHeader colType = null!;
        private ColumnHeader colPath = null!;
        private Panel pnlRight = null!;
        private ModernCardPanel pnlEventDetails = null!;
        private TableLayoutPanel tableInspector = null!;
        private Label lblDTitle = null!;
        private TextBox tbEventTitle = null!;
        private TableLayoutPanel tableScheduleRow = null!;
        private Label lblDStart = null!;
        private Label lblDDur = null!;
        private TextBox tbStartTime = null!;
        private TextBox tbDuration = null!;
        private Label lblDTrans = null!;
        private TableLayoutPanel tableTransRow = null!;
        private ModernComboBox cbTransition = null!;
        private NumericUpDown nudTransitionTime = null!;
        private Label lblMs = null!;
        private TextBox tbCustomTransition = null!;
        private TableLayoutPanel tableLoopReorderRow = null!;
        private ModernToggleSwitch cbLooping = null!;
        private ModernButton btnMoveUp = null!;
        private ModernButton btnMoveDown = null!;
        private RichTextBox rtbFileInfo = null!;
        private Panel pnlEventFooter = null!;
        private TableLayoutPanel tableFooterBtns = null!;
        private ModernButton btnApplyToSelected = null!;
        private ModernButton btnApplyToAll = null!;
        private Panel pnlRightSpacer = null!;
        private ModernCardPanel gbMediaActions = null!;
        private Panel pnlActionsBody = null!;
        private Panel pnlLinearActions = null!;
        private Label lblDefTrans = null!;
        private ModernComboBox cbDefaultTransition = null!;
        private TableLayoutPanel tableLinearBtns = null!;
        private ModernButton btnAddVideo = null!;
        private ModernButton btnAddShuffle = null!;
        private ModernButton btnAddAudio = null!;
        private ModernButton btnAddLiveInput = null!;
        private ModernButton btnAddBlack = null!;
        private ModernButton btnDelete = null!;
        private Panel pnl247Actions = null!;
        private ModernButton btnScheduleShow247 = null!;
        private TableLayoutPanel table247Btns = null!;
        private ModernButton btnSchedLive247 = null!;
        private ModernButton btnSchedVideo247 = null!;
        private ModernButton btnSetupFallback247 = null!;
        private ModernButton btnDelete247 = null!;
        private Label lblFallbackInfo247 = null!;
        private Panel pnlAutoMixActions = null!;
        private ModernButton btnOpenAutoMixStudio = null!;
        private TableLayoutPanel tableAutoMixBtns = null!;
        private ModernButton btnGenerateMixSide = null!;
        private ModernButton btnTransferLinearSide = null!;
        private ModernButton btnReshuffleAutoMix = null!;
        private ModernButton btnTransfer247Side = null!;
        private Label lblAutoMixSummarySide = null!;
        private StatusStrip statusStrip = null!;
        private ToolStripStatusLabel lblTotalCount = null!;
        private ToolStripProgressBar pbStatusBusy = null!;
        private ToolStripStatusLabel lblLastAction = null!;

        public MainForm()
        {
            // Controls must exist before the theme calls below can restyle them.
            InitializeComponent();
            BroadcastTheme.ApplyDarkTitleBar(this);
            BroadcastTheme.ApplyAppIcon(this);
            BroadcastTheme.ApplyDarkScrollbars(rtbFileInfo);
            BroadcastTheme.ApplyDarkScrollbars(pnlLeft);
            BroadcastTheme.ApplyDarkScrollbars(pnlRight);

            // Settings load first because the engine is constructed from them.
            _settings = AppSettings.Load();
            _engine = new PlayoutEngine(_settings);

            _engine.ConnectionStatusChanged += Engine_ConnectionStatusChanged;
            _engine.SafeModeChanged += Engine_SafeModeChanged;
            // A preload only changes one row, so this handler updates that row in place instead of
            // rebuilding the grid.
            _engine.ItemPreloaded += ev => SafeBeginInvoke(() => UpdateEventRowInPlace(ev));
            _engine.ItemOnAir += Engine_ItemOnAir;
            _engine.ItemFinished += Engine_ItemFinished;
            _engine.ItemProgress += Engine_ItemProgress;
            _engine.NextUpCountdown += Engine_NextUpCountdown;
            _engine.PlaylistChanged += Engine_PlaylistChanged;
            _engine.SystemLog += Engine_SystemLog;
            _engine.FallbackModeChanged += Engine_FallbackModeChanged;
            _engine.ModeChanged += Engine_ModeChanged;
            _engine.AutomationStateChanged += Engine_AutomationStateChanged;

            // One tick per second drives both the clock text and the connection polling.
            _uiTimer = new System.Windows.Forms.Timer { Interval = 1000 };
            _uiTimer.Tick += (s, e) =>
            {
                lblClock.Text = DateTime.Now.ToString("HH:mm:ss");
                // Polls only in live mode while disconnected, and only when vMix auto-launch is
                // off; in the other cases this tick does not check the connection.
                if (!_engine.IsSafeMode && !_engine.IsConnected && !_settings.AutoLaunchvMix)
                {
                    // The task is discarded, so a check can still be running when the next tick
                    // starts another.
                    _ = _engine.CheckConnectionAsync();
                }
            };
            _uiTimer.Start();
        }

        /// <summary>Marshal to the UI thread without throwing if the form was closed while a call was in flight.</summary>
        private void SafeBeginInvoke(Action action)
        {
            // Engine events can fire after the window closes or before its handle exists;
            // BeginInvoke needs a live handle, so such callbacks are dropped.
            if (IsDisposed || !IsHandleCreated)
                return;

            try
            {
                BeginInvoke(action);
            }
            catch (ObjectDisposedException)
            {
                // Form closing — drop this callback.
            }
            catch (InvalidOperationException)
            {
                // Handle destroyed between the check and BeginInvoke.
            }
        }

        // ---------------------------------------------------------
        // Form Lifecycle & Startup
        // ---------------------------------------------------------
        private void MainForm_Load(object sender, EventArgs e)
        {
            // Raise the guard before the toggles are set from settings; Checked assignments can
            // raise change events.
            _isUpdatingUi = true;
            try
            {
                chkWindowsStartup.Checked = _settings.IsRegisteredInWindowsStartup;
                chkAutoLaunchvMix.Checked = _settings.AutoLaunchvMix;
                chkWatchdog.Checked = _settings.WatchdogEnabled;

                // Both transition pickers start on their second entry rather than the first.
                if (cbDefaultTransition.Items.Count > 0) cbDefaultTransition.SelectedIndex = 1;
                if (cbTransition.Items.Count > 0) cbTransition.SelectedIndex = 1;

                btnApplyToSelected.Enabled = false;
            }
            finally
            {
                _isUpdatingUi = false;
            }

            nudTransitionTime.BackColor = BroadcastTheme.BgWell;
            nudTransitionTime.ForeColor = BroadcastTheme.TextPrimary;
            // The spin box is built from child controls that keep their own colours, so each child
            // is recoloured to match the dark theme.
            foreach (Control child in nudTransitionTime.Controls)
            {
                child.BackColor = BroadcastTheme.BgWell;
                child.ForeColor = BroadcastTheme.TextPrimary;
            }

            // Column widths depend on the client width, so they are recomputed on every resize.
            lvRundown.SizeChanged += (_, _) => FitRundownColumns();

            // Delete reuses the toolbar delete handler, and only when rows are selected; marking
            // the key handled stops the list from processing it further.
            lvRundown.KeyDown += (s, evArgs) =>
            {
                if (evArgs.KeyCode == Keys.Delete && lvRundown.SelectedIndices.Count > 0)
                {
                    btnDelete_Click(s, EventArgs.Empty);
                    evArgs.Handled = true;
                }
            };

            // A change of date or filter in the calendar rebuilds the grid for the new view.
            playoutCalendar.SelectedDateChanged += (_, _) => RefreshGrid();
            playoutCalendar.FilterModeChanged += (_, _) => RefreshGrid();
            // Clicking a day header on the timeline moves the calendar to that day.
            scheduleTimeline.DayHeaderClicked += (_, day) => playoutCalendar.SelectedDate = day;
            scheduleTimeline.EventCardClicked += (_, ev) => SelectEventFromTimeline(ev);

            // Every indicator is synced to the engine's current state before the engine starts, so
            // nothing is shown with its designer defaults.
            UpdateSafeModeVisuals(_engine.IsSafeMode);
            UpdateAutomationVisuals(_engine.IsAutomationRunning);
            UpdateFollowLiveVisuals();
            UpdateModeUI(_engine.CurrentMode);
            UpdateChannelModeVisuals(_engine.IsInFallbackMode);
            BroadcastTheme.ApplyTypography(this);
            FitRundownColumns();
            // Started last, after every handler is attached, so no early engine event is lost; the
            // returned task is not awaited.
            _ = _engine.StartAsync();
        }

        private void SelectEventFromTimeline(vMixEvent? ev)
        {
            // A click on empty timeline space passes null and leaves the current selection alone.
            if (ev == null) return;
            _selectedEvent = ev;
            lvRundown.SelectedIndices.Clear();
            // Events not in the current rundown list still load into the inspector, but with a
            // "--" badge and no row selected.
            int idx = _virtualEvents.IndexOf(ev);
            if (idx >= 0)
            {
                lvRundown.SelectedIndices.Add(idx);
                lvRundown.EnsureVisible(idx);
                // Badges are one-based and zero-padded: index 2 shows as "#03".
                pnlEventDetails.RightBadgeText = $"#{(idx + 1):D2}";
            }
            else
            {
                pnlEventDetails.RightBadgeText = "--";
            }
            LoadEventDetails(ev);
            // The timeline is told about the pick too, so both views highlight the same event.
            scheduleTimeline.UpdateSelectedEvent(ev);
        }

        private void FitRundownColumns()
        {
            // Skips layout until all eight columns exist and the list has a visible width, as it
            // does not when minimised.
            if (lvRundown.Columns.Count < 8 || lvRundown.ClientSize.Width <= 0)
                return;

            int availableWidth = lvRundown.ClientSize.Width;
            int fixedIndexWidth = 56;
            int statusWidth = 74;
            int timeWidth = 92;
            int durationWidth = 84;
            int transitionWidth = 106;
            int typeWidth = 56;
            // The six fixed columns add up to 468 pixels; title and path share whatever is left.
            int fixedWidth = fixedIndexWidth + statusWidth + timeWidth + durationWidth + transitionWidth + typeWidth;
            // A floor of 120 keeps title and path usable on a narrow list, letting the row
            // overflow into horizontal scrolling rather than shrink further.
            int flexibleWidth = Math.Max(120, availableWidth - fixedWidth);
            // Title takes 62% of the flexible space, kept between 90 and 340. At a client width of
            // 1000 the flexible space is 532, so the title gets 329 and the path 203.
            int titleWidth = Math.Clamp((int)(flexibleWidth * 0.62), 90, 340);
            // At a client width of 400 the flexible space drops to the 120 floor; the title rises
            // to its 90 minimum, and the path's 30 is raised to 40.
            int pathWidth = Math.Max(40, flexibleWidth - titleWidth);

            // When every width already matches, nothing is reassigned, which avoids a redraw on
            // each resize event that leaves the layout unchanged.
            if (colIndex.Width == fixedIndexWidth && colStatus.Width == statusWidth && colTime.Width == timeWidth &&
                colTitle.Width == titleWidth && colDuration.Width == durationWidth && colTransition.Width == transitionWidth &&
                colType.Width == typeWidth && colPath.Width == pathWidth)
            {
                return;
            }

            colIndex.Width = fixedIndexWidth;
            colStatus.Width = statusWidth;
            colTime.Width = timeWidth;
            colTitle.Width = titleWidth;
            colDuration.Width = durationWidth;
            colTransition.Width = transitionWidth;
            colType.Width = typeWidth;
            colPath.Width = pathWidth;
        }

        private void UpdateFollowLiveVisuals()
        {
            if (_followLiveItem)
            {
                btnFollowLive.Text = "Follow: ON";
                btnFollowLive.BackColor = BroadcastTheme.LiveGreenBg;
                btnFollowLive.ForeColor = BroadcastTheme.LiveGreenFg;
                btnFollowLive.BorderColor = BroadcastTheme.AccentGreen;
            }
            else
            {
                btnFollowLive.Text = "Follow: OFF";
                btnFollowLive.BackColor = BroadcastTheme.BgElevated;
                btnFollowLive.ForeColor = BroadcastTheme.TextSecondary;
                btnFollowLive.BorderColor = BroadcastTheme.BorderSubtle;
            }
        }

        private void btnFollowLive_Click(object sender, EventArgs e)
        {
            // Turning follow back on scrolls to the live item at once instead of waiting for the
            // next item change.
            _followLiveItem = !_followLiveItem;
            UpdateFollowLiveVisuals();
            if (_followLiveItem)
            {
                _scrollToLivePending = true;
                ScrollToLiveItem();
            }
        }

        private void ScrollToLiveItem()
        {
            // Does nothing while follow is off or the list is empty.
            if (!_followLiveItem || _virtualEvents.Count == 0 || lvRundown.VirtualListSize == 0)
                return;

            // Prefers the item on air, then the next item due.
            vMixEvent? target = _engine.CurrentlyOnAir ?? _engine.NextUp;
            int index = target != null ? _virtualEvents.IndexOf(target) : -1;
            if (index < 0)
            {
                // When the engine's item is not in the list, the first row whose state is OnAir or
                // Preloaded is used instead.
                index = _virtualEvents.FindIndex(ev => ev.State == PlaybackState.OnAir || ev.State == PlaybackState.Preloaded);
            }

            if (index < 0 || index >= lvRundown.VirtualListSize)
                return;

            // Two rows of lead-in sit above the live item: with the live item at index 7 the top
            // row is 5, and with it at index 1 the top row is 0.
            int top = Math.Max(0, index - 2);
            try
            {
                lvRundown.TopItem = lvRundown.Items[top];
                lvRundown.EnsureVisible(index);
            }
            catch
            {
                // Best effort — list may still be loading rows.
            }
        }

        private void MainForm_FormClosing(object? sender, FormClosingEventArgs e)
        {
            // Stopping the timer first keeps a tick from reaching the engine or the controls while
            // teardown runs.
            _uiTimer.Stop();
            _uiTimer.Dispose();
            _engine.ConnectionStatusChanged -= Engine_ConnectionStatusChanged;
            _engine.SafeModeChanged -= Engine_SafeModeChanged;
            _engine.ItemOnAir -= Engine_ItemOnAir;
            _engine.ItemFinished -= Engine_ItemFinished;
            _engine.ItemProgress -= Engine_ItemProgress;
            _engine.NextUpCountdown -= Engine_NextUpCountdown;
            _engine.PlaylistChanged -= Engine_PlaylistChanged;
            _engine.SystemLog -= Engine_SystemLog;
            _engine.FallbackModeChanged -= Engine_FallbackModeChanged;
            _engine.ModeChanged -= Engine_ModeChanged;
            _engine.AutomationStateChanged -= Engine_AutomationStateChanged;
            // Shutdown runs after the handlers are detached, so events raised during shutdown do
            // not reach this form.
            _engine.Shutdown();
        }

        private void Engine_SafeModeChanged(bool safeMode)
        {
            // Every engine handler here follows this pattern: when it is called off the UI thread,
            // it posts itself back with the same arguments and returns.
            if (InvokeRequired)
            {
                SafeBeginInvoke(() => Engine_SafeModeChanged(safeMode));
                return;
            }
            UpdateSafeModeVisuals(safeMode);
        }

        private void UpdateSafeModeVisuals(bool safeMode)
        {
            if (safeMode)
            {
                btnSafeMode.Text = "Demo Mode";
                btnSafeMode.BackColor = BroadcastTheme.SafeModeBg;
                btnSafeMode.BorderColor = BroadcastTheme.AccentAmber;
                btnSafeMode.ForeColor = BroadcastTheme.SafeModeFg;

                lblConnectionBadge.Text = "● DEMO MODE";
                lblConnectionBadge.ForeColor = BroadcastTheme.AccentAmber;

                gbCueMonitor.RightBadgeText = "DEMO";
                gbCueMonitor.RightBadgeBackColor = BroadcastTheme.SafeModeBg;
                gbCueMonitor.RightBadgeForeColor = BroadcastTheme.SafeModeFg;

                pnlSafeBanner.Visible = true;
            }
            else
            {
                btnSafeMode.Text = "Live Mode";
                btnSafeMode.BackColor = BroadcastTheme.OnAirBg;
                btnSafeMode.BorderColor = BroadcastTheme.AccentRed;
                btnSafeMode.ForeColor = BroadcastTheme.OnAirFg;

                // This badge is set before the connection check below finishes;
                // Engine_ConnectionStatusChanged overwrites it with the real online or offline
                // state whenever it runs.
                lblConnectionBadge.Text = "● LIVE CONNECTED";
                lblConnectionBadge.ForeColor = BroadcastTheme.AccentGreen;

                gbCueMonitor.RightBadgeText = "LIVE";
                gbCueMonitor.RightBadgeBackColor = BroadcastTheme.LiveGreenBg;
                gbCueMonitor.RightBadgeForeColor = BroadcastTheme.LiveGreenFg;

                pnlSafeBanner.Visible = false;
                _ = _engine.CheckConnectionAsync();
            }
        }

        private void btnSafeMode_Click(object sender, EventArgs e)
        {
            // Leaving demo mode needs both a license that allows going live and an explicit
            // confirmation; entering demo mode needs neither.
            if (_engine.IsSafeMode)
            {
                var license = _engine.License.EvaluateCurrentLicense();
                if (!license.CanGoLive)
                {
                    if (MessageBox.Show("Live Broadcast Mode requires an active workstation license:\r\n\r\n" +
                        license.Summary + "\r\n\r\nWould you like to open the Workstation License Center to activate this PC?",
                        "Workstation License Required", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                    {
                        using var dlg = new LicenseDialog(_engine.License);
                        dlg.ShowDialog(this);
                    }
                    // Returns even after the license dialog closes, so the operator must press the
                    // button again to go live.
                    return;
                }

                if (MessageBox.Show("You are about to switch to LIVE BROADCAST MODE.\r\n\r\nIn Live Mode, this software will send actual AddInput, Cut, and Transition commands directly to vMix.\r\n\r\nAre you sure you want to exit Demo Mode and take Live Control?",
                    "Confirm Go Live", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
                {
                    // The engine can still refuse live mode; its reason is shown and the mode
                    // stays unchanged.
                    if (!_engine.TrySetSafeMode(false, out var reason))
                    {
                        MessageBox.Show(reason, "Unable to Engage Live Mode", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }
                }
            }
            else
            {
                // The switch back to demo mode is requested without checking whether it succeeded.
                _engine.TrySetSafeMode(true, out var _);
            }
        }

        private void Engine_SystemLog(string msg)
        {
            if (InvokeRequired)
            {
                SafeBeginInvoke(() => Engine_SystemLog(msg));
                return;
            }
            // Only the latest message is kept, stamped with local time.
            lblLastAction.Text = $"[{DateTime.Now:HH:mm:ss}] {msg}";
        }

        private void Engine_ConnectionStatusChanged(bool connected, string message)
        {
            if (InvokeRequired)
            {
                SafeBeginInvoke(() => Engine_ConnectionStatusChanged(connected, message));
                return;
            }

            // In demo mode the badge always reads DEMO, whatever the connection state is.
            if (_engine.IsSafeMode)
            {
                lblConnectionBadge.Text = "● DEMO MODE";
                lblConnectionBadge.ForeColor = BroadcastTheme.AccentAmber;
            }
            else
            {
                if (connected)
                {
                    // When online, the badge shows the configured host and port.
                    lblConnectionBadge.Text = $"● ONLINE ({_settings.Host}:{_settings.vMixPort})";
                    lblConnectionBadge.ForeColor = BroadcastTheme.AccentGreen;
                }
                else
                {
                    lblConnectionBadge.Text = "● OFFLINE";
                    lblConnectionBadge.ForeColor = BroadcastTheme.AccentRed;
                }
            }
        }

        private void Engine_ItemOnAir(vMixEvent ev)
        {
            if (InvokeRequired)
            {
                SafeBeginInvoke(() => Engine_ItemOnAir(ev));
                return;
            }

            lblOnAirBadge.Text = "ON AIR";
            lblOnAirBadge.BackColor = BroadcastTheme.AccentRed;
            lblOnAirBadge.ForeColor = Color.White;
            lblOnAirRemaining.ForeColor = BroadcastTheme.LiveGreenFg;

            lblOnAirTitle.Text = ev.Title;
            lblOnAirRemaining.Text = FormatDuration(ev.EventDuration);
            // A new item starts the progress bar at zero; Engine_ItemProgress fills it from later
            // ticks.
            pbOnAirProgress.Value = 0;

            // Marks a scroll to the live item as due before the grid is rebuilt.
            _scrollToLivePending = true;
            RefreshGrid();
        }

        private void Engine_ItemFinished(vMixEvent ev)
        {
            if (InvokeRequired)
            {
                SafeBeginInvoke(() => Engine_ItemFinished(ev));
                return;
            }

            // Clears the on-air card only when the finished item is still the current one or
            // nothing is on air, so a late finish for an earlier item does not blank a newer one.
            if (_engine.CurrentlyOnAir == ev || _engine.CurrentlyOnAir == null)
            {
                // In fallback mode the card keeps what it is showing.
                if (!_engine.IsInFallbackMode)
                {
                    lblOnAirBadge.Text = "ON AIR";
                    lblOnAirBadge.BackColor = BroadcastTheme.AccentRed;
                    lblOnAirBadge.ForeColor = Color.FromArgb(24, 24, 27);
                    lblOnAirRemaining.ForeColor = BroadcastTheme.LiveGreenFg;
                    lblOnAirTitle.Text = "No Media On Air";
                    lblOnAirRemaining.Text = "00:00:00";
                    pbOnAirProgress.Value = 0;
                }
            }

            RefreshGrid();
        }

        private void Engine_ItemProgress(vMixEvent ev, TimeSpan elapsed, TimeSpan remaining)
        {
            if (InvokeRequired)
            {
                SafeBeginInvoke(() => Engine_ItemProgress(ev, elapsed, remaining));
                return;
            }

            // Progress ticks are ignored while automation is stopped, which leaves the card as it
            // was.
            if (!_engine.IsAutomationRunning)
                return;

            lblOnAirTitle.Text = ev.Title;
            lblOnAirRemaining.Text = "-" + FormatDuration(remaining);
            // Zero-length items are skipped, because a percentage of a zero duration is undefined.
            if (ev.EventDuration.TotalSeconds > 0)
            {
                // For example, 45 seconds elapsed of a 180-second item gives 25; the clamp holds
                // the bar at 100 once an item runs past its length.
                int progressPercentage = (int)((elapsed.TotalSeconds / ev.EventDuration.TotalSeconds) * 100);
                pbOnAirProgress.Value = Math.Clamp(progressPercentage, 0, 100);
            }
        }

        private void Engine_NextUpCountdown(vMixEvent? next, int secondsRemaining)
        {
            if (InvokeRequired)
            {
                SafeBeginInvoke(() => Engine_NextUpCountdown(next, secondsRemaining));
                return;
            }

            // Like progress ticks, countdowns are ignored while automation is stopped.
            if (!_engine.IsAutomationRunning)
                return;

            if (next != null)
            {
                lblNextUpTitle.Text = next.Title;
                // Hours lead from one hour on: 3725 seconds shows as "1:02:05", 95 as "01:35".
                lblNextUpCountdown.Text = $"Takes in: {(secondsRemaining >= 3600 ? $"{secondsRemaining / 3600}:" : "")}{TimeSpan.FromSeconds(secondsRemaining):mm\\:ss}";
            }
            else
            {
                // A null next item means nothing further is scheduled.
                lblNextUpTitle.Text = "End of Rundown";
                lblNextUpCountdown.Text = "--:--";
            }
        }

        private void Engine_PlaylistChanged()
        {
            if (InvokeRequired)
            {
                // The method group posts this same handler again on the UI thread.
                SafeBeginInvoke(Engine_PlaylistChanged);
                return;
            }
            RefreshGrid();
        }

        private static string FormatDuration(TimeSpan ts)
        {
            // Negative spans are shown as zero.
            if (ts < TimeSpan.Zero) ts = TimeSpan.Zero;
            // Hours come from the total, so the count does not wrap at a day: 26 hours 5 minutes
            // shows as "26:05:00".
            return $"{(int)ts.TotalHours:D2}:{ts.Minutes:D2}:{ts.Seconds:D2}";
        }

        /// <summary>
        /// Returns the status text for a rundown row; an item still flagged on air that is no longer
        /// the live item is marked as finished.
        /// </summary>
        private static string GetEventStatusText(vMixEvent ev, vMixEvent? onAirItem)
        {
            // An item counts as on air only when it is the engine's live item and its state also
            // says OnAir.
            bool isOnAir = ev == onAirItem && ev.State == PlaybackState.OnAir;
            if (ev.State == PlaybackState.OnAir && !isOnAir)
            {
                // This writes to the event itself, so building the display text also updates the
                // model's state for later reads.
                ev.State = PlaybackState.Finished;
            }

            if (isOnAir) return "▶ ON AIR";
            return ev.State switch
            {
                PlaybackState.Preloaded => "● CUED",
                PlaybackState.Finished => "✔ PLAYED",
                _ => "READY"
            };
        }

        private static string GetTransitionDesc(vMixEvent ev)
        {
            // Cuts are instant, so only the word "Cut" is shown; other types show their name
            // followed by the duration in milliseconds in brackets.
            if (ev.EventTransition == vmTransitionType.cut) return "Cut";
            return $"{vMixEvent.TransitionTypeString(ev.EventTransition, ev.CustomTransitionName)} ({ev.EventTransitionTime}ms)";
        }
    }
}
