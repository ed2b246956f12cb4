/*
 * Edits the playout engine's 24/7 automation settings: the fallback music input, the intro and
 * outro bumpers, and two timed overlays (station ident and "up next" rundown). The constructor
 * builds the controls, fills the dropdowns from the cached input list, which starts empty, and
 * restores the saved settings. Once the form is shown, it queries vMix on a worker thread and
 * fills the dropdowns again. The test buttons switch an overlay on, then a background task
 * switches it off after the hold time. Saving checks that every enabled feature has an input,
 * writes into the engine's Settings object, persists it and closes.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Schedulr
{
    public class ChannelAutomationDialog : Form
    {
        /// <summary>
        /// Supplies Settings, the live vMix input list, the playlist snapshot and the web client.
        /// Saving writes straight into this Settings instance, not into a copy.
        /// </summary>
        private readonly PlayoutEngine _engine;

        // Fallback UI
        private CheckBox chkEnableFallback = null!;
        private ModernComboBox cbFallbackInput = null!;
        private Label lblFallbackCard = null!;
        private Label lblPlayoutStatus = null!;

        // Bumpers UI
        private ModernComboBox cbIntroBumper = null!;
        private ModernComboBox cbOutroBumper = null!;

        // Ident / Logo UI
        private CheckBox chkIdentOverlay = null!;
        private ModernComboBox cbIdentInput = null!;
        private ModernComboBox cbIdentChannel = null!;
        private NumericUpDown nudIdentInterval = null!;
        private NumericUpDown nudIdentDuration = null!;
        private ModernButton btnTestIdent = null!;

        // Rundown / EPG UI
        private CheckBox chkRundownOverlay = null!;
        private ModernComboBox cbRundownInput = null!;
        private ModernComboBox cbRundownChannel = null!;
        private NumericUpDown nudRundownInterval = null!;
        private NumericUpDown nudRundownDuration = null!;
        private ModernButton btnTestRundown = null!;

        private ModernButton btnRefresh = null!;
        private ModernButton btnSave = null!;
        private ModernButton btnCancel = null!;

        /// <summary>
        /// Starts empty, so before the first refresh the optional dropdowns hold only "(None /
        /// Disabled)" and the fallback dropdown holds nothing. Each refresh replaces the whole
        /// list, and its count decides on save whether the optional input selections are written.
        /// </summary>
        private List<vMixInput> _allInputs = new();

        public ChannelAutomationDialog(PlayoutEngine engine)
        {
            _engine = engine;
            // InitializeComponent must run first, because ApplySavedSettingsToUi dereferences
            // every control field it creates.
            InitializeComponent();
            BroadcastTheme.StyleDialog(this);
            ApplySavedSettingsToUi();
            // The vMix query waits until the form is visible, so opening the dialog is not held up
            // by it.
            Shown += async (_, _) => { await RefreshInputsAsync(); };
        }

        private void InitializeComponent()
        {
            Text            = "Schedulr for vMix — 24/7 Channel Automation";
            ClientSize      = new Size(746, 680);
            MinimumSize     = new Size(680, 540);
            AutoScaleMode   = AutoScaleMode.Dpi;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox     = false;
            MinimizeBox     = false;
            StartPosition   = FormStartPosition.CenterParent;
            BackColor       = BroadcastTheme.BgCanvas;
            ForeColor       = BroadcastTheme.TextPrimary;
            Font            = new Font("Segoe UI", 9.2f);

            // ── 1. Top Header ──
            var pnlHeader = new Panel { Dock = DockStyle.Top, Size = new Size(ClientSize.Width, 66), BackColor = BroadcastTheme.BgHeader };
            pnlHeader.Paint += (s, e) => {
                using var borderPen = new Pen(BroadcastTheme.BorderSubtle, 1);
                e.Graphics.DrawLine(borderPen, 0, pnlHeader.Height - 1, pnlHeader.Width, pnlHeader.Height - 1);
            };

            var lblTitle = new Label
            {
                Text      = "24/7 CHANNEL AUTOMATION & OVERLAYS",
                Font      = new Font("Segoe UI Semibold", 11.5f, FontStyle.Bold),
                ForeColor = BroadcastTheme.AccentAmber,
                Location  = new Point(18, 12),
                AutoSize  = true,
                UseMnemonic = false
            };
            var lblSubtitle = new Label
            {
                Text      = "Configure continuous music fallback, intro/outro bumpers, and periodic on-screen graphics.",
                Font      = new Font("Segoe UI", 8.5f),
                ForeColor = BroadcastTheme.TextSecondary,
                Location  = new Point(18, 37),
                AutoSize  = true
            };

            btnRefresh = new ModernButton
            {
                Text      = "Refresh Inputs",
                Location  = new Point(606, 17),
                Size      = new Size(124, 32),
                Anchor    = AnchorStyles.Top | AnchorStyles.Right,
                BackColor = BroadcastTheme.BgElevated,
                BorderColor = BroadcastTheme.BorderStrong,
                ForeColor = BroadcastTheme.AccentCyan,
                Font      = new Font("Segoe UI Semibold", 8.8f, FontStyle.Bold)
            };
            btnRefresh.Click += (_, _) => { _ = RefreshInputsAsync(); };

            pnlHeader.Controls.AddRange(new Control[] { lblTitle, lblSubtitle, btnRefresh });

            // ── 2. Bottom Footer (Action Buttons) ──
            var pnlFooter = new Panel { Dock = DockStyle.Bottom, Size = new Size(ClientSize.Width, 62), BackColor = BroadcastTheme.BgHeader };
            pnlFooter.Paint += (s, e) => {
                using var borderPen = new Pen(BroadcastTheme.BorderSubtle, 1);
                e.Graphics.DrawLine(borderPen, 0, 0, pnlFooter.Width, 0);
            };

            btnSave = new ModernButton
            {
                Text      = "Save & Activate Automation",
                Location  = new Point(18, 12),
                Size      = new Size(340, 38),
                BackColor = Color.FromArgb(16, 118, 80),
                BorderColor = BroadcastTheme.AccentGreen,
                ForeColor = Color.White,
                Font      = new Font("Segoe UI Semibold", 9.5f, FontStyle.Bold)
            };
            btnSave.Click += btnSave_Click;

            btnCancel = new ModernButton
            {
                Text      = "Close",
                Location  = new Point(580, 12),
                Size      = new Size(150, 38),
                Anchor    = AnchorStyles.Top | AnchorStyles.Right,
                BackColor = BroadcastTheme.BgElevated,
                BorderColor = BroadcastTheme.BorderStrong,
                ForeColor = BroadcastTheme.TextPrimary
            };
            btnCancel.Click += (_, _) => Close();

            pnlFooter.Controls.AddRange(new Control[] { btnSave, btnCancel });

            // ── 3. Middle content panel (fills remaining space between header & footer) ──
            var pnlContent = new Panel
            {
                Dock = DockStyle.Fill,
                Size = new Size(ClientSize.Width, ClientSize.Height - 66 - 62),
                AutoScroll = true,
                BackColor = BroadcastTheme.BgCanvas,
                Padding = new Padding(18, 12, 18, 16)
            };
            BroadcastTheme.ApplyDarkScrollbars(pnlContent);

            // ── Card 1: Continuous Music Playlist (Fallback) ──
            var card1 = new ModernCardPanel
            {
                CardTitle   = "1. CONTINUOUS 24/7 MUSIC LIST (FALLBACK)",
                AccentColor = BroadcastTheme.AccentGreen,
                Location    = new Point(18, 12),
                Size        = new Size(696, 152),
                Anchor      = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
            };

            chkEnableFallback = new CheckBox
            {
                Text      = "Enable 24/7 Fallback (play continuous music list whenever schedule is idle)",
                Location  = new Point(16, 36),
                Size      = new Size(650, 22),
                Font      = new Font("Segoe UI Semibold", 9.2f, FontStyle.Bold),
                ForeColor = BroadcastTheme.TextPrimary
            };

            var lblFallbackInput = new Label
            {
                Text      = "Select Fallback Music List Input:",
                Location  = new Point(16, 64),
                Size      = new Size(240, 18),
                ForeColor = BroadcastTheme.TextSecondary,
                Font      = new Font("Segoe UI", 8.5f)
            };
            cbFallbackInput = new ModernComboBox
            {
                Location = new Point(16, 84),
                Size     = new Size(424, 27)
            };
            BroadcastTheme.StyleComboBox(cbFallbackInput);
            cbFallbackInput.SelectedIndexChanged += (_, _) => UpdateFallbackCard();

            lblPlayoutStatus = new Label
            {
                Text      = "Status: Idle",
                Location  = new Point(452, 87),
                Size      = new Size(228, 22),
                Font      = new Font("Segoe UI Semibold", 8.8f, FontStyle.Bold),
                ForeColor = BroadcastTheme.AccentAmber
            };

            lblFallbackCard = new Label
            {
                Text      = "Select an input above",
                Location  = new Point(16, 118),
                Size      = new Size(664, 24),
                ForeColor = BroadcastTheme.AccentCyan,
                Font      = new Font("Consolas", 8.4f)
            };

            card1.Controls.AddRange(new Control[] { chkEnableFallback, lblFallbackInput, cbFallbackInput, lblPlayoutStatus, lblFallbackCard });

            // ── Card 2: Intro / Outro Bumpers ──
            var card2 = new ModernCardPanel
            {
                CardTitle   = "2. STATION MONTAGE & BUMPER BRIDGES",
                AccentColor = BroadcastTheme.AccentCyan,
                Location    = new Point(18, 176),
                Size        = new Size(696, 118)
            };

            var lblIntro = new Label
            {
                Text      = "Intro Bumper (Music -> Scheduled Show):",
                Location  = new Point(16, 36),
                Size      = new Size(320, 18),
                ForeColor = BroadcastTheme.TextSecondary,
                Font      = new Font("Segoe UI", 8.5f)
            };
            cbIntroBumper = new ModernComboBox
            {
                Location = new Point(16, 56),
                Size     = new Size(320, 27)
            };
            BroadcastTheme.StyleComboBox(cbIntroBumper);

            var lblOutro = new Label
            {
                Text      = "Outro Bumper (Show -> Music Fallback):",
                Location  = new Point(356, 36),
                Size      = new Size(320, 18),
                ForeColor = BroadcastTheme.TextSecondary,
                Font      = new Font("Segoe UI", 8.5f)
            };
            cbOutroBumper = new ModernComboBox
            {
                Location = new Point(356, 56),
                Size     = new Size(322, 27)
            };
            BroadcastTheme.StyleComboBox(cbOutroBumper);

            var lblBumperHint = new Label
            {
                Text      = "Optional: Leave as '(None)' for a direct crossfade between music and shows.",
                Location  = new Point(16, 90),
                Size      = new Size(660, 18),
                ForeColor = BroadcastTheme.TextMuted,
                Font      = new Font("Segoe UI", 8.2f, FontStyle.Italic)
            };

            card2.Controls.AddRange(new Control[] { lblIntro, cbIntroBumper, lblOutro, cbOutroBumper, lblBumperHint });

            // ── Card 3: Station Ident / Logo ──
            var card3 = new ModernCardPanel
            {
                CardTitle   = "3. PERIODIC STATION IDENT / LOGO OVERLAY",
                AccentColor = BroadcastTheme.AccentViolet,
                Location    = new Point(18, 306),
                Size        = new Size(696, 128),
                Anchor      = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
            };

            chkIdentOverlay = new CheckBox
            {
                Text      = "Enable Periodic Station Ident / Logo Bug on Screen",
                Location  = new Point(16, 36),
                Size      = new Size(420, 22),
                Font      = new Font("Segoe UI Semibold", 9.2f, FontStyle.Bold),
                ForeColor = BroadcastTheme.TextPrimary
            };

            var lblIdentInput = new Label { Text = "Ident / Logo Input:", Location = new Point(16, 66), Size = new Size(140, 18), ForeColor = BroadcastTheme.TextSecondary, Font = new Font("Segoe UI", 8.4f) };
            cbIdentInput = new ModernComboBox { Location = new Point(16, 86), Size = new Size(262, 27) };
            BroadcastTheme.StyleComboBox(cbIdentInput);

            var lblIdentCh = new Label { Text = "Overlay:", Location = new Point(288, 66), Size = new Size(65, 18), ForeColor = BroadcastTheme.TextSecondary, Font = new Font("Segoe UI", 8.4f) };
            cbIdentChannel = new ModernComboBox { Location = new Point(288, 86), Size = new Size(92, 27) };
            BroadcastTheme.StyleComboBox(cbIdentChannel);
            cbIdentChannel.Items.AddRange(new object[] { "Overlay 1", "Overlay 2", "Overlay 3", "Overlay 4" });
            cbIdentChannel.SelectedIndex = 0;

            var lblIdentInt = new Label { Text = "Every (m):", Location = new Point(388, 66), Size = new Size(72, 18), ForeColor = BroadcastTheme.TextSecondary, Font = new Font("Segoe UI", 8.4f) };
            nudIdentInterval = new NumericUpDown { Location = new Point(388, 86), Size = new Size(66, 26), Minimum = 1, Maximum = 120, Value = 15 };

            var lblIdentDur = new Label { Text = "Hold (s):", Location = new Point(464, 66), Size = new Size(65, 18), ForeColor = BroadcastTheme.TextSecondary, Font = new Font("Segoe UI", 8.4f) };
            nudIdentDuration = new NumericUpDown { Location = new Point(464, 86), Size = new Size(66, 26), Minimum = 2, Maximum = 60, Value = 10 };

            btnTestIdent = new ModernButton
            {
                Text      = "Test Ident",
                Location  = new Point(544, 84),
                Size      = new Size(134, 29),
                Anchor    = AnchorStyles.Top | AnchorStyles.Right,
                BackColor = BroadcastTheme.BgElevated,
                BorderColor = BroadcastTheme.BorderStrong,
                ForeColor = BroadcastTheme.AccentCyan,
                Font      = new Font("Segoe UI Semibold", 8.6f, FontStyle.Bold)
            };
            btnTestIdent.Click += btnTestIdent_Click;

            card3.Controls.AddRange(new Control[] { chkIdentOverlay, lblIdentInput, cbIdentInput, lblIdentCh, cbIdentChannel, lblIdentInt, nudIdentInterval, lblIdentDur, nudIdentDuration, btnTestIdent });

            // ── Card 4: Rundown / Up Next EPG Ticker ──
            var card4 = new ModernCardPanel
            {
                CardTitle   = "4. PROGRAM RUNDOWN & UP NEXT OVERLAY",
                AccentColor = BroadcastTheme.AccentAmber,
                Location    = new Point(18, 446),
                Size        = new Size(696, 128),
                Anchor      = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
            };

            chkRundownOverlay = new CheckBox
            {
                Text      = "Enable Periodic 'Up Next' Program Rundown Ticker",
                Location  = new Point(16, 36),
                Size      = new Size(450, 22),
                Font      = new Font("Segoe UI Semibold", 9.2f, FontStyle.Bold),
                ForeColor = BroadcastTheme.TextPrimary
            };

            var lblRdInput = new Label { Text = "GT Title / Ticker Input:", Location = new Point(16, 66), Size = new Size(160, 18), ForeColor = BroadcastTheme.TextSecondary, Font = new Font("Segoe UI", 8.4f) };
            cbRundownInput = new ModernComboBox { Location = new Point(16, 86), Size = new Size(262, 27) };
            BroadcastTheme.StyleComboBox(cbRundownInput);

            var lblRdCh = new Label { Text = "Overlay:", Location = new Point(288, 66), Size = new Size(65, 18), ForeColor = BroadcastTheme.TextSecondary, Font = new Font("Segoe UI", 8.4f) };
            cbRundownChannel = new ModernComboBox { Location = new Point(288, 86), Size = new Size(92, 27) };
            BroadcastTheme.StyleComboBox(cbRundownChannel);
            cbRundownChannel.Items.AddRange(new object[] { "Overlay 1", "Overlay 2", "Overlay 3", "Overlay 4" });
            cbRundownChannel.SelectedIndex = 1;

            var lblRdInt = new Label { Text = "Every (m):", Location = new Point(388, 66), Size = new Size(72, 18), ForeColor = BroadcastTheme.TextSecondary, Font = new Font("Segoe UI", 8.4f) };
            nudRundownInterval = new NumericUpDown { Location = new Point(388, 86), Size = new Size(66, 26), Minimum = 1, Maximum = 120, Value = 20 };

            var lblRdDur = new Label { Text = "Hold (s):", Location = new Point(464, 66), Size = new Size(65, 18), ForeColor = BroadcastTheme.TextSecondary, Font = new Font("Segoe UI", 8.4f) };
            nudRundownDuration = new NumericUpDown { Location = new Point(464, 86), Size = new Size(66, 26), Minimum = 2, Maximum = 60, Value = 15 };

            btnTestRundown = new ModernButton
            {
                Text      = "Test EPG",
                Location  = new Point(544, 84),
                Size      = new Size(134, 29),
                Anchor    = AnchorStyles.Top | AnchorStyles.Right,
                BackColor = BroadcastTheme.BgElevated,
                BorderColor = BroadcastTheme.BorderStrong,
                ForeColor = BroadcastTheme.AccentCyan,
                Font      = new Font("Segoe UI Semibold", 8.6f, FontStyle.Bold)
            };
            btnTestRundown.Click += btnTestRundown_Click;

            card4.Controls.AddRange(new Control[] { chkRundownOverlay, lblRdInput, cbRundownInput, lblRdCh, cbRundownChannel, lblRdInt, nudRundownInterval, lblRdDur, nudRundownDuration, btnTestRundown });

            pnlContent.Controls.AddRange(new Control[] { card1, card2, card3, card4 });

            Controls.Add(pnlContent);
            Controls.Add(pnlFooter);
            Controls.Add(pnlHeader);
        }

        /// <summary>
        /// Rebuilds all five input dropdowns from _allInputs and then reselects the saved GUIDs. It
        /// runs on construction and after every refresh, so any unsaved edits in the dialog are
        /// replaced by the saved values.
        /// </summary>
        private void ApplySavedSettingsToUi()
        {
            // The fallback list has no "(None)" entry, and VideoList inputs are sorted to the top.
            PopulateInputDropdown(cbFallbackInput, _allInputs, filterVideoList: true);
            PopulateInputDropdown(cbIntroBumper, _allInputs, filterVideoList: false, includeNone: true);
            PopulateInputDropdown(cbOutroBumper, _allInputs, filterVideoList: false, includeNone: true);
            PopulateInputDropdown(cbIdentInput,  _allInputs, filterVideoList: false, includeNone: true);
            PopulateInputDropdown(cbRundownInput, _allInputs, filterVideoList: false, includeNone: true);

            var s = _engine.Settings;

            chkEnableFallback.Checked = s.FallbackEnabled;
            // If no item carries the saved GUID, the selection stays on the first item that
            // PopulateInputDropdown picked.
            SelectDropdownByGuid(cbFallbackInput, s.FallbackInputGuid);
            SelectDropdownByGuid(cbIntroBumper, s.IntroBumperGuid);
            SelectDropdownByGuid(cbOutroBumper, s.OutroBumperGuid);

            chkIdentOverlay.Checked = s.IdentOverlayEnabled;
            SelectDropdownByGuid(cbIdentInput, s.IdentOverlayGuid);
            // NumericUpDown.Value and SelectedIndex throw when given out-of-range values, hence
            // the clamps. A stored channel of 0 gives Clamp(-1,0,3)=0 (Overlay 1); a stored 7
            // gives 3 (Overlay 4).
            cbIdentChannel.SelectedIndex = Math.Clamp(s.IdentOverlayChannel - 1, 0, 3);
            nudIdentInterval.Value = Math.Clamp(s.IdentIntervalMinutes, 1, 120);
            nudIdentDuration.Value = Math.Clamp(s.IdentDurationSeconds, 2, 60);

            chkRundownOverlay.Checked = s.RundownOverlayEnabled;
            SelectDropdownByGuid(cbRundownInput, s.RundownOverlayGuid);
            cbRundownChannel.SelectedIndex = Math.Clamp(s.RundownOverlayChannel - 1, 0, 3);
            nudRundownInterval.Value = Math.Clamp(s.RundownOverlayIntervalMinutes, 1, 120);
            nudRundownDuration.Value = Math.Clamp(s.RundownOverlayDurationSeconds, 2, 60);

            UpdateFallbackCard();
        }

        /// <summary>
        /// Loads the current vMix inputs and rebuilds the dropdowns. The refresh button stays
        /// disabled for the whole call, so a second query cannot start while one is running.
        /// </summary>
        private async Task RefreshInputsAsync()
        {
            btnRefresh.Enabled = false;
            lblFallbackCard.Text = "Querying vMix inputs...";

            try
            {
                // The query runs on the thread pool; the await resumes on the UI thread, which is
                // where the controls are then changed.
                var liveInputs = await Task.Run(() => _engine.GetLivevMixInputs());
                // The dialog may have been closed while the query ran.
                if (IsDisposed) return;

                _allInputs = liveInputs;
                ApplySavedSettingsToUi();
            }
            finally
            {
                if (!IsDisposed) btnRefresh.Enabled = true;
            }
        }

        /// <summary>
        /// Items are DropdownItem objects, and the combo box shows their ToString text. With
        /// filterVideoList, the sort key is 0 for VideoList and 1 otherwise, then the input number:
        /// inputs #3 VideoList, #1 Video and #2 VideoList come out as #2, #3, #1. D2 pads numbers
        /// below ten, so input 5 shows as "#05".
        /// </summary>
        private static void PopulateInputDropdown(ModernComboBox cb, List<vMixInput> inputs, bool filterVideoList = false, bool includeNone = false)
        {
            cb.Items.Clear();

            if (includeNone)
            {
                // An empty Guid marks "no input"; the test handlers and the save checks treat it
                // that way.
                cb.Items.Add(new DropdownItem { Text = "(None / Disabled)", Guid = "" });
            }

            var sorted = filterVideoList
                ? inputs.OrderBy(x => !x.Type.Equals("VideoList", StringComparison.OrdinalIgnoreCase) ? 1 : 0)
                        .ThenBy(x => x.Number).ToList()
                : inputs.OrderBy(x => x.Number).ToList();

            foreach (var input in sorted)
            {
                string prefix = input.Type.Equals("VideoList", StringComparison.OrdinalIgnoreCase) ? "[LIST] " : "";
                cb.Items.Add(new DropdownItem
                {
                    Text = $"{prefix}#{input.Number:D2}: {input.Name} ({input.Type})",
                    Guid = input.Guid,
                    Input = input
                });
            }

            // Clearing the items resets the selection to -1, so a non-empty list always ends up
            // with its first entry selected.
            if (cb.Items.Count > 0 && cb.SelectedIndex < 0)
                cb.SelectedIndex = 0;
        }

        /// <summary>
        /// An empty GUID selects the first entry, which is "(None)" where it exists. GUIDs are
        /// compared case-insensitively, and no match leaves the selection unchanged.
        /// </summary>
        private static void SelectDropdownByGuid(ModernComboBox cb, string guid)
        {
            if (string.IsNullOrEmpty(guid))
            {
                if (cb.Items.Count > 0)
                    cb.SelectedIndex = 0;
                return;
            }

            for (int i = 0; i < cb.Items.Count; i++)
            {
                if (cb.Items[i] is DropdownItem item && item.Guid.Equals(guid, StringComparison.OrdinalIgnoreCase))
                {
                    cb.SelectedIndex = i;
                    return;
                }
            }
        }

        private void UpdateFallbackCard()
        {
            // The "(None)" entry has no Input, so it falls through to the "no fallback" text.
            if (cbFallbackInput.SelectedItem is DropdownItem item && item.Input != null)
            {
                lblFallbackCard.Text = $"vMix Input #{item.Input.Number} ({item.Input.Type}) | Key: {item.Input.Guid} | State: {item.Input.State}";
            }
            else
            {
                lblFallbackCard.Text = "No fallback input selected.";
            }

            // Status metrics
            lblPlayoutStatus.Text = _engine.IsInFallbackMode
                ? "● ON AIR: MUSIC FALLBACK"
                : (_engine.CurrentlyOnAir != null ? "● ON AIR: SCHEDULED SHOW" : "● STATUS: IDLE");
            lblPlayoutStatus.ForeColor = _engine.IsInFallbackMode ? BroadcastTheme.AccentGreen : BroadcastTheme.AccentAmber;
        }

        /// <summary>
        /// Channel, hold time and GUID are copied into locals before any background work, so worker
        /// threads never read the controls. The vMix call runs off the UI thread, and only after it
        /// completes is the button disabled.
        /// </summary>
        private async void btnTestIdent_Click(object? sender, EventArgs e)
        {
            if (cbIdentInput.SelectedItem is DropdownItem item && !string.IsNullOrEmpty(item.Guid))
            {
                int channel = cbIdentChannel.SelectedIndex + 1;
                int duration = (int)nudIdentDuration.Value;
                string guid = item.Guid;

                // ── Fire-and-forget with no synchronous vMix calls on UI thread ──
                await Task.Run(() => _engine.WebClient.TriggerOverlay(channel, guid, true));
                btnTestIdent.Enabled = false;

                // Not awaited, so the message box appears at once, and the overlay goes off after
                // the hold time even while the box is still open. For example, a hold of 10 gives
                // Task.Delay(10000).
                _ = Task.Run(async () =>
                {
                    // ConfigureAwait(false) keeps the rest of the task on a pool thread, so
                    // re-enabling the button must go through BeginInvoke.
                    await Task.Delay(duration * 1000).ConfigureAwait(false);
                    _engine.WebClient.TriggerOverlay(channel, guid, false);
                    // BeginInvoke needs a window handle. The catch covers the form closing between
                    // this check and the call.
                    if (!IsDisposed && IsHandleCreated)
                    {
                        try { BeginInvoke(() => { if (!IsDisposed) btnTestIdent.Enabled = true; }); } catch { }
                    }
                });

                MessageBox.Show($"Fired test ident overlay on Overlay {channel} for {duration} seconds.", "Overlay Test", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            else
            {
                MessageBox.Show("Please select an Ident / Logo input first.", "No Selection", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Works like the ident test, but first writes "up next" text into the title input. Items
        /// at 14:05 "News" and 15:00 "Film" give "NEXT: 02:05 PM News  •  NEXT: 03:00 PM Film".
        /// With no queued or preloaded items, fixed sample text is used.
        /// </summary>
        private async void btnTestRundown_Click(object? sender, EventArgs e)
        {
            if (cbRundownInput.SelectedItem is DropdownItem item && !string.IsNullOrEmpty(item.Guid))
            {
                int channel = cbRundownChannel.SelectedIndex + 1;
                int duration = (int)nudRundownDuration.Value;
                string guid = item.Guid;
                // The two earliest items that are still Queued or Preloaded make up the ticker text.
                var upcoming = _engine.GetPlaylistSnapshot()
                    .Where(x => x.State == PlaybackState.Queued || x.State == PlaybackState.Preloaded)
                    .OrderBy(x => x.EventStart)
                    .Take(2)
                    .ToList();
                string epgText = upcoming.Count > 0
                    ? string.Join("  •  ", upcoming.Select(x => $"NEXT: {x.EventStart:hh:mm tt} {x.Title}"))
                    : "NEXT: 10:00 AM Morning Show  •  11:30 AM Feature Program";

                // ── Fire-and-forget with no synchronous vMix calls on UI thread ──
                await Task.Run(() =>
                {
                    // The text is set before the overlay is switched on, so the ticker appears
                    // with the new text.
                    _engine.WebClient.SetTitleText(guid, epgText);
                    _engine.WebClient.TriggerOverlay(channel, guid, true);
                });
                btnTestRundown.Enabled = false;

                _ = Task.Run(async () =>
                {
                    await Task.Delay(duration * 1000).ConfigureAwait(false);
                    _engine.WebClient.TriggerOverlay(channel, guid, false);
                    if (!IsDisposed && IsHandleCreated)
                    {
                        try { BeginInvoke(() => { if (!IsDisposed) btnTestRundown.Enabled = true; }); } catch { }
                    }
                });

                MessageBox.Show($"Updated title text and fired test EPG overlay on Overlay {channel} for {duration} seconds.", "EPG Test", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            else
            {
                MessageBox.Show("Please select a GT Title / Ticker input first.", "No Selection", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Each enabled feature without an input aborts the save with a warning, before any setting
        /// is touched. After that, every field is assigned and Save is called once.
        /// </summary>
        private void btnSave_Click(object? sender, EventArgs e)
        {
            // ── Validate fallback requires a music input ──
            var fallbackItem = cbFallbackInput.SelectedItem as DropdownItem;
            var identItem = cbIdentInput.SelectedItem as DropdownItem;
            var rdItem = cbRundownInput.SelectedItem as DropdownItem;

            if (chkEnableFallback.Checked)
            {
                // An empty dropdown gives a null item, and ?. turns that into a null Guid, which
                // also fails this check.
                if (string.IsNullOrEmpty(fallbackItem?.Guid))
                {
                    MessageBox.Show("Please select a vMix Fallback Music input or uncheck Fallback.", "Fallback Input Required", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
            }

            if (chkIdentOverlay.Checked)
            {
                if (string.IsNullOrEmpty(identItem?.Guid))
                {
                    MessageBox.Show("Please select a Station Ident overlay input or uncheck Station Ident.", "Ident Input Required", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
            }

            if (chkRundownOverlay.Checked)
            {
                if (string.IsNullOrEmpty(rdItem?.Guid))
                {
                    MessageBox.Show("Please select an Up Next EPG input or uncheck Rundown Ticker.", "EPG Input Required", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
            }

            // ── Save all settings ──
            var s = _engine.Settings;

            s.FallbackEnabled = chkEnableFallback.Checked;
            // Only an entry backed by a real input replaces the saved fallback; otherwise the
            // stored GUID and name are kept.
            if (cbFallbackInput.SelectedItem is DropdownItem fDrop && fDrop.Input != null)
            {
                s.FallbackInputGuid = fDrop.Guid;
                s.FallbackInputName = fDrop.Input.Name;
            }

            // With no vMix inputs loaded only "(None)" is on offer, so the saved inputs are kept.
            bool inputsLoaded = _allInputs.Count > 0;
            if (inputsLoaded && cbIntroBumper.SelectedItem is DropdownItem ibDrop)
            {
                // Choosing "(None)" stores an empty GUID and name, which clears the bumper.
                s.IntroBumperGuid = ibDrop.Guid;
                s.IntroBumperName = ibDrop.Input?.Name ?? "";
            }

            if (inputsLoaded && cbOutroBumper.SelectedItem is DropdownItem obDrop)
            {
                s.OutroBumperGuid = obDrop.Guid;
                s.OutroBumperName = obDrop.Input?.Name ?? "";
            }

            s.IdentOverlayEnabled = chkIdentOverlay.Checked;
            if (inputsLoaded && cbIdentInput.SelectedItem is DropdownItem idDrop)
            {
                s.IdentOverlayGuid = idDrop.Guid;
                s.IdentOverlayName = idDrop.Input?.Name ?? "";
            }
            // The dropdown index 0–3 maps to vMix overlay numbers 1–4, the inverse of the mapping
            // in ApplySavedSettingsToUi.
            s.IdentOverlayChannel = cbIdentChannel.SelectedIndex + 1;
            s.IdentIntervalMinutes = (int)nudIdentInterval.Value;
            s.IdentDurationSeconds = (int)nudIdentDuration.Value;

            s.RundownOverlayEnabled = chkRundownOverlay.Checked;
            if (inputsLoaded && cbRundownInput.SelectedItem is DropdownItem rdDrop)
            {
                s.RundownOverlayGuid = rdDrop.Guid;
                s.RundownOverlayName = rdDrop.Input?.Name ?? "";
            }
            s.RundownOverlayChannel = cbRundownChannel.SelectedIndex + 1;
            s.RundownOverlayIntervalMinutes = (int)nudRundownInterval.Value;
            s.RundownOverlayDurationSeconds = (int)nudRundownDuration.Value;

            s.Save();

            MessageBox.Show("24/7 Channel Automation settings saved and activated!", "Saved", MessageBoxButtons.OK, MessageBoxIcon.Information);
            Close();
        }

        /// <summary>
        /// The Text property is what the combo box displays through ToString. Guid is empty and
        /// Input is null only for the "(None / Disabled)" entry.
        /// </summary>
        private class DropdownItem
        {
            public string Text { get; set; } = "";
            public string Guid { get; set; } = "";
            public vMixInput? Input { get; set; }
            public override string ToString() => Text;
        }
    }
}
