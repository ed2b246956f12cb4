/*
 * Edits the engine's settings through a fixed-size dialog. The constructor builds the controls,
 * styles them and then copies the current settings in, so every control field exists before
 * LoadSettingsToUi reads into it. Save checks the host, writes each field back onto the engine's
 * Settings object, persists it and asks the engine to repoint its connection before closing with
 * OK. Close returns Cancel and touches neither the settings nor the engine.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Schedulr
{
    /// <summary>
    /// vMix connection and engine settings. The power and recovery toggles live on the main
    /// window, so this dialog leaves them alone.
    /// </summary>
    public class SettingsDialog : Form
    {
        /// <summary>
        /// Engine whose Settings object is read when the dialog opens and written when Save is
        /// clicked.
        /// </summary>
        private readonly PlayoutEngine _engine;

        /// <summary>
        /// Control fields are assigned in InitializeComponent before anything reads them; the
        /// null-forgiving initialisers only cover the gap until then.
        /// </summary>
        private TextBox tbHost = null!;
        private NumericUpDown nudPort = null!;
        private TextBox tbExePath = null!;
        private TextBox tbPresetPath = null!;
        private NumericUpDown nudPreload = null!;
        private NumericUpDown nudLinger = null!;
        private CheckBox chkAutoLoad = null!;
        private CheckBox chkAutoStartExternal = null!;
        private ModernButton btnSave = null!;
        private ModernButton btnCancel = null!;

        public SettingsDialog(PlayoutEngine engine)
        {
            _engine = engine;
            InitializeComponent();
            // Styling runs once the controls exist so it can reach them, and the saved values are
            // filled in last.
            BroadcastTheme.StyleDialog(this);
            LoadSettingsToUi();
        }

        private void InitializeComponent()
        {
            Text            = "Schedulr for vMix — Settings";
            ClientSize      = new Size(640, 548);
            AutoScaleMode   = AutoScaleMode.Dpi;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox     = false;
            MinimizeBox     = false;
            StartPosition   = FormStartPosition.CenterParent;
            BackColor       = BroadcastTheme.BgCanvas;
            ForeColor       = BroadcastTheme.TextPrimary;
            Font            = new Font("Segoe UI", 9.2f);

            var pnlHeader = new Panel { Dock = DockStyle.Top, Size = new Size(ClientSize.Width, 64), BackColor = BroadcastTheme.BgHeader };
            pnlHeader.Paint += (s, e) =>
            {
                using var pen = new Pen(BroadcastTheme.BorderSubtle, 1);
                e.Graphics.DrawLine(pen, 0, pnlHeader.Height - 1, pnlHeader.Width, pnlHeader.Height - 1);
            };
            var lblTitle = new Label { Text = "vMix CONNECTION && ENGINE SETTINGS", Font = new Font("Segoe UI Semibold", 11.5f, FontStyle.Bold), ForeColor = BroadcastTheme.AccentCyan, Location = new Point(18, 12), AutoSize = true };
            var lblSub = new Label { Text = "Where vMix runs, how it is launched, and how early media is loaded before air.", Font = new Font("Segoe UI", 8.2f), ForeColor = BroadcastTheme.TextSecondary, Location = new Point(18, 36), AutoSize = true };
            pnlHeader.Controls.AddRange(new Control[] { lblTitle, lblSub });

            var pnlFooter = new Panel { Dock = DockStyle.Bottom, Size = new Size(ClientSize.Width, 62), BackColor = BroadcastTheme.BgHeader };
            pnlFooter.Paint += (s, e) =>
            {
                using var pen = new Pen(BroadcastTheme.BorderSubtle, 1);
                e.Graphics.DrawLine(pen, 0, 0, pnlFooter.Width, 0);
            };
            btnSave = new ModernButton { Text = "Save Settings", Location = new Point(356, 12), Size = new Size(150, 38), Anchor = AnchorStyles.Right | AnchorStyles.Bottom, BackColor = Color.FromArgb(16, 118, 80), BorderColor = BroadcastTheme.AccentGreen, ForeColor = Color.White, Font = new Font("Segoe UI Semibold", 9.5f, FontStyle.Bold) };
            btnSave.Click += btnSave_Click;
            btnCancel = new ModernButton { Text = "Close", Location = new Point(516, 12), Size = new Size(106, 38), Anchor = AnchorStyles.Right | AnchorStyles.Bottom, BackColor = BroadcastTheme.BgElevated, BorderColor = BroadcastTheme.BorderStrong, ForeColor = BroadcastTheme.TextPrimary };
            // Closing without Save leaves the settings and the engine untouched.
            btnCancel.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };
            pnlFooter.Controls.AddRange(new Control[] { btnSave, btnCancel });

            var pnlContent = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = BroadcastTheme.BgCanvas };
            BroadcastTheme.ApplyDarkScrollbars(pnlContent);

            // 1. CONNECTION
            var cardConn = new ModernCardPanel { CardTitle = "1. vMix WEB API CONNECTION", AccentColor = BroadcastTheme.AccentCyan, Location = new Point(16, 12), Size = new Size(608, 96) };
            var lblHost = CreateFieldLabel("vMix Host / IP:", 16, 36, 200);
            tbHost = new TextBox { Location = new Point(16, 56), Size = new Size(300, 26), BackColor = BroadcastTheme.BgWell, ForeColor = BroadcastTheme.AccentCyan, Font = new Font("Consolas", 10.5f, FontStyle.Bold) };
            var lblPort = CreateFieldLabel("Port:", 332, 36, 100);
            nudPort = new NumericUpDown { Location = new Point(332, 56), Size = new Size(100, 26), Minimum = 1, Maximum = 65535 };
            cardConn.Controls.AddRange(new Control[] { lblHost, tbHost, lblPort, nudPort });

            // 2. vMix LAUNCH
            var cardLaunch = new ModernCardPanel { CardTitle = "2. vMix EXECUTABLE & PRESET", AccentColor = BroadcastTheme.AccentBlue, Location = new Point(16, 120), Size = new Size(608, 150) };
            var lblExe = CreateFieldLabel("vMix Executable (used by auto-launch and the watchdog):", 16, 36, 480);
            tbExePath = new TextBox { Location = new Point(16, 56), Size = new Size(460, 26), BackColor = BroadcastTheme.BgWell, ForeColor = BroadcastTheme.TextPrimary };
            var btnBrowseExe = CreateBrowseButton(486, 55);
            btnBrowseExe.Click += (s, e) => BrowseInto(tbExePath, "Select vMix Executable", "vMix|vMix64.exe;vMix.exe|Programs|*.exe|All Files|*.*");
            var lblPreset = CreateFieldLabel("vMix Preset opened at launch (optional):", 16, 90, 480);
            tbPresetPath = new TextBox { Location = new Point(16, 110), Size = new Size(460, 26), BackColor = BroadcastTheme.BgWell, ForeColor = BroadcastTheme.TextPrimary };
            var btnBrowsePreset = CreateBrowseButton(486, 109);
            btnBrowsePreset.Click += (s, e) => BrowseInto(tbPresetPath, "Select vMix Preset", "vMix Preset|*.vmix|All Files|*.*");
            cardLaunch.Controls.AddRange(new Control[] { lblExe, tbExePath, btnBrowseExe, lblPreset, tbPresetPath, btnBrowsePreset });

            // 3. ENGINE
            var cardEngine = new ModernCardPanel { CardTitle = "3. PLAYOUT ENGINE", AccentColor = BroadcastTheme.AccentAmber, Location = new Point(16, 282), Size = new Size(608, 134) };
            var lblPreload = CreateFieldLabel("Media preload (s before air):", 16, 36, 200);
            nudPreload = new NumericUpDown { Location = new Point(16, 56), Size = new Size(100, 26), Minimum = 0, Maximum = 600 };
            var lblLinger = CreateFieldLabel("Media linger (s after end):", 232, 36, 200);
            nudLinger = new NumericUpDown { Location = new Point(232, 56), Size = new Size(100, 26), Minimum = 0, Maximum = 600 };
            chkAutoLoad = new CheckBox { Text = "Auto-load the saved schedule at startup", Location = new Point(16, 90), Size = new Size(290, 22), ForeColor = BroadcastTheme.TextPrimary };
            chkAutoStartExternal = new CheckBox { Text = "Auto-start vMix External output", Location = new Point(316, 90), Size = new Size(270, 22), ForeColor = BroadcastTheme.TextPrimary };
            cardEngine.Controls.AddRange(new Control[] { lblPreload, nudPreload, lblLinger, nudLinger, chkAutoLoad, chkAutoStartExternal });

            pnlContent.Controls.AddRange(new Control[] { cardConn, cardLaunch, cardEngine });
            Controls.Add(pnlContent);
            Controls.Add(pnlFooter);
            Controls.Add(pnlHeader);
        }

        private static Label CreateFieldLabel(string text, int x, int y, int w) =>
            new Label { Text = text, Location = new Point(x, y), Size = new Size(w, 18), ForeColor = BroadcastTheme.TextSecondary, Font = new Font("Segoe UI", 8.4f) };

        private static ModernButton CreateBrowseButton(int x, int y) =>
            new ModernButton { Text = "Browse...", Location = new Point(x, y), Size = new Size(106, 28), BackColor = BroadcastTheme.AccentBlue, BorderColor = BroadcastTheme.AccentCyan, ForeColor = Color.White, Font = new Font("Segoe UI Semibold", 8.5f, FontStyle.Bold) };

        /// <summary>
        /// Seeds the picker with the box's current text so it opens at the existing path;
        /// cancelling the picker leaves the box unchanged.
        /// </summary>
        private void BrowseInto(TextBox target, string title, string filter)
        {
            using var ofd = new OpenFileDialog { Title = title, Filter = filter, FileName = target.Text };
            if (ofd.ShowDialog(this) == DialogResult.OK) target.Text = ofd.FileName;
        }

        private void LoadSettingsToUi()
        {
            var s = _engine.Settings;
            // Host and paths go in as stored; only the numeric spinners need the range guard
            // below.
            tbHost.Text = s.Host;
            // NumericUpDown.Value throws outside Minimum..Maximum, so saved values are clamped to
            // the ranges set on the controls.
            nudPort.Value = Math.Clamp(s.vMixPort, 1, 65535);
            tbExePath.Text = s.vMixExePath;
            tbPresetPath.Text = s.vMixPresetPath;
            // Preload and linger share the 0 to 600 second range of their spinners, so a stored
            // 900 shows as 600 and is saved as 600 if the user then clicks Save.
            nudPreload.Value = Math.Clamp(s.MediaPreload, 0, 600);
            nudLinger.Value = Math.Clamp(s.MediaLinger, 0, 600);
            chkAutoLoad.Checked = s.AutoLoad;
            chkAutoStartExternal.Checked = s.AutoStartExternal;
        }

        private void btnSave_Click(object? sender, EventArgs e)
        {
            // The host is trimmed before the empty check, so whitespace-only input counts as
            // missing and nothing at all is written or saved.
            string host = tbHost.Text.Trim();
            if (host.Length == 0)
            {
                MessageBox.Show("Please enter the vMix host name or IP address.", "Host Required", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // All fields are assigned before Save so the file holds one consistent set, and the
            // endpoint refresh below sees the new host and port together.
            var s = _engine.Settings;
            s.Host = host;
            // The spinners keep the default of zero decimal places, so these casts drop nothing.
            s.vMixPort = (int)nudPort.Value;
            // Paths are trimmed like the host, but an empty path is accepted because the preset is
            // optional.
            s.vMixExePath = tbExePath.Text.Trim();
            s.vMixPresetPath = tbPresetPath.Text.Trim();
            s.MediaPreload = (int)nudPreload.Value;
            s.MediaLinger = (int)nudLinger.Value;
            s.AutoLoad = chkAutoLoad.Checked;
            s.AutoStartExternal = chkAutoStartExternal.Checked;
            s.Save();

            // The web client and the scheduler's timings follow the saved values at once.
            _engine.UpdateConnectionEndpoint();

            // OK is set before Close so a ShowDialog caller can tell a save apart from the Close
            // button's Cancel.
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
