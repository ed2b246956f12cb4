/*
 * Collects an air date, start time, duration, source and bumper choices, and on confirmation
 * builds a vMixEvent exposed through ResultEvent with DialogResult.OK. The start and duration
 * boxes are parsed by TryParseClockSpan in three places: the live window preview, the +N minute
 * buttons and the final submit. All three therefore accept the same formats. vMix inputs are
 * fetched on a worker thread once the form is shown, and again on Refresh, then marshalled back to
 * fill the source and bumper dropdowns. Picking a video file probes it in the background and may
 * fill in the title and duration, and the checked radio button decides which source becomes the
 * event's path and GUID.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Schedulr
{
    /// <summary>
    /// Dialog to configure and add a scheduled program time-slot airing.
    /// </summary>
    public class ScheduleShowDialog : Form
    {
        private readonly PlayoutEngine _engine;

        public ScheduleShowDialog(PlayoutEngine engine, string initialType = "live", DateTime? initialDate = default)
        {
            _engine = engine;

            InitializeComponent();
            BroadcastTheme.StyleDialog(this);

            if (initialDate.HasValue)
            {
                // Only the date part is kept; the clock time always comes from the start-time box.
                dtpDate.Value = initialDate.Value.Date;
            }
            
            // Any value other than "video" falls through to the live-input source.
            if (initialType == "video")
            {
                rbVideoFile.Checked = true;
            }
            else
            {
                // rbLiveInput is already checked by InitializeComponent, so this raises no
                // CheckedChanged; ItemSourceChanged is therefore called explicitly below to set
                // the enabled states.
                rbLiveInput.Checked = true;
            }

            ItemSourceChanged();

            // Loading waits for Shown so the window handle exists; LoadInputs drops results if
            // BeginInvoke has no handle to post to.
            this.Shown += (_, _) => LoadInputs();
            // Refreshes the preview because dtpDate may have been changed above after the text
            // boxes were filled.
            UpdateWindowPreview();
        }

        private DateTimePicker dtpDate = null!;
        private TextBox tbStartTime = null!;
        private TextBox tbDuration = null!;
        private Label lblWindowPreview = null!;

        private RadioButton rbLiveInput = null!;
        private RadioButton rbVideoFile = null!;
        private RadioButton rbVideoList = null!;

        private ModernComboBox cbLiveInputs = null!;
        private ModernButton btnRefreshInputs = null!;
        
        private TextBox tbVideoPath = null!;
        private ModernButton btnBrowseVideo = null!;

        private ModernComboBox cbVideoLists = null!;

        private TextBox tbTitle = null!;
        private ModernComboBox cbTransition = null!;
        private NumericUpDown nudTransTime = null!;
        private ModernComboBox cbIntroBumper = null!;
        private ModernComboBox cbOutroBumper = null!;
        private ModernButton btnSchedule = null!;
        private ModernButton btnCancel = null!;

        /// <summary>
        /// Latest poll result, replaced on the UI thread by LoadInputs and read only by
        /// PopulateInputDropdowns.
        /// </summary>
        private List<vMixInput> _allInputs = new List<vMixInput>();
        /// <summary>
        /// Stays null unless btnSchedule_Click passes all validation; callers should read it only
        /// after an OK result.
        /// </summary>
        public vMixEvent? ResultEvent { get; private set; }

        private void InitializeComponent()
        {
            this.Text = "Schedulr for vMix — Schedule Program Time-Slot";
            this.ClientSize = new Size(696, 684);
            this.MinimumSize = new Size(640, 560);
            this.AutoScaleMode = AutoScaleMode.Dpi;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.BackColor = BroadcastTheme.BgCanvas;
            this.ForeColor = BroadcastTheme.TextPrimary;
            this.Font = new Font("Segoe UI", 9.2f);

            var pnlHeader = new Panel { Dock = DockStyle.Top, Size = new Size(this.ClientSize.Width, 64), BackColor = BroadcastTheme.BgHeader };
            pnlHeader.Paint += (s, e) =>
            {
                using var pen = new Pen(BroadcastTheme.BorderSubtle, 1);
                e.Graphics.DrawLine(pen, 0, pnlHeader.Height - 1, pnlHeader.Width, pnlHeader.Height - 1);
            };

            var lblTitle = new Label
            {
                Text = "SCHEDULE BROADCAST TIME-SLOT (24/7 CHANNEL)",
                Font = new Font("Segoe UI Semibold", 11.5f, FontStyle.Bold),
                ForeColor = BroadcastTheme.AccentCyan,
                Location = new Point(18, 12),
                AutoSize = true
            };

            var lblSub = new Label
            {
                Text = "Set air time, duration, and source. Outside scheduled windows, 24/7 fallback audio plays automatically.",
                Font = new Font("Segoe UI", 8.2f),
                ForeColor = BroadcastTheme.TextSecondary,
                Location = new Point(18, 36),
                AutoSize = true
            };

            pnlHeader.Controls.AddRange(new Control[] { lblTitle, lblSub });

            var pnlFooter = new Panel { Dock = DockStyle.Bottom, Size = new Size(this.ClientSize.Width, 62), BackColor = BroadcastTheme.BgHeader };
            pnlFooter.Paint += (s, e) =>
            {
                using var pen = new Pen(BroadcastTheme.BorderSubtle, 1);
                e.Graphics.DrawLine(pen, 0, 0, pnlFooter.Width, 0);
            };

            btnSchedule = new ModernButton { Text = "Schedule This Show", Location = new Point(378, 12), Size = new Size(190, 38), Anchor = AnchorStyles.Right | AnchorStyles.Bottom, BackColor = BroadcastTheme.AccentBlue, BorderColor = BroadcastTheme.AccentCyan, ForeColor = Color.White, Font = new Font("Segoe UI Semibold", 9.5f, FontStyle.Bold) };
            btnSchedule.Click += btnSchedule_Click;

            btnCancel = new ModernButton { Text = "Cancel", Location = new Point(576, 12), Size = new Size(106, 38), Anchor = AnchorStyles.Right | AnchorStyles.Bottom, BackColor = BroadcastTheme.BgElevated, BorderColor = BroadcastTheme.BorderStrong, ForeColor = BroadcastTheme.TextPrimary };
            btnCancel.Click += (s, e) => { this.DialogResult = DialogResult.Cancel; this.Close(); };

            pnlFooter.Controls.AddRange(new Control[] { btnSchedule, btnCancel });

            var pnlScroll = new Panel
            {
                Dock = DockStyle.Fill,
                Size = new Size(this.ClientSize.Width, this.ClientSize.Height - 64 - 62),
                AutoScroll = true,
                BackColor = BroadcastTheme.BgCanvas,
                Padding = new Padding(16, 12, 16, 14)
            };
            BroadcastTheme.ApplyDarkScrollbars(pnlScroll);

            // 1. TIME SLOT & DURATION
            var cardTime = new ModernCardPanel
            {
                CardTitle = "1. SCHEDULED AIR TIME & DURATION",
                AccentColor = BroadcastTheme.AccentCyan,
                Location = new Point(16, 12),
                Size = new Size(642, 184),
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
            };

            var lblDate = new Label { Text = "Broadcast Date:", Location = new Point(16, 36), Size = new Size(120, 18), ForeColor = BroadcastTheme.TextSecondary, Font = new Font("Segoe UI", 8.4f) };
            dtpDate = new DateTimePicker { Location = new Point(16, 56), Size = new Size(148, 26), Format = DateTimePickerFormat.Short, Value = DateTime.Today };
            dtpDate.ValueChanged += (s, e) => UpdateWindowPreview();

            var startDefault = DateTime.Now.AddMinutes(5);
            startDefault = new DateTime(startDefault.Year, startDefault.Month, startDefault.Day, startDefault.Hour, startDefault.Minute, 0);

            var lblStart = new Label { Text = "Start Time (HH:mm:ss):", Location = new Point(180, 36), Size = new Size(160, 18), ForeColor = BroadcastTheme.TextSecondary, Font = new Font("Segoe UI", 8.4f) };
            tbStartTime = new TextBox { Location = new Point(180, 56), Size = new Size(130, 26), BackColor = BroadcastTheme.BgWell, ForeColor = BroadcastTheme.AccentCyan, Font = new Font("Consolas", 10.5f, FontStyle.Bold), Text = startDefault.ToString("HH:mm:ss") };
            tbStartTime.TextChanged += (s, e) => UpdateWindowPreview();

            var lblDur = new Label { Text = "Duration (HH:mm:ss):", Location = new Point(328, 36), Size = new Size(150, 18), ForeColor = BroadcastTheme.TextSecondary, Font = new Font("Segoe UI", 8.4f) };
            tbDuration = new TextBox { Location = new Point(328, 56), Size = new Size(124, 26), BackColor = BroadcastTheme.BgWell, ForeColor = BroadcastTheme.TextPrimary, Font = new Font("Consolas", 10.5f), Text = "00:30:00" };
            tbDuration.TextChanged += (s, e) => UpdateWindowPreview();

            var btnN00 = CreatePresetBtn("Next :00", 16, 92, 92, 26);
            btnN00.Click += (s, e) =>
            {
                var now = DateTime.Now.AddHours(1);
                var next = new DateTime(now.Year, now.Month, now.Day, now.Hour, 0, 0);
                dtpDate.Value = next.Date;
                tbStartTime.Text = next.ToString("HH:mm:ss");
            };

            var btnN30 = CreatePresetBtn("Next :30", 114, 92, 92, 26);
            btnN30.Click += (s, e) =>
            {
                var now = DateTime.Now;
                DateTime next;
                if (now.Minute < 30)
                {
                    next = new DateTime(now.Year, now.Month, now.Day, now.Hour, 30, 0);
                }
                else
                {
                    var nextHour = new DateTime(now.Year, now.Month, now.Day, now.Hour, 0, 0).AddHours(1);
                    next = nextHour.AddMinutes(30);
                }
                dtpDate.Value = next.Date;
                tbStartTime.Text = next.ToString("HH:mm:ss");
            };

            var btnP5 = CreatePresetBtn("+5m", 212, 92, 62, 26);
            btnP5.Click += (s, e) => AdjustStartTime(5);
            var btnP15 = CreatePresetBtn("+15m", 280, 92, 64, 26);
            btnP15.Click += (s, e) => AdjustStartTime(15);
            var btnP30 = CreatePresetBtn("+30m", 350, 92, 64, 26);
            btnP30.Click += (s, e) => AdjustStartTime(30);
            var btnP60 = CreatePresetBtn("+1h", 420, 92, 58, 26);
            btnP60.Click += (s, e) => AdjustStartTime(60);

            var btnNow = CreatePresetBtn("NOW", 484, 92, 74, 26, Color.FromArgb(175, 34, 44), BroadcastTheme.AccentRed);
            btnNow.Click += (s, e) =>
            {
                var now = DateTime.Now.AddSeconds(2);
                dtpDate.Value = now.Date;
                tbStartTime.Text = now.ToString("HH:mm:ss");
            };

            var btnD15 = CreatePresetBtn("15m", 16, 124, 54, 24);
            btnD15.Click += (s, e) => { tbDuration.Text = "00:15:00"; };
            var btnD30 = CreatePresetBtn("30m", 76, 124, 54, 24);
            btnD30.Click += (s, e) => { tbDuration.Text = "00:30:00"; };
            var btnD45 = CreatePresetBtn("45m", 136, 124, 54, 24);
            btnD45.Click += (s, e) => { tbDuration.Text = "00:45:00"; };
            var btnD60 = CreatePresetBtn("1 Hour", 196, 124, 72, 24);
            btnD60.Click += (s, e) => { tbDuration.Text = "01:00:00"; };
            var btnD120 = CreatePresetBtn("2 Hours", 274, 124, 76, 24);
            btnD120.Click += (s, e) => { tbDuration.Text = "02:00:00"; };

            lblWindowPreview = new Label
            {
                Text = "Window: Calculating...",
                Location = new Point(16, 155),
                Size = new Size(610, 20),
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
                Font = new Font("Segoe UI Semibold", 8.8f, FontStyle.Bold),
                ForeColor = BroadcastTheme.AccentCyan
            };

            cardTime.Controls.AddRange(new Control[] {
                lblDate, dtpDate, lblStart, tbStartTime, lblDur, tbDuration,
                btnN00, btnN30, btnP5, btnP15, btnP30, btnP60, btnNow,
                btnD15, btnD30, btnD45, btnD60, btnD120, lblWindowPreview
            });

            // 2. SCHEDULED ITEM SOURCE
            var cardSource = new ModernCardPanel
            {
                CardTitle = "2. SELECT ITEM / SOURCE TO AIR",
                AccentColor = BroadcastTheme.AccentGreen,
                Location = new Point(16, 208),
                Size = new Size(642, 218),
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
            };

            rbLiveInput = new RadioButton { Text = "vMix Live Input / Capture (Camera, SDI, NDI, Audio)", Location = new Point(16, 34), Size = new Size(440, 24), Checked = true, Font = new Font("Segoe UI Semibold", 9.0f, FontStyle.Bold) };
            rbLiveInput.CheckedChanged += (s, e) => ItemSourceChanged();

            cbLiveInputs = new ModernComboBox { Location = new Point(36, 62), Size = new Size(472, 27), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
            StyleInputComboBox(cbLiveInputs);
            cbLiveInputs.SelectedIndexChanged += (s, e) => {
                if (rbLiveInput.Checked && cbLiveInputs.SelectedItem is vMixInput sel)
                {
                    tbTitle.Text = sel.Name;
                }
            };

            btnRefreshInputs = new ModernButton { Text = "Refresh", Location = new Point(518, 60), Size = new Size(106, 28), Anchor = AnchorStyles.Top | AnchorStyles.Right, BackColor = BroadcastTheme.BgElevated, BorderColor = BroadcastTheme.BorderStrong, ForeColor = BroadcastTheme.AccentCyan, Font = new Font("Segoe UI Semibold", 8.5f, FontStyle.Bold) };
            btnRefreshInputs.Click += (s, e) => LoadInputs();

            rbVideoFile = new RadioButton { Text = "Video File from Disk (MP4, MKV, MOV, TS)", Location = new Point(16, 97), Size = new Size(440, 24), Font = new Font("Segoe UI Semibold", 9.0f, FontStyle.Bold) };
            rbVideoFile.CheckedChanged += (s, e) => ItemSourceChanged();

            tbVideoPath = new TextBox { Location = new Point(36, 124), Size = new Size(472, 26), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right, BackColor = BroadcastTheme.BgWell, ForeColor = BroadcastTheme.TextPrimary, ReadOnly = true };

            btnBrowseVideo = new ModernButton { Text = "Browse...", Location = new Point(518, 122), Size = new Size(106, 28), Anchor = AnchorStyles.Top | AnchorStyles.Right, BackColor = BroadcastTheme.AccentBlue, BorderColor = BroadcastTheme.AccentCyan, ForeColor = Color.White, Font = new Font("Segoe UI Semibold", 8.5f, FontStyle.Bold) };
            btnBrowseVideo.Click += btnBrowseVideo_Click;

            rbVideoList = new RadioButton { Text = "vMix Video List Input", Location = new Point(16, 159), Size = new Size(440, 24), Font = new Font("Segoe UI Semibold", 9.0f, FontStyle.Bold) };
            rbVideoList.CheckedChanged += (s, e) => ItemSourceChanged();

            cbVideoLists = new ModernComboBox { Location = new Point(36, 184), Size = new Size(588, 27), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
            StyleInputComboBox(cbVideoLists);
            cbVideoLists.SelectedIndexChanged += (s, e) => {
                if (rbVideoList.Checked && cbVideoLists.SelectedItem is vMixInput sel)
                {
                    tbTitle.Text = sel.Name;
                }
            };

            cardSource.Controls.AddRange(new Control[] {
                rbLiveInput, cbLiveInputs, btnRefreshInputs,
                rbVideoFile, tbVideoPath, btnBrowseVideo,
                rbVideoList, cbVideoLists
            });

            // 3. METADATA & BUMPERS
            var cardMeta = new ModernCardPanel
            {
                CardTitle = "3. SHOW TITLE, TRANSITION & BUMPERS",
                AccentColor = BroadcastTheme.AccentAmber,
                Location = new Point(16, 438),
                Size = new Size(642, 162),
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
            };

            var lblShowTitle = new Label { Text = "Program / Show Title:", Location = new Point(16, 36), Size = new Size(160, 18), ForeColor = BroadcastTheme.TextSecondary, Font = new Font("Segoe UI", 8.4f) };
            tbTitle = new TextBox { Location = new Point(16, 56), Size = new Size(358, 26), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right, BackColor = BroadcastTheme.BgWell, ForeColor = BroadcastTheme.TextPrimary };

            var lblTrans = new Label { Text = "Transition:", Location = new Point(388, 36), Size = new Size(90, 18), Anchor = AnchorStyles.Top | AnchorStyles.Right, ForeColor = BroadcastTheme.TextSecondary, Font = new Font("Segoe UI", 8.4f) };
            cbTransition = new ModernComboBox { Location = new Point(388, 56), Size = new Size(138, 27), Anchor = AnchorStyles.Top | AnchorStyles.Right };
            BroadcastTheme.StyleComboBox(cbTransition);
            cbTransition.Items.AddRange(new object[] { "Fade (Mix)", "Cut", "Merge", "Wipe", "Slide", "Zoom" });
            cbTransition.SelectedIndex = 0;

            nudTransTime = new NumericUpDown { Location = new Point(536, 56), Size = new Size(88, 26), Anchor = AnchorStyles.Top | AnchorStyles.Right, Minimum = 0, Maximum = 5000, Value = 1000 };
            cbTransition.SelectedIndexChanged += (s, e) => {
                bool isCut = string.Equals(cbTransition.SelectedItem?.ToString(), "Cut", StringComparison.OrdinalIgnoreCase);
                nudTransTime.Enabled = !isCut;
            };

            var lblIntro = new Label { Text = "Intro Bumper (Music -> Show):", Location = new Point(16, 94), Size = new Size(280, 18), ForeColor = BroadcastTheme.TextSecondary, Font = new Font("Segoe UI", 8.4f) };
            cbIntroBumper = new ModernComboBox { Location = new Point(16, 114), Size = new Size(294, 27) };
            StyleInputComboBox(cbIntroBumper);

            var lblOutro = new Label { Text = "Outro Bumper (Show -> Music):", Location = new Point(326, 94), Size = new Size(280, 18), ForeColor = BroadcastTheme.TextSecondary, Font = new Font("Segoe UI", 8.4f) };
            cbOutroBumper = new ModernComboBox { Location = new Point(326, 114), Size = new Size(298, 27) };
            StyleInputComboBox(cbOutroBumper);

            cardMeta.Controls.AddRange(new Control[] {
                lblShowTitle, tbTitle, lblTrans, cbTransition, nudTransTime,
                lblIntro, cbIntroBumper, lblOutro, cbOutroBumper
            });

            pnlScroll.Controls.AddRange(new Control[] { cardTime, cardSource, cardMeta });
            this.Controls.Add(pnlScroll);
            this.Controls.Add(pnlFooter);
            this.Controls.Add(pnlHeader);
        }

        /// <summary>
        /// Null colours fall back to the elevated background and strong border, so only the NOW
        /// button passes its own red pair.
        /// </summary>
        private static ModernButton CreatePresetBtn(string text, int x, int y, int w, int h, Color? bg = null, Color? border = null)
        {
            return new ModernButton
            {
                Text = text,
                Location = new Point(x, y),
                Size = new Size(w, h),
                BackColor = bg ?? BroadcastTheme.BgElevated,
                BorderColor = border ?? BroadcastTheme.BorderStrong,
                ForeColor = BroadcastTheme.TextPrimary,
                Font = new Font("Segoe UI Semibold", 8.0f)
            };
        }

        private static void StyleInputComboBox(ModernComboBox cb)
        {
            BroadcastTheme.StyleComboBox(cb);
            // The formatter replaces ToString for display, so the same vMixInput objects can sit
            // in several dropdowns and still be read back as vMixInput.
            cb.ItemFormatter = item =>
            {
                if (item is vMixInput inp)
                {
                    if (inp.Number <= 0) return inp.Name;
                    // For example, Number 3, Name "Cam" and Type "Capture" display as "#03: Cam
                    // [Capture]".
                    return $"#{inp.Number:D2}: {inp.Name} [{inp.Type}]";
                }
                return item?.ToString() ?? "";
            };
        }

        /// <summary>
        /// Seconds are optional, so "9:05" parses as 09:05:00. These are TimeSpan patterns, not
        /// DateTime ones, which is why the colons are escaped.
        /// </summary>
        private static readonly string[] StartTimeInputFormats = ["hh\\:mm\\:ss", "h\\:mm\\:ss", "hh\\:mm", "h\\:mm"];

        /// <summary>
        /// Leading and trailing spaces are trimmed before matching; the invariant culture keeps
        /// parsing the same on every locale.
        /// </summary>
        private static bool TryParseClockSpan(string raw, out TimeSpan result) =>
            TimeSpan.TryParseExact(raw.Trim(), StartTimeInputFormats, CultureInfo.InvariantCulture, out result);

        /// <summary>
        /// Unparseable text is left untouched with no message.
        /// </summary>
        private void AdjustStartTime(int minutes)
        {
            if (TryParseClockSpan(tbStartTime.Text, out var ts))
            {
                var nextTs = ts.Add(TimeSpan.FromMinutes(minutes));
                
                // Worked example: 23:50:00 plus 15 minutes gives 1.00:05:00, which becomes
                // 00:05:00 with the date moved one day forward. One subtraction is enough, because
                // the input is below 24 hours and the largest step is 60 minutes.
                if (nextTs.TotalDays >= 1)
                {
                    nextTs = nextTs.Subtract(TimeSpan.FromDays(1));
                    dtpDate.Value = dtpDate.Value.Date.AddDays(1);
                }
                
                tbStartTime.Text = nextTs.ToString("hh\\:mm\\:ss");
            }
        }

        /// <summary>
        /// Only the checked source's controls stay enabled. The title is overwritten from the
        /// selected input, but not for the video-file source, whose title is set when browsing.
        /// </summary>
        private void ItemSourceChanged()
        {
            cbLiveInputs.Enabled = rbLiveInput.Checked;
            btnRefreshInputs.Enabled = rbLiveInput.Checked;
            tbVideoPath.Enabled = rbVideoFile.Checked;
            btnBrowseVideo.Enabled = rbVideoFile.Checked;
            cbVideoLists.Enabled = rbVideoList.Checked;

            if (rbLiveInput.Checked && cbLiveInputs.SelectedItem is vMixInput live)
            {
                tbTitle.Text = live.Name;
            }
            else if (rbVideoList.Checked && cbVideoLists.SelectedItem is vMixInput list)
            {
                tbTitle.Text = list.Name;
            }
        }

        /// <summary>
        /// The dialog is awaited, so the form can close while the probe runs; every step after the
        /// await checks IsDisposed before touching controls.
        /// </summary>
        private async void btnBrowseVideo_Click(object? sender, EventArgs e)
        {
            using var ofd = new OpenFileDialog
            {
                Title = "Select Program Video File",
                Filter = "Video Files|*.mp4;*.mkv;*.mov;*.avi;*.ts;*.m4v;*.wmv;*.mpg;*.mpeg;*.webm;*.flv|All Files|*.*"
            };

            if (ofd.ShowDialog() != DialogResult.OK) return;

            // Scheduling is blocked during the probe so it cannot submit with a path that is about
            // to change.
            btnBrowseVideo.Enabled = false;
            btnSchedule.Enabled = false;
            UseWaitCursor = true;
            try
            {
                var selected = ofd.FileName;
                var (ok, probedEvent, reason) = await Task.Run(() =>
                {
                    // The probe runs on a thread-pool thread with the chosen path and the current
                    // time.
                    var success = MediaHelper.TryCreateVideoEvent(selected, DateTime.Now, out var created, out var err);
                    return (success, created, err);
                });

                // The form was closed while probing, so the result is discarded.
                if (IsDisposed) return;

                if (!ok || probedEvent == null)
                {
                    MessageBox.Show($"Cannot schedule '{Path.GetFileName(selected)}':\r\n{reason}", "Invalid or Corrupt Video", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                tbVideoPath.Text = selected;
                tbTitle.Text = Path.GetFileNameWithoutExtension(selected);
                
                // A zero or negative probed duration keeps whatever duration the user already
                // entered.
                if (probedEvent.EventDuration > TimeSpan.Zero)
                {
                    tbDuration.Text = probedEvent.EventDuration.ToString("hh\\:mm\\:ss");
                }
                // Called explicitly so the preview refreshes even when the duration text did not
                // change.
                UpdateWindowPreview();
            }
            catch (Exception ex)
            {
                if (!IsDisposed)
                {
                    MessageBox.Show("Error probing video: " + ex.Message, "Media Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
            finally
            {
                if (!IsDisposed)
                {
                    UseWaitCursor = false;
                    btnBrowseVideo.Enabled = true;
                    btnSchedule.Enabled = true;
                }
            }
        }

        private void UpdateWindowPreview()
        {
            // Guards against change events that arrive before InitializeComponent has created the
            // label.
            if (lblWindowPreview == null) return;

            DateTime targetDate = dtpDate.Value.Date;
            
            if (TryParseClockSpan(tbStartTime.Text, out var startTimeSpan))
            {
                targetDate = targetDate.Add(startTimeSpan);
            }
            else
            {
                lblWindowPreview.Text = "Invalid start time format (use HH:mm:ss)";
                lblWindowPreview.ForeColor = BroadcastTheme.AccentRed;
                return;
            }

            // A parsed duration of zero, such as "00:00:00", is rejected the same way as
            // unreadable text.
            if (!TryParseClockSpan(tbDuration.Text, out var duration) || duration <= TimeSpan.Zero)
            {
                lblWindowPreview.Text = "Invalid duration format (use HH:mm:ss)";
                lblWindowPreview.ForeColor = BroadcastTheme.AccentRed;
                return;
            }

            DateTime endTime = targetDate.Add(duration);
            // Times use 12-hour format with AM/PM. For example, a start of 23:30:00 with a
            // 01:00:00 duration shows 11:30:00 PM -> 12:30:00 AM, and the end time is repeated as
            // the point where fallback resumes.
            lblWindowPreview.Text = $"Airs: {targetDate:hh:mm:ss tt} -> {endTime:hh:mm:ss tt} (Duration: {duration:hh\\:mm\\:ss}) • Fallback resumes at {endTime:hh:mm:ss tt}";
            lblWindowPreview.ForeColor = BroadcastTheme.AccentCyan;
        }

        private void LoadInputs()
        {
            // Polling runs off the UI thread, so a slow or unreachable vMix does not freeze the
            // dialog.
            System.Threading.ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    var inputs = _engine.WebClient.PollLiveInputs();
                    // Without a handle BeginInvoke would throw, so a poll finished before the form
                    // is shown, or after it closes, is dropped.
                    if (!IsHandleCreated || IsDisposed)
                    {
                        return;
                    }

                    BeginInvoke((MethodInvoker)(() =>
                    {
                        // Rechecked on the UI thread because the form can close between posting
                        // and running.
                        if (IsDisposed)
                        {
                            return;
                        }

                        _allInputs = inputs;
                        PopulateInputDropdowns();
                    }));
                }
                catch
                {
                }
            });
        }

        /// <summary>
        /// Clearing and reselecting fires SelectedIndexChanged, which overwrites tbTitle with the
        /// first input's name when its source is checked.
        /// </summary>
        private void PopulateInputDropdowns()
        {
            cbLiveInputs.Items.Clear();
            cbVideoLists.Items.Clear();
            cbIntroBumper.Items.Clear();
            cbOutroBumper.Items.Clear();

            // The two placeholder bumper entries sit at indexes 0 and 1, ahead of real inputs, and
            // their Guid values are copied unchanged into the event.
            cbIntroBumper.Items.Add(new vMixInput { Guid = "", Name = "(Use Channel Default Intro Bumper)", Type = "Bumper" });
            cbIntroBumper.Items.Add(new vMixInput { Guid = "NONE", Name = "(None - Direct Cut / Mix)", Type = "Bumper" });
            
            cbOutroBumper.Items.Add(new vMixInput { Guid = "", Name = "(Use Channel Default Outro Bumper)", Type = "Bumper" });
            cbOutroBumper.Items.Add(new vMixInput { Guid = "NONE", Name = "(None - Direct Cut / Mix)", Type = "Bumper" });

            foreach (var inp in _allInputs)
            {
                string t = inp.Type.ToLower();
                // Any type containing "list" matches, so video lists show in both the list
                // dropdown and the live dropdown; every input also appears in both bumper lists.
                if (t.Contains("videolist") || t.Contains("list"))
                {
                    cbVideoLists.Items.Add(inp);
                }

                cbLiveInputs.Items.Add(inp);
                cbIntroBumper.Items.Add(inp);
                cbOutroBumper.Items.Add(inp);
            }

            if (cbLiveInputs.Items.Count > 0) cbLiveInputs.SelectedIndex = 0;
            if (cbVideoLists.Items.Count > 0) cbVideoLists.SelectedIndex = 0;
            // Index 0 is always the channel-default placeholder added above, so these selections
            // cannot fail.
            cbIntroBumper.SelectedIndex = 0;
            cbOutroBumper.SelectedIndex = 0;
        }

        private void btnSchedule_Click(object? sender, EventArgs e)
        {
            // Validation runs in order: start time, duration, title, then source. The first
            // failure shows a message and leaves the dialog open.
            DateTime targetDate = dtpDate.Value.Date;
            
            if (!TryParseClockSpan(tbStartTime.Text, out TimeSpan startTimeSpan))
            {
                MessageBox.Show("Please enter a valid Start Time in HH:mm:ss format.", "Invalid Start Time", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            targetDate = targetDate.Add(startTimeSpan);

            if (!TryParseClockSpan(tbDuration.Text, out TimeSpan duration) || duration <= TimeSpan.Zero)
            {
                MessageBox.Show("Please enter a valid Duration in HH:mm:ss format.", "Invalid Duration", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            string title = tbTitle.Text.Trim();
            if (string.IsNullOrEmpty(title))
            {
                title = "Scheduled Broadcast";
            }

            var eType = vmEventType.input;
            string path = "";
            // The random GUID is kept only for video-file events; input sources replace it with
            // the vMix input's Guid.
            string guid = Guid.NewGuid().ToString();

            if (rbLiveInput.Checked)
            {
                if (cbLiveInputs.SelectedItem is vMixInput inp)
                {
                    eType = vmEventType.input;
                    guid = inp.Guid;
                    path = inp.Name;
                }
                else
                {
                    MessageBox.Show("Please select a live vMix input.", "No Input Selected", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
            }
            else if (rbVideoFile.Checked)
            {
                // Existence is checked again here because the file may have been moved after it
                // was browsed.
                if (string.IsNullOrEmpty(tbVideoPath.Text) || !File.Exists(tbVideoPath.Text))
                {
                    MessageBox.Show("Please browse and select a valid video file from disk.", "No Video Selected", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                eType = vmEventType.video;
                path = tbVideoPath.Text;
            }
            else if (rbVideoList.Checked)
            {
                if (cbVideoLists.SelectedItem is vMixInput list)
                {
                    // A video list is scheduled as an ordinary input event, told apart from a live
                    // input only by which input is chosen.
                    eType = vmEventType.input;
                    guid = list.Guid;
                    path = list.Name;
                }
                else
                {
                    MessageBox.Show("Please select a Video List input from vMix.", "No Video List Selected", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
            }

            var ev = new vMixEvent(eType, targetDate, duration)
            {
                Title = title,
                EventPath = path,
                GUID = guid,
                IntroBumperGuid = (cbIntroBumper.SelectedItem as vMixInput)?.Guid ?? "",
                OutroBumperGuid = (cbOutroBumper.SelectedItem as vMixInput)?.Guid ?? ""
            };

            // With nothing selected, the Fade (Mix) label is used, which is also the default
            // selection.
            string transStr = cbTransition.SelectedItem?.ToString() ?? "Fade (Mix)";
            ev.EventTransition = vMixEvent.TransitionTypeFromString(transStr);
            // A cut always gets time 0, whatever the spinner holds.
            ev.EventTransitionTime = ev.EventTransition == vmTransitionType.cut ? 0 : (int)nudTransTime.Value;

            // ResultEvent is set before DialogResult, so it is ready when ShowDialog returns OK.
            ResultEvent = ev;
            this.DialogResult = DialogResult.OK;
            this.Close();
        }
    }
}
