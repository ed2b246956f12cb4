/*
 * The licence centre window: one card each for status and hardware ID, activation by key, online
 * activation and hardware transfer. Each action calls LicenseManager and then RefreshStatus. That
 * keeps the status text, the card accent and the Check Online button in step with the licence
 * actually installed. Network calls run through Task.Run while their button is disabled and the
 * wait cursor shows, and they touch no control once the form is disposed.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Schedulr
{
    /// <summary>
    /// Workstation License Center: status and hardware ID, activation by key or online, hardware
    /// transfer and online re-validation. Every decision is LicenseManager's; this only shows it.
    /// </summary>
    public class LicenseDialog : Form
    {
        private readonly LicenseManager _license;

        private ModernCardPanel cardStatus = null!;
        private Label lblStatus = null!;
        private TextBox tbHardwareId = null!;
        private ModernButton btnCopyHardwareId = null!;
        private ModernButton btnCheckOnline = null!;

        private TextBox tbKey = null!;
        private ModernButton btnLoadKey = null!;
        private ModernButton btnActivateKey = null!;

        private TextBox tbLicenseId = null!;
        private TextBox tbEmail = null!;
        private ModernButton btnActivateOnline = null!;

        private ModernButton btnDeactivate = null!;
        private TextBox tbReceipt = null!;
        private ModernButton btnCopyReceipt = null!;

        private ModernButton btnClose = null!;

        public LicenseDialog(LicenseManager license)
        {
            _license = license;
            InitializeComponent();
            BroadcastTheme.StyleDialog(this);
            // Filled once at construction; the box is read-only and only feeds Copy ID.
            tbHardwareId.Text = LicenseManager.GetHardwareId();
            // Focuses the key box so a pasted key can go straight in.
            ActiveControl = tbKey;
            RefreshStatus();
        }

        private void InitializeComponent()
        {
            Text            = "Schedulr for vMix — Workstation License Center";
            ClientSize      = new Size(736, 752);
            MinimumSize     = new Size(680, 560);
            AutoScaleMode   = AutoScaleMode.Dpi;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox     = false;
            MinimizeBox     = false;
            StartPosition   = FormStartPosition.CenterParent;
            BackColor       = BroadcastTheme.BgCanvas;
            ForeColor       = BroadcastTheme.TextPrimary;
            Font            = new Font("Segoe UI", 9.2f);

            var pnlHeader = new Panel { Dock = DockStyle.Top, Size = new Size(ClientSize.Width, 66), BackColor = BroadcastTheme.BgHeader };
            pnlHeader.Paint += (s, e) => {
                using var borderPen = new Pen(BroadcastTheme.BorderSubtle, 1);
                e.Graphics.DrawLine(borderPen, 0, pnlHeader.Height - 1, pnlHeader.Width, pnlHeader.Height - 1);
            };

            var lblTitle = new Label
            {
                Text      = "WORKSTATION LICENSE CENTER",
                Font      = new Font("Segoe UI Semibold", 11.5f, FontStyle.Bold),
                ForeColor = BroadcastTheme.AccentCyan,
                Location  = new Point(18, 12),
                AutoSize  = true
            };
            var lblSubtitle = new Label
            {
                Text      = "Activate this PC for Live Broadcast Mode, move a licence to new hardware, or re-check it online.",
                Font      = new Font("Segoe UI", 8.5f),
                ForeColor = BroadcastTheme.TextSecondary,
                Location  = new Point(18, 37),
                AutoSize  = true
            };
            pnlHeader.Controls.AddRange(new Control[] { lblTitle, lblSubtitle });

            var pnlFooter = new Panel { Dock = DockStyle.Bottom, Size = new Size(ClientSize.Width, 62), BackColor = BroadcastTheme.BgHeader };
            pnlFooter.Paint += (s, e) => {
                using var borderPen = new Pen(BroadcastTheme.BorderSubtle, 1);
                e.Graphics.DrawLine(borderPen, 0, 0, pnlFooter.Width, 0);
            };

            btnClose = new ModernButton
            {
                Text        = "Close",
                Location    = new Point(580, 12),
                Size        = new Size(138, 38),
                Anchor      = AnchorStyles.Top | AnchorStyles.Right,
                BackColor   = BroadcastTheme.BgElevated,
                BorderColor = BroadcastTheme.BorderStrong,
                ForeColor   = BroadcastTheme.TextPrimary
            };
            btnClose.Click += (_, _) => Close();
            CancelButton = btnClose;
            pnlFooter.Controls.Add(btnClose);

            var pnlContent = new Panel
            {
                Dock = DockStyle.Fill,
                Size = new Size(ClientSize.Width, ClientSize.Height - 66 - 62),
                AutoScroll = true,
                BackColor = BroadcastTheme.BgCanvas,
                Padding = new Padding(18, 12, 18, 16)
            };
            BroadcastTheme.ApplyDarkScrollbars(pnlContent);

            // ── Card 1: Status & Hardware ID ──
            cardStatus = new ModernCardPanel
            {
                CardTitle   = "1. THIS WORKSTATION",
                AccentColor = BroadcastTheme.AccentAmber,
                Location    = new Point(18, 12),
                Size        = new Size(696, 146),
                Anchor      = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
            };

            lblStatus = new Label
            {
                Location  = new Point(16, 36),
                Size      = new Size(664, 40),
                Font      = new Font("Segoe UI Semibold", 9.2f, FontStyle.Bold)
            };

            var lblHardware = new Label { Text = "Hardware ID (give this to your licence issuer):", Location = new Point(16, 80), Size = new Size(400, 18), ForeColor = BroadcastTheme.TextSecondary, Font = new Font("Segoe UI", 8.4f) };
            tbHardwareId = new TextBox { Location = new Point(16, 100), Size = new Size(404, 26), ReadOnly = true, BackColor = BroadcastTheme.BgWell, ForeColor = BroadcastTheme.AccentCyan, Font = new Font("Consolas", 10.5f, FontStyle.Bold) };

            btnCopyHardwareId = CreateActionButton("Copy ID", 430, 98, 110);
            btnCopyHardwareId.Click += (_, _) => Clipboard.SetText(tbHardwareId.Text);

            btnCheckOnline = CreateActionButton("Check Online", 550, 98, 130);
            btnCheckOnline.Click += btnCheckOnline_Click;

            cardStatus.Controls.AddRange(new Control[] { lblStatus, lblHardware, tbHardwareId, btnCopyHardwareId, btnCheckOnline });

            // ── Card 2: Offline key ──
            var cardKey = new ModernCardPanel
            {
                CardTitle   = "2. ACTIVATE WITH A LICENSE KEY",
                AccentColor = BroadcastTheme.AccentCyan,
                Location    = new Point(18, 170),
                Size        = new Size(696, 176),
                Anchor      = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
            };

            var lblKey = new Label { Text = "Paste your license key, or load the .key file you were sent:", Location = new Point(16, 36), Size = new Size(500, 18), ForeColor = BroadcastTheme.TextSecondary, Font = new Font("Segoe UI", 8.4f) };
            tbKey = new TextBox { Location = new Point(16, 56), Size = new Size(664, 66), Multiline = true, ScrollBars = ScrollBars.Vertical, BackColor = BroadcastTheme.BgWell, ForeColor = BroadcastTheme.TextPrimary, Font = new Font("Consolas", 8.6f) };

            btnLoadKey = CreateActionButton("Load .key File...", 16, 130, 170);
            btnLoadKey.Click += btnLoadKey_Click;

            btnActivateKey = new ModernButton
            {
                Text        = "Activate Key",
                Location    = new Point(520, 130),
                Size        = new Size(160, 32),
                Anchor      = AnchorStyles.Top | AnchorStyles.Right,
                BackColor   = BroadcastTheme.AccentBlue,
                BorderColor = BroadcastTheme.AccentCyan,
                ForeColor   = Color.White,
                Font        = new Font("Segoe UI Semibold", 9f, FontStyle.Bold)
            };
            btnActivateKey.Click += (_, _) => ActivateKey();

            cardKey.Controls.AddRange(new Control[] { lblKey, tbKey, btnLoadKey, btnActivateKey });

            // ── Card 3: Online activation ──
            var cardOnline = new ModernCardPanel
            {
                CardTitle   = "3. ONLINE ACTIVATION",
                AccentColor = BroadcastTheme.AccentGreen,
                Location    = new Point(18, 358),
                Size        = new Size(696, 124),
                Anchor      = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
            };

            var lblLicenseId = new Label { Text = "License ID (SCH-...):", Location = new Point(16, 36), Size = new Size(220, 18), ForeColor = BroadcastTheme.TextSecondary, Font = new Font("Segoe UI", 8.4f) };
            tbLicenseId = new TextBox { Location = new Point(16, 56), Size = new Size(220, 26), BackColor = BroadcastTheme.BgWell, ForeColor = BroadcastTheme.TextPrimary, Font = new Font("Consolas", 10f) };

            var lblEmail = new Label { Text = "Purchase Email:", Location = new Point(250, 36), Size = new Size(260, 18), ForeColor = BroadcastTheme.TextSecondary, Font = new Font("Segoe UI", 8.4f) };
            tbEmail = new TextBox { Location = new Point(250, 56), Size = new Size(260, 26), BackColor = BroadcastTheme.BgWell, ForeColor = BroadcastTheme.TextPrimary };

            btnActivateOnline = new ModernButton
            {
                Text        = "Activate Online",
                Location    = new Point(524, 53),
                Size        = new Size(156, 32),
                Anchor      = AnchorStyles.Top | AnchorStyles.Right,
                BackColor   = Color.FromArgb(16, 118, 80),
                BorderColor = BroadcastTheme.AccentGreen,
                ForeColor   = Color.White,
                Font        = new Font("Segoe UI Semibold", 9f, FontStyle.Bold)
            };
            btnActivateOnline.Click += btnActivateOnline_Click;

            var lblOnlineHint = new Label { Text = "Needs an internet connection; this PC's hardware ID is sent with the request.", Location = new Point(16, 92), Size = new Size(664, 18), ForeColor = BroadcastTheme.TextMuted, Font = new Font("Segoe UI", 8.2f, FontStyle.Italic) };

            cardOnline.Controls.AddRange(new Control[] { lblLicenseId, tbLicenseId, lblEmail, tbEmail, btnActivateOnline, lblOnlineHint });

            // ── Card 4: Hardware transfer ──
            var cardTransfer = new ModernCardPanel
            {
                CardTitle   = "4. HARDWARE TRANSFER",
                AccentColor = BroadcastTheme.AccentRed,
                Location    = new Point(18, 494),
                Size        = new Size(696, 112),
                Anchor      = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
            };

            var lblTransfer = new Label { Text = "Deactivating removes the key from this PC and issues a transfer receipt for your replacement key.", Location = new Point(16, 36), Size = new Size(664, 18), ForeColor = BroadcastTheme.TextSecondary, Font = new Font("Segoe UI", 8.4f) };

            btnDeactivate = new ModernButton
            {
                Text        = "Deactivate for Transfer",
                Location    = new Point(16, 62),
                Size        = new Size(200, 32),
                BackColor   = BroadcastTheme.BgElevated,
                BorderColor = BroadcastTheme.AccentRed,
                ForeColor   = BroadcastTheme.AccentRed,
                Font        = new Font("Segoe UI Semibold", 8.8f, FontStyle.Bold)
            };
            btnDeactivate.Click += btnDeactivate_Click;

            tbReceipt = new TextBox { Location = new Point(226, 65), Size = new Size(334, 26), ReadOnly = true, BackColor = BroadcastTheme.BgWell, ForeColor = BroadcastTheme.AccentAmber, Font = new Font("Consolas", 8.6f) };

            btnCopyReceipt = CreateActionButton("Copy Receipt", 570, 62, 110);
            btnCopyReceipt.Enabled = false;
            btnCopyReceipt.Click += (_, _) => Clipboard.SetText(tbReceipt.Text);

            cardTransfer.Controls.AddRange(new Control[] { lblTransfer, btnDeactivate, tbReceipt, btnCopyReceipt });

            pnlContent.Controls.AddRange(new Control[] { cardStatus, cardKey, cardOnline, cardTransfer });
            Controls.Add(pnlContent);
            Controls.Add(pnlFooter);
            Controls.Add(pnlHeader);
        }

        /// <summary>
        /// Shared look for the secondary buttons; every one is 32 px high.
        /// </summary>
        private static ModernButton CreateActionButton(string text, int x, int y, int width)
        {
            return new ModernButton
            {
                Text        = text,
                Location    = new Point(x, y),
                Size        = new Size(width, 32),
                BackColor   = BroadcastTheme.BgElevated,
                BorderColor = BroadcastTheme.BorderStrong,
                ForeColor   = BroadcastTheme.AccentCyan,
                Font        = new Font("Segoe UI Semibold", 8.6f, FontStyle.Bold)
            };
        }

        private void RefreshStatus()
        {
            // Called after every action, whether it succeeded or not, so the display never shows a
            // stale state.
            var result = _license.EvaluateCurrentLicense();
            lblStatus.Text = result.Summary;
            lblStatus.ForeColor = result.CanGoLive ? BroadcastTheme.AccentGreen : BroadcastTheme.AccentAmber;
            cardStatus.AccentColor = lblStatus.ForeColor;
            // Only a key that names a validation server can be checked online.
            btnCheckOnline.Enabled = !string.IsNullOrWhiteSpace(result.Payload?.ValidationUrl);
        }

        private void ActivateKey()
        {
            // Whitespace-only text counts as empty and never reaches TryActivate.
            if (string.IsNullOrWhiteSpace(tbKey.Text))
            {
                MessageBox.Show("Paste a license key or load a .key file first.", "No License Key", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // On refusal the result's Summary carries the reason shown to the user.
            if (_license.TryActivate(tbKey.Text, out var result))
                MessageBox.Show("This workstation is activated.\r\n\r\n" + result.Summary, "License Activated", MessageBoxButtons.OK, MessageBoxIcon.Information);
            else
                MessageBox.Show(result.Summary, "License Key Refused", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            RefreshStatus();
        }

        private void btnLoadKey_Click(object? sender, EventArgs e)
        {
            using var ofd = new OpenFileDialog
            {
                Title = "Load License Key",
                Filter = "License Key|*.key|All Files|*.*"
            };
            if (ofd.ShowDialog(this) != DialogResult.OK) return;

            try
            {
                // Trimmed so stray line breaks around the key in the file are dropped.
                tbKey.Text = File.ReadAllText(ofd.FileName).Trim();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Could not read the key file: " + ex.Message, "Load License Key", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // Loading a file also activates it, so one click installs the key.
            ActivateKey();
        }

        private async void btnActivateOnline_Click(object? sender, EventArgs e)
        {
            btnActivateOnline.Enabled = false;
            UseWaitCursor = true;
            try
            {
                // Copied on the UI thread because the worker thread must not read the text boxes.
                string id = tbLicenseId.Text, email = tbEmail.Text;
                // Task.Run unwraps the async call's task, so the await yields its tuple; the
                // middle element is not used.
                var (ok, _, message) = await Task.Run(() => _license.ActivateOnlineAsync(id, email));
                // The dialog may have been closed while the request ran.
                if (IsDisposed) return;
                MessageBox.Show(message, ok ? "License Activated" : "Online Activation Failed", MessageBoxButtons.OK, ok ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
                RefreshStatus();
            }
            finally
            {
                // Only restored when the form still exists, since disposed controls must not be
                // touched.
                if (!IsDisposed)
                {
                    btnActivateOnline.Enabled = true;
                    UseWaitCursor = false;
                }
            }
        }

        private async void btnCheckOnline_Click(object? sender, EventArgs e)
        {
            btnCheckOnline.Enabled = false;
            UseWaitCursor = true;
            try
            {
                var result = await Task.Run(() => _license.RefreshOnlineValidationAsync());
                if (IsDisposed) return;
                MessageBox.Show(result.Summary, "Online Validation", MessageBoxButtons.OK, result.CanGoLive ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
            }
            finally
            {
                // Check Online is not re-enabled directly; RefreshStatus turns it back on only if
                // the key still names a validation server.
                if (!IsDisposed)
                {
                    UseWaitCursor = false;
                    RefreshStatus();
                }
            }
        }

        private void btnDeactivate_Click(object? sender, EventArgs e)
        {
            if (MessageBox.Show("Deactivate the license on this workstation?\r\n\r\nThe key is removed from this PC and cannot be installed here again. Live Broadcast Mode stays unavailable until a replacement key is activated.",
                "Confirm Hardware Transfer", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                return;

            // Runs only after an explicit Yes, because the key cannot be reinstalled on this PC.
            if (_license.DeactivateForTransfer(out var receipt, out var message))
            {
                tbReceipt.Text = receipt;
                // Copy Receipt starts disabled and becomes usable only once a receipt exists.
                btnCopyReceipt.Enabled = true;
                MessageBox.Show(message, "License Deactivated", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            else
            {
                MessageBox.Show(message, "Deactivation Failed", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            // Shows the state after deactivation, which no longer allows Live Broadcast Mode.
            RefreshStatus();
        }
    }
}
