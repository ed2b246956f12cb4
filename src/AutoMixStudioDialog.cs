/*
 * Collects content folder lists, rotation ratios, a mood preset, BPM smoothing, a start date and
 * time and a target length, and stores them in the engine's settings. It then runs folder
 * scanning, per-category media analysis and schedule generation on a background task, reporting
 * progress to the footer. The resulting events are added to the engine's rundown, or retimed to
 * run back to back from now and handed over after a switch to linear playlist mode. `_cts` lets
 * the Stop button, the Close button and form closing cancel a run, and `_isBusy` blocks a second
 * run while one is active. Controls must be built before saved settings are loaded into them, and
 * file counts are refreshed once the form is shown.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Schedulr;

public class AutoMixStudioDialog : Form
{
    private readonly PlayoutEngine _engine;
    /// <summary>
    /// Null until the first generation run, which is why every canceller uses `?.`; each run
    /// disposes the previous source and creates a fresh one.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Written only through `SetBusyState`; `RunGenerationAsync` returns at once while it is true,
    /// backing up the disabled Generate buttons.
    /// </summary>
    private bool _isBusy;

    // UI Components
    private TextBox tbMusicPath = null!, tbMoviePath = null!, tbComedyPath = null!, tbCommercialPath = null!, tbNewsDocPath = null!, tbTalkPath = null!, tbBumperPath = null!;
    private Label lblMusicCount = null!, lblMovieCount = null!, lblComedyCount = null!, lblCommercialCount = null!, lblNewsDocCount = null!, lblTalkCount = null!, lblBumperCount = null!;
    private ModernComboBox cbMoodPreset = null!;
    private CheckBox chkSmoothBpm = null!, chkAllowMoviesAnytime = null!;
    private NumericUpDown nudMusicRatio = null!, nudCommercialRatio = null!, nudComedyRatio = null!, nudNewsRatio = null!, nudTalkRatio = null!, nudBumperRatio = null!, nudMovieRatio = null!;
    private DateTimePicker dtpStartDate = null!;
    private TextBox tbStartTime = null!;
    private ModernComboBox cbTargetHours = null!;
    private ModernProgressBar pbProgress = null!;
    private Label lblProgressStatus = null!;
    private ModernButton btnCancelOp = null!;
    private ModernButton btnGenerate = null!, btnGenerateAndTransfer = null!, btnCancel = null!;

    /// <summary>
    /// Becomes true only after a non-empty schedule has been retimed and added in linear playlist
    /// mode, so a caller can read it after the dialog closes.
    /// </summary>
    public bool TransferredToLinear { get; private set; } = false;

    public AutoMixStudioDialog(PlayoutEngine engine, DateTime? initialDate = null)
    {
        _engine = engine;
        // Must run before `LoadCurrentSettings` and the date assignment below, because both write
        // into controls that this call creates.
        InitializeComponent();
        BroadcastTheme.StyleDialog(this);
        LoadCurrentSettings();

        if (initialDate.HasValue)
        {
            // Only the date part is taken; the time of day always comes from the start time text
            // box.
            dtpStartDate.Value = initialDate.Value.Date;
        }

        // Counting files can walk large folder trees, so it waits until the form is visible
        // instead of slowing construction.
        Shown += async (_, _) => await UpdateCountsAsync();
        // Closing mid-run cancels the token, so the background work ends with
        // `OperationCanceledException`; that handler and the `IsDisposed` checks keep the dialog
        // from touching disposed controls.
        FormClosing += (_, _) => _cts?.Cancel();
    }

    /// <summary>
    /// Docked panels are added in the order content, footer, header because WinForms lays out
    /// docked controls in reverse z-order. The header and footer therefore claim their fixed
    /// heights first and the Fill panel gets the rest. Cards sit at fixed y positions 12, 368 and
    /// 592, and the last ends at 700. That is taller than the initial 720 − 68 − 116 = 536 px
    /// content area, so AutoScroll supplies a scrollbar.
    /// </summary>
    private void InitializeComponent()
    {
        Text = "Schedulr for vMix — AutoMix Studio";
        ClientSize = new Size(774, 720);
        MinimumSize = new Size(700, 560);
        AutoScaleMode = AutoScaleMode.Font;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        BackColor = BroadcastTheme.BgCanvas;
        ForeColor = BroadcastTheme.TextPrimary;
        Font = new Font("Segoe UI", 9.2f);

        // --- HEADER (FIXED HEIGHT 68) ---
        var pnlHeader = new Panel { Dock = DockStyle.Top, Size = new Size(ClientSize.Width, 68), BackColor = BroadcastTheme.BgHeader, Padding = new Padding(18, 12, 18, 10) };
        pnlHeader.Paint += (s, e) =>
        {
            using var pen = new Pen(BroadcastTheme.BorderSubtle, 1);
            e.Graphics.DrawLine(pen, 0, pnlHeader.Height - 1, pnlHeader.Width, pnlHeader.Height - 1);
        };

        var lblTitle = new Label
        {
            Text = "AUTOMIX STUDIO  •  24/7 BROADCAST PROGRAMMER",
            Font = new Font("Segoe UI Semibold", 11.5f, FontStyle.Bold),
            ForeColor = BroadcastTheme.AccentCyan,
            Location = new Point(18, 12),
            AutoSize = true
        };

        var lblSub = new Label
        {
            Text = "Scans folders & all nested subfolders recursively. Separate multiple folders with ';' and curate by daypart & rotation.",
            Font = new Font("Segoe UI", 8.5f),
            ForeColor = BroadcastTheme.TextSecondary,
            Location = new Point(18, 38),
            Size = new Size(735, 20),
            UseMnemonic = false
        };
        pnlHeader.Controls.AddRange(new Control[] { lblTitle, lblSub });

        // --- FOOTER (FIXED HEIGHT 116) ---
        var pnlFooter = new Panel { Dock = DockStyle.Bottom, Size = new Size(ClientSize.Width, 116), BackColor = BroadcastTheme.BgHeader, Padding = new Padding(18, 10, 18, 12) };
        pnlFooter.Paint += (s, e) =>
        {
            using var pen = new Pen(BroadcastTheme.BorderSubtle, 1);
            e.Graphics.DrawLine(pen, 0, 0, pnlFooter.Width, 0);
        };

        lblProgressStatus = new Label
        {
            Text = "Ready. Cached media metadata speeds up repeat schedules.",
            Location = new Point(18, 10),
            Size = new Size(640, 18),
            Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
            ForeColor = BroadcastTheme.TextSecondary,
            Font = new Font("Segoe UI", 8.4f),
            AutoEllipsis = true,
            UseMnemonic = false
        };

        pbProgress = new ModernProgressBar
        {
            Location = new Point(18, 34),
            Size = new Size(640, 10),
            Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
            Style = ProgressBarStyle.Continuous,
            Minimum = 0,
            Maximum = 100,
            Value = 0
        };

        btnCancelOp = new ModernButton
        {
            Text = "Stop",
            Location = new Point(668, 22),
            Size = new Size(86, 28),
            Anchor = AnchorStyles.Top | AnchorStyles.Right,
            BackColor = Color.FromArgb(120, 32, 40),
            BorderColor = BroadcastTheme.AccentRed,
            ForeColor = Color.White,
            Font = new Font("Segoe UI Semibold", 8.5f, FontStyle.Bold),
            Enabled = false
        };
        btnCancelOp.Click += (_, _) => { _cts?.Cancel(); lblProgressStatus.Text = "Cancelling operation..."; btnCancelOp.Enabled = false; };

        btnGenerate = new ModernButton
        {
            Text = "Generate AutoMix",
            Location = new Point(18, 60),
            Size = new Size(210, 38),
            BackColor = BroadcastTheme.AccentBlue,
            BorderColor = BroadcastTheme.AccentCyan,
            ForeColor = Color.White,
            Font = new Font("Segoe UI Semibold", 9.3f, FontStyle.Bold)
        };
        btnGenerate.Click += async (_, _) => await RunGenerationAsync(false);

        btnGenerateAndTransfer = new ModernButton
        {
            Text = "Generate & Transfer to Linear",
            Location = new Point(238, 60),
            Size = new Size(280, 38),
            BackColor = Color.FromArgb(16, 118, 80),
            BorderColor = BroadcastTheme.AccentGreen,
            ForeColor = Color.White,
            Font = new Font("Segoe UI Semibold", 9.3f, FontStyle.Bold)
        };
        btnGenerateAndTransfer.Click += async (_, _) => await RunGenerationAsync(true);

        btnCancel = new ModernButton
        {
            Text = "Close",
            Location = new Point(654, 60),
            Size = new Size(100, 38),
            Anchor = AnchorStyles.Top | AnchorStyles.Right,
            BackColor = BroadcastTheme.BgElevated,
            BorderColor = BroadcastTheme.BorderStrong,
            ForeColor = BroadcastTheme.TextPrimary,
            Font = new Font("Segoe UI Semibold", 9.0f)
        };
        btnCancel.Click += (_, _) => { _cts?.Cancel(); DialogResult = DialogResult.Cancel; Close(); };

        pnlFooter.Controls.AddRange(new Control[] { lblProgressStatus, pbProgress, btnCancelOp, btnGenerate, btnGenerateAndTransfer, btnCancel });

        // --- CENTER CONTENT SCROLL CONTAINER ---
        var contentPanel = new Panel { Dock = DockStyle.Fill, Size = new Size(ClientSize.Width, ClientSize.Height - 68 - 116), AutoScroll = true, BackColor = BroadcastTheme.BgCanvas, Padding = new Padding(16, 12, 16, 16) };
        BroadcastTheme.ApplyDarkScrollbars(contentPanel);

        // Card 1: Content Libraries
        var cardLibs = new ModernCardPanel
        {
            CardTitle = "1. CONTENT LIBRARIES (RECURSIVE SUBFOLDERS SUPPORTED)",
            AccentColor = BroadcastTheme.AccentViolet,
            Location = new Point(16, 12),
            Size = new Size(724, 344),
            Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
        };

        int ly = 40;
        int h = 42;
        (tbMusicPath, lblMusicCount) = AddFolderRow(cardLibs, "Music / Videos", ly); ly += h;
        (tbMoviePath, lblMovieCount) = AddFolderRow(cardLibs, "Drama / Movies", ly); ly += h;
        (tbComedyPath, lblComedyCount) = AddFolderRow(cardLibs, "Comedy / Skits", ly); ly += h;
        (tbCommercialPath, lblCommercialCount) = AddFolderRow(cardLibs, "Commercials / Ads", ly); ly += h;
        (tbNewsDocPath, lblNewsDocCount) = AddFolderRow(cardLibs, "News / Docs", ly); ly += h;
        (tbTalkPath, lblTalkCount) = AddFolderRow(cardLibs, "Talk / Podcasts", ly); ly += h;
        (tbBumperPath, lblBumperCount) = AddFolderRow(cardLibs, "Bumpers / Idents", ly);

        // Card 2: Curating & Modes
        var cardCurate = new ModernCardPanel
        {
            CardTitle = "2. DAYPART MOOD, BPM HARMONIZER & BLOCK ROTATION RATIOS",
            AccentColor = BroadcastTheme.AccentCyan,
            Location = new Point(16, 368),
            Size = new Size(724, 212),
            Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
        };

        var lblMoodTitle = new Label { Text = "Broadcast Mood Profile:", Location = new Point(16, 38), Size = new Size(180, 18), ForeColor = BroadcastTheme.TextSecondary, Font = new Font("Segoe UI", 8.5f) };
        cbMoodPreset = new ModernComboBox { Location = new Point(16, 58), Size = new Size(340, 27) };
        BroadcastTheme.StyleComboBox(cbMoodPreset);
        cbMoodPreset.Items.AddRange(new object[] {
            "Dynamic 24-Hour Circadian Cycle (Morning -> Chill)",
            "Morning Energy Boost (110 - 130 BPM)",
            "Afternoon Entertainment Groove (105 - 125 BPM)",
            "Prime Time Drama & Cinema (90 - 115 BPM)",
            "Late Night Smooth Chill & Mellow (65 - 95 BPM)"
        });
        cbMoodPreset.SelectedIndex = 0;

        chkSmoothBpm = new CheckBox { Text = "Enable Smooth BPM Harmonizer", Location = new Point(376, 40), Size = new Size(330, 22), ForeColor = BroadcastTheme.TextPrimary, Checked = true };
        chkAllowMoviesAnytime = new CheckBox { Text = "Allow Drama & Movies during all dayparts", Location = new Point(376, 64), Size = new Size(330, 22), ForeColor = BroadcastTheme.TextSecondary, UseMnemonic = false };

        var lblRatios = new Label { Text = "Items per programming cycle (set 0 to skip category):", Location = new Point(16, 98), Size = new Size(460, 18), ForeColor = BroadcastTheme.TextSecondary, Font = new Font("Segoe UI", 8.5f) };

        nudMusicRatio = CreateRatioItem(cardCurate, "Music:", 16, 122, 3, 0, 12);
        nudCommercialRatio = CreateRatioItem(cardCurate, "Ads:", 148, 122, 1, 0, 8);
        nudComedyRatio = CreateRatioItem(cardCurate, "Comedy:", 266, 122, 1, 0, 6);
        nudBumperRatio = CreateRatioItem(cardCurate, "Bumpers:", 404, 122, 1, 0, 6);

        nudMovieRatio = CreateRatioItem(cardCurate, "Drama/Movie:", 16, 160, 1, 0, 5);
        nudNewsRatio = CreateRatioItem(cardCurate, "News/Doc:", 192, 160, 0, 0, 5);
        nudTalkRatio = CreateRatioItem(cardCurate, "Talk/Pod:", 352, 160, 0, 0, 5);

        cardCurate.Controls.AddRange(new Control[] { lblMoodTitle, cbMoodPreset, chkSmoothBpm, chkAllowMoviesAnytime, lblRatios });

        // Card 3: Timeline & Target
        var cardTimeline = new ModernCardPanel
        {
            CardTitle = "3. SCHEDULE TIMELINE & DURATION TARGET",
            AccentColor = BroadcastTheme.AccentGreen,
            Location = new Point(16, 592),
            Size = new Size(724, 108),
            Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
        };

        var lblStartDt = new Label { Text = "Start Date:", Location = new Point(16, 38), Size = new Size(100, 18), ForeColor = BroadcastTheme.TextSecondary, Font = new Font("Segoe UI", 8.5f) };
        dtpStartDate = new DateTimePicker { Location = new Point(16, 58), Size = new Size(140, 26), Format = DateTimePickerFormat.Short, Value = DateTime.Today };

        var lblStartTm = new Label { Text = "Broadcast Start Time:", Location = new Point(176, 38), Size = new Size(145, 18), ForeColor = BroadcastTheme.TextSecondary, Font = new Font("Segoe UI", 8.5f) };
        tbStartTime = new TextBox { Location = new Point(176, 58), Size = new Size(110, 26), BackColor = BroadcastTheme.BgWell, ForeColor = BroadcastTheme.AccentCyan, Font = new Font("Consolas", 10f, FontStyle.Bold), Text = "06:00:00" };

        var btnNow = new ModernButton { Text = "Set Now", Location = new Point(294, 57), Size = new Size(82, 28), BackColor = BroadcastTheme.BgElevated, BorderColor = BroadcastTheme.BorderStrong, ForeColor = BroadcastTheme.TextPrimary, Font = new Font("Segoe UI Semibold", 8.5f) };
        btnNow.Click += (_, _) => tbStartTime.Text = DateTime.Now.ToString("HH:mm:ss");

        var lblTargetHrs = new Label { Text = "Target Broadcast Hours:", Location = new Point(400, 38), Size = new Size(180, 18), ForeColor = BroadcastTheme.TextSecondary, Font = new Font("Segoe UI", 8.5f) };
        cbTargetHours = new ModernComboBox { Location = new Point(400, 58), Size = new Size(306, 27), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
        BroadcastTheme.StyleComboBox(cbTargetHours);
        cbTargetHours.Items.AddRange(new object[] { "24 Hours (Full Broadcast Day)", "12 Hours (Half Day)", "8 Hours (Shift Block)", "4 Hours (Show Block)", "2 Hours (Mini Mix)" });
        cbTargetHours.SelectedIndex = 0;

        cardTimeline.Controls.AddRange(new Control[] { lblStartDt, dtpStartDate, lblStartTm, tbStartTime, btnNow, lblTargetHrs, cbTargetHours });

        contentPanel.Controls.AddRange(new Control[] { cardLibs, cardCurate, cardTimeline });
        Controls.Add(contentPanel);
        Controls.Add(pnlFooter);
        Controls.Add(pnlHeader);
    }

    /// <summary>
    /// Builds one library row at height y: a path box, Browse (replaces the path), "+ Add" (appends
    /// another folder) and a count label. The caller spaces rows 42 px apart, so the seven rows
    /// start at y = 40, 82 … 292.
    /// </summary>
    private (TextBox, Label) AddFolderRow(Control parent, string labelText, int y)
    {
        var lbl = new Label { Text = labelText + ":", Location = new Point(16, y + 4), Size = new Size(124, 20), ForeColor = BroadcastTheme.TextPrimary, Font = new Font("Segoe UI Semibold", 8.7f) };
        var tb = new TextBox { Location = new Point(142, y), Size = new Size(340, 26), BackColor = BroadcastTheme.BgWell, ForeColor = BroadcastTheme.TextPrimary, PlaceholderText = "Select folder (scans subfolders automatically)..." };
        var countLbl = new Label { Text = "(0 files)", Location = new Point(628, y + 4), Size = new Size(86, 20), ForeColor = BroadcastTheme.AccentCyan, Font = new Font("Segoe UI", 8.2f, FontStyle.Italic), TextAlign = ContentAlignment.MiddleRight };

        var btn = new ModernButton { Text = "Browse", Location = new Point(488, y - 1), Size = new Size(72, 27), BackColor = BroadcastTheme.BgElevated, BorderColor = BroadcastTheme.BorderStrong, ForeColor = BroadcastTheme.TextPrimary, Font = new Font("Segoe UI Semibold", 8.2f) };
        // Browse passes `append = false`, so any earlier folder list in the box is replaced.
        btn.Click += async (_, _) => await BrowseFolderAsync(tb, countLbl, false);

        var btnAdd = new ModernButton { Text = "+ Add", Location = new Point(564, y - 1), Size = new Size(58, 27), BackColor = Color.FromArgb(24, 54, 92), BorderColor = BroadcastTheme.AccentBlue, ForeColor = Color.White, Font = new Font("Segoe UI Semibold", 8.2f) };
        btnAdd.Click += async (_, _) => await BrowseFolderAsync(tb, countLbl, true);

        parent.Controls.AddRange(new Control[] { lbl, tb, btn, btnAdd, countLbl });
        return (tb, countLbl);
    }

    /// <summary>
    /// The label is added first so its measured text width can position the spinner. The
    /// initializer sets `Minimum` and `Maximum` before `Value`, so `val` only has to lie within
    /// min..max.
    /// </summary>
    private static NumericUpDown CreateRatioItem(Control parent, string label, int x, int y, int val, int min, int max)
    {
        var lbl = new Label { Text = label, Location = new Point(x, y + 3), AutoSize = true, ForeColor = BroadcastTheme.TextPrimary, Font = new Font("Segoe UI", 8.8f) };
        parent.Controls.Add(lbl);
        // The spinner sits 6 px right of the rendered label text, so longer labels such as
        // "Drama/Movie:" push their spinner further right.
        int x2 = x + TextRenderer.MeasureText(label, lbl.Font).Width + 6;
        var nud = new NumericUpDown { Location = new Point(x2, y), Size = new Size(52, 26), Minimum = min, Maximum = max, Value = val, BackColor = BroadcastTheme.BgWell, ForeColor = BroadcastTheme.TextPrimary };
        parent.Controls.Add(nud);
        return nud;
    }

    /// <summary>
    /// Runs on the UI thread; only the recursive scan is moved to a worker task, and the label is
    /// updated after it completes.
    /// </summary>
    private async Task BrowseFolderAsync(TextBox targetBox, Label countLabel, bool append)
    {
        using var fbd = new FolderBrowserDialog { Description = append ? "Add Another Folder (Subfolders Included)" : "Select Content Folder (Subfolders Included)" };
        if (fbd.ShowDialog() == DialogResult.OK)
        {
            // Appending splits on ';', trims entries and skips a folder already listed, ignoring
            // case. Example: "C:\A ;" plus C:\B becomes "C:\A; C:\B", while adding "c:\a" again
            // changes nothing.
            if (append && !string.IsNullOrWhiteSpace(targetBox.Text))
            {
                var current = targetBox.Text.Split(';').Select(p => p.Trim()).Where(p => p.Length > 0);
                if (!current.Contains(fbd.SelectedPath, StringComparer.OrdinalIgnoreCase))
                {
                    targetBox.Text = targetBox.Text.TrimEnd(';', ' ') + "; " + fbd.SelectedPath;
                }
            }
            else
            {
                targetBox.Text = fbd.SelectedPath;
            }
            
            countLabel.Text = "(scanning...)";
            // The text is copied into a local first because the control must not be read from the
            // worker thread.
            var spec = targetBox.Text;
            var count = await Task.Run(() => AutoMixEngine.ScanFolder(spec).Count);
            // The user may have closed the dialog while the scan ran.
            if (!IsDisposed)
            {
                countLabel.Text = $"({count} files)";
            }
        }
    }

    /// <summary>
    /// Reads all seven specs on the UI thread, scans them one after another on a single worker
    /// task, and writes the counts back in the same order, so `pairs` and `counts` share indices.
    /// </summary>
    private async Task UpdateCountsAsync()
    {
        var pairs = new[]
        {
            (tbMusicPath, lblMusicCount),
            (tbMoviePath, lblMovieCount),
            (tbComedyPath, lblComedyCount),
            (tbCommercialPath, lblCommercialCount),
            (tbNewsDocPath, lblNewsDocCount),
            (tbTalkPath, lblTalkCount),
            (tbBumperPath, lblBumperCount)
        };

        // `ToArray` forces this selector to run immediately on the UI thread. It sets
        // "(scanning...)" only for non-empty boxes, but every spec, empty or not, is still scanned
        // and counted.
        var specs = pairs.Select(p =>
        {
            if (!string.IsNullOrWhiteSpace(p.Item1.Text)) p.Item2.Text = "(scanning...)";
            return p.Item1.Text;
        }).ToArray();

        var counts = await Task.Run(() => specs.Select(s => AutoMixEngine.ScanFolder(s).Count).ToArray());

        if (IsDisposed) return;
        for (int i = 0; i < pairs.Length; i++)
        {
            pairs[i].Item2.Text = $"({counts[i]} files)";
        }
    }

    /// <summary>
    /// Every saved ratio is clamped to the matching spinner's range, since assigning an
    /// out-of-range `Value` would throw. The mood index is clamped to the five preset items.
    /// </summary>
    private void LoadCurrentSettings()
    {
        var s = _engine.Settings;
        tbMusicPath.Text = s.AutoMixMusicFolder;
        tbMoviePath.Text = s.AutoMixMovieFolder;
        tbComedyPath.Text = s.AutoMixComedyFolder;
        tbCommercialPath.Text = s.AutoMixCommercialFolder;
        tbNewsDocPath.Text = s.AutoMixNewsDocFolder;
        tbTalkPath.Text = s.AutoMixTalkFolder;
        tbBumperPath.Text = s.AutoMixBumperFolder;
        chkSmoothBpm.Checked = s.AutoMixSmoothBpm;
        chkAllowMoviesAnytime.Checked = s.AutoMixAllowMoviesAnytime;

        nudMusicRatio.Value = Math.Clamp(s.AutoMixMusicRatio, 0, 12);
        nudCommercialRatio.Value = Math.Clamp(s.AutoMixCommercialRatio, 0, 8);
        nudComedyRatio.Value = Math.Clamp(s.AutoMixComedyRatio, 0, 6);
        nudBumperRatio.Value = Math.Clamp(s.AutoMixIdentRatio, 0, 6);
        nudMovieRatio.Value = Math.Clamp(s.AutoMixMovieRatio, 0, 5);
        nudNewsRatio.Value = Math.Clamp(s.AutoMixNewsDocRatio, 0, 5);
        nudTalkRatio.Value = Math.Clamp(s.AutoMixTalkRatio, 0, 5);

        cbMoodPreset.SelectedIndex = Math.Clamp((int)s.AutoMixMood, 0, 4);
        // Only 24, 12, 8, 4 and 2 have items; any other saved value, such as 6, falls back to
        // index 0, the 24-hour item.
        cbTargetHours.SelectedIndex = s.AutoMixTargetHours == 24 ? 0 : s.AutoMixTargetHours == 12 ? 1 : s.AutoMixTargetHours == 8 ? 2 : s.AutoMixTargetHours == 4 ? 3 : s.AutoMixTargetHours == 2 ? 4 : 0;
    }

    /// <summary>
    /// Writes trimmed folder specs, flags, ratios, mood and hours back to settings and saves them.
    /// The switch arms must follow the item order in `cbMoodPreset` and `cbTargetHours`; an
    /// unexpected index falls back to Dynamic24Hour or 24 hours.
    /// </summary>
    private void SaveSettingsFromUI()
    {
        var s = _engine.Settings;
        s.AutoMixMusicFolder = tbMusicPath.Text.Trim();
        s.AutoMixMovieFolder = tbMoviePath.Text.Trim();
        s.AutoMixComedyFolder = tbComedyPath.Text.Trim();
        s.AutoMixCommercialFolder = tbCommercialPath.Text.Trim();
        s.AutoMixNewsDocFolder = tbNewsDocPath.Text.Trim();
        s.AutoMixTalkFolder = tbTalkPath.Text.Trim();
        s.AutoMixBumperFolder = tbBumperPath.Text.Trim();
        s.AutoMixSmoothBpm = chkSmoothBpm.Checked;
        s.AutoMixAllowMoviesAnytime = chkAllowMoviesAnytime.Checked;

        s.AutoMixMusicRatio = (int)nudMusicRatio.Value;
        s.AutoMixCommercialRatio = (int)nudCommercialRatio.Value;
        s.AutoMixComedyRatio = (int)nudComedyRatio.Value;
        s.AutoMixIdentRatio = (int)nudBumperRatio.Value;
        s.AutoMixMovieRatio = (int)nudMovieRatio.Value;
        s.AutoMixNewsDocRatio = (int)nudNewsRatio.Value;
        s.AutoMixTalkRatio = (int)nudTalkRatio.Value;
        s.AutoMixMood = cbMoodPreset.SelectedIndex switch
        {
            1 => DaypartMood.MorningEnergy,
            2 => DaypartMood.AfternoonGroove,
            3 => DaypartMood.PrimeTime,
            4 => DaypartMood.LateNightChill,
            _ => DaypartMood.Dynamic24Hour
        };
        s.AutoMixTargetHours = cbTargetHours.SelectedIndex switch
        {
            1 => 12,
            2 => 8,
            3 => 4,
            4 => 2,
            _ => 24
        };
        s.Save();
    }

    /// <summary>
    /// Toggles the two Generate buttons opposite to Stop, so only one of starting or stopping is
    /// possible at a time.
    /// </summary>
    private void SetBusyState(bool busy)
    {
        _isBusy = busy;
        btnGenerate.Enabled = !busy;
        btnGenerateAndTransfer.Enabled = !busy;
        btnCancelOp.Enabled = busy;
        Cursor = busy ? Cursors.WaitCursor : Cursors.Default;
    }

    /// <summary>
    /// Settings are saved before the start time is validated, so a rejected time still leaves the
    /// other choices persisted.
    /// </summary>
    private async Task RunGenerationAsync(bool transferToLinear)
    {
        if (_isBusy) return;
        SaveSettingsFromUI();

        string musPath = tbMusicPath.Text.Trim();
        string movPath = tbMoviePath.Text.Trim();
        string comPath = tbComedyPath.Text.Trim();
        string commPath = tbCommercialPath.Text.Trim();
        string newsPath = tbNewsDocPath.Text.Trim();
        string talkPath = tbTalkPath.Text.Trim();
        string bmpPath = tbBumperPath.Text.Trim();

        DateTime startTime = dtpStartDate.Value.Date;
        // Colons are escaped as TimeSpan custom formats require, and the seconds are optional.
        // "6:30" matches `h\:mm` and gives 06:30:00. Hours outside 0–23, such as "24:00", fail and
        // trigger the warning below.
        string[] formats = new[] { @"hh\:mm\:ss", @"h\:mm\:ss", @"hh\:mm", @"h\:mm" };
        if (TimeSpan.TryParseExact(tbStartTime.Text.Trim(), formats, System.Globalization.CultureInfo.InvariantCulture, out var ts))
        {
            startTime = startTime.Add(ts);
        }
        else
        {
            MessageBox.Show("Please enter a valid Start Time in HH:mm:ss format.", "Invalid Start Time", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            tbStartTime.Focus();
            // This return comes before `SetBusyState(true)`, so there is no busy state to undo.
            return;
        }

        // These come from settings written moments earlier by `SaveSettingsFromUI`, so they match
        // the current UI choices.
        int targetHours = _engine.Settings.AutoMixTargetHours;
        DaypartMood mood = _engine.Settings.AutoMixMood;
        bool smoothBpm = _engine.Settings.AutoMixSmoothBpm;
        bool allowMoviesAnytime = _engine.Settings.AutoMixAllowMoviesAnytime;

        int musRatio = (int)nudMusicRatio.Value;
        int commRatio = (int)nudCommercialRatio.Value;
        int comRatio = (int)nudComedyRatio.Value;
        int bmpRatio = (int)nudBumperRatio.Value;
        int movRatio = (int)nudMovieRatio.Value;
        int newsRatio = (int)nudNewsRatio.Value;
        int talkRatio = (int)nudTalkRatio.Value;

        // The previous source can be disposed safely here because the `_isBusy` guard means its
        // run has already finished.
        _cts?.Dispose();
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        SetBusyState(true);

        pbProgress.Style = ProgressBarStyle.Marquee;
        lblProgressStatus.Text = "Scanning content folders & subfolders...";

        // `Progress<T>` is created on the UI thread and captures its synchronization context, so
        // this callback runs there and may touch controls. The bar stays on Marquee until a report
        // carries Total > 0. Example: 37 of 120 gives 30.8, which truncates to 30%.
        var progress = new Progress<AutoMixProgress>(p =>
        {
            if (IsDisposed) return;
            if (p.Total > 0)
            {
                if (pbProgress.Style != ProgressBarStyle.Continuous) pbProgress.Style = ProgressBarStyle.Continuous;
                int pct = Math.Clamp((int)((double)p.Processed / p.Total * 100.0), 0, 100);
                pbProgress.Value = pct;
                lblProgressStatus.Text = $"{p.Stage} ({p.Processed}/{p.Total}) — {p.CurrentFile}";
            }
            else
            {
                lblProgressStatus.Text = p.Stage;
            }
        });

        try
        {
            // Passing `ct` to `Task.Run` also cancels a task that has not started yet; either way
            // cancellation surfaces as `OperationCanceledException` at this await.
            var (schedule, skippedFiles, hitItemCap) = await Task.Run(() =>
            {
                var musFiles = AutoMixEngine.ScanFolder(musPath, ct);
                var movFiles = AutoMixEngine.ScanFolder(movPath, ct);
                var comFiles = AutoMixEngine.ScanFolder(comPath, ct);
                var commFiles = AutoMixEngine.ScanFolder(commPath, ct);
                var newsFiles = AutoMixEngine.ScanFolder(newsPath, ct);
                var talkFiles = AutoMixEngine.ScanFolder(talkPath, ct);
                var bmpFiles = AutoMixEngine.ScanFolder(bmpPath, ct);

                int totalFiles = musFiles.Count + movFiles.Count + comFiles.Count + commFiles.Count + newsFiles.Count + talkFiles.Count + bmpFiles.Count;
                var allSkipped = new List<string>();
                // Generation is skipped when no files exist, or when only bumpers were found;
                // bumpers alone never produce a schedule.
                if (totalFiles == 0 || (musFiles.Count == 0 && movFiles.Count == 0 && comFiles.Count == 0 && commFiles.Count == 0 && newsFiles.Count == 0 && talkFiles.Count == 0))
                    return (new List<vMixEvent>(), allSkipped, false);

                // `processed` carries the running offset into each `AnalyzeFiles` call, so
                // progress is cumulative. Example: with 50 music files and 10 movies, movie
                // analysis reports from 50 of the total upward. Bumpers are analysed last, so no
                // increment follows them.
                int processed = 0;
                var (musTracks, musSkipped) = AutoMixEngine.AnalyzeFiles(musFiles, AutoMixCategory.Music, progress, processed, totalFiles, ct); processed += musFiles.Count; allSkipped.AddRange(musSkipped);
                var (movTracks, movSkipped) = AutoMixEngine.AnalyzeFiles(movFiles, AutoMixCategory.Movie, progress, processed, totalFiles, ct); processed += movFiles.Count; allSkipped.AddRange(movSkipped);
                var (comTracks, comSkipped) = AutoMixEngine.AnalyzeFiles(comFiles, AutoMixCategory.Comedy, progress, processed, totalFiles, ct); processed += comFiles.Count; allSkipped.AddRange(comSkipped);
                var (commTracks, commSkipped) = AutoMixEngine.AnalyzeFiles(commFiles, AutoMixCategory.Commercial, progress, processed, totalFiles, ct); processed += commFiles.Count; allSkipped.AddRange(commSkipped);
                var (newsTracks, newsSkipped) = AutoMixEngine.AnalyzeFiles(newsFiles, AutoMixCategory.NewsDoc, progress, processed, totalFiles, ct); processed += newsFiles.Count; allSkipped.AddRange(newsSkipped);
                var (talkTracks, talkSkipped) = AutoMixEngine.AnalyzeFiles(talkFiles, AutoMixCategory.TalkPodcast, progress, processed, totalFiles, ct); processed += talkFiles.Count; allSkipped.AddRange(talkSkipped);
                var (bmpTracks, bmpSkipped) = AutoMixEngine.AnalyzeFiles(bmpFiles, AutoMixCategory.Bumper, progress, processed, totalFiles, ct); allSkipped.AddRange(bmpSkipped);

                ((IProgress<AutoMixProgress>)progress).Report(new AutoMixProgress(totalFiles, totalFiles, "Generating harmonized daypart schedule...", ""));
                // Receives the seven analysed track lists plus all settings captured earlier on
                // the UI thread. `HitItemCap` reports whether generation stopped at its item
                // limit.
                var genResult = AutoMixEngine.GenerateDayScheduleDetailed(musTracks, movTracks, comTracks, bmpTracks, commTracks, newsTracks, talkTracks,
                    startTime, targetHours, mood, smoothBpm, musRatio, comRatio, bmpRatio, movRatio, commRatio, newsRatio, talkRatio, allowMoviesAnytime, ct);
                return (genResult.Events, allSkipped, genResult.HitItemCap);
            }, ct);

            // The dialog may have been closed while the background work ran.
            if (IsDisposed) return;

            // The log is overwritten on each run, and write failures are swallowed so logging
            // cannot abort a finished generation.
            if (skippedFiles.Count > 0)
            {
                try
                {
                    Directory.CreateDirectory(AppSettings.DataFolder);
                    string skipPath = Path.Combine(AppSettings.DataFolder, "skipped-media.log");
                    File.WriteAllText(skipPath, $"[{DateTime.Now:O}] Skipped {skippedFiles.Count} corrupt/unreadable media file(s):\r\n" + string.Join("\r\n", skippedFiles));
                }
                catch { /* ignore write errors */ }
            }

            if (schedule.Count == 0)
            {
                pbProgress.Style = ProgressBarStyle.Continuous; pbProgress.Value = 0;
                lblProgressStatus.Text = skippedFiles.Count > 0 ? $"No valid media found ({skippedFiles.Count} corrupt/unreadable file(s) skipped)." : "No playable media files found or active rotation ratios are 0.";
                MessageBox.Show(skippedFiles.Count > 0 ? $"No playable schedule items were generated. {skippedFiles.Count} file(s) were skipped as corrupt or unreadable (see skipped-media.log in {AppSettings.DataFolder})." : "No schedule items were generated. Ensure at least one content folder contains media files and its rotation ratio is above 0.", "No Media Scheduled", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            lblProgressStatus.Text = $"Applying {schedule.Count} items to rundown...";

            // Transfer ignores the generated start times and chains events from the current clock.
            // Example: durations 3:30 and 0:30 starting 14:00:00 become 14:00:00–14:03:30 and
            // 14:03:30–14:04:00.
            if (transferToLinear)
            {
                // Sequence strictly back-to-back starting now
                DateTime seqStart = DateTime.Now;
                foreach (var evt in schedule)
                {
                    evt.EventStart = seqStart;
                    evt.EventEnd = seqStart.Add(evt.EventDuration);
                    seqStart = evt.EventEnd;
                }

                // The mode switch is awaited before any events are added, and catch-up runs only
                // once they are all in place.
                await _engine.SwitchModeAsync(PlayoutMode.LinearPlaylist);
                _engine.AddEventsRange(schedule);
                _engine.RecoverAndCatchUp();
                TransferredToLinear = true;
            }
            else
            {
                _engine.AddEventsRange(schedule);
            }

            pbProgress.Style = ProgressBarStyle.Continuous; pbProgress.Value = 100;
            lblProgressStatus.Text = skippedFiles.Count > 0 ? $"Complete: {schedule.Count} items ready ({skippedFiles.Count} corrupt file(s) skipped)." : $"Complete: {schedule.Count} items ready.";

            TimeSpan totalRuntime = TimeSpan.Zero;
            foreach (var e in schedule) totalRuntime += e.EventDuration;
            // Total hours are used instead of the hours component, so a 25 h 5 m runtime prints as
            // 25:05:00 rather than wrapping to 01:05:00.
            string runtimeStr = $"{(int)totalRuntime.TotalHours:D2}:{totalRuntime.Minutes:D2}:{totalRuntime.Seconds:D2}";
            string skippedStr = skippedFiles.Count > 0 ? $"\n• Skipped Corrupt/Unreadable: {skippedFiles.Count} (logged to skipped-media.log)" : "";
            string capStr = hitItemCap ? $"\n• Note: Reached safety cap of {5000} schedule items." : "";

            // The standalone window spans the first event's start to the last event's end, shown
            // in 12-hour format.
            string msg = !transferToLinear
                ? $"AutoMix Generation Complete!\n\n• Items: {schedule.Count}\n• Airtime: {runtimeStr}\n• Window: {schedule[0].EventStart:hh:mm tt} - {schedule[^1].EventEnd:hh:mm tt}"
                : $"AutoMix Schedule Generated & Transferred to Linear Playlist!\n\n• Items: {schedule.Count}\n• Runtime: {runtimeStr}";
            
            MessageBox.Show(msg + skippedStr + capStr, transferToLinear ? "Transfer Successful" : "AutoMix Complete", MessageBoxButtons.OK, MessageBoxIcon.Information);
            DialogResult = DialogResult.OK;
            Close();
        }
        catch (OperationCanceledException)
        {
            if (!IsDisposed)
            {
                pbProgress.Style = ProgressBarStyle.Continuous; pbProgress.Value = 0;
                lblProgressStatus.Text = "Generation cancelled by user.";
            }
        }
        catch (Exception ex)
        {
            if (!IsDisposed)
            {
                pbProgress.Style = ProgressBarStyle.Continuous; pbProgress.Value = 0;
                lblProgressStatus.Text = "Error: " + ex.Message;
                MessageBox.Show("AutoMix encountered an error: " + ex.Message, "AutoMix Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        finally
        {
            // Also runs after the early return for an empty schedule and after `Close()`, so the
            // buttons are re-enabled unless the form is already disposed.
            if (!IsDisposed) SetBusyState(false);
        }
    }
}
