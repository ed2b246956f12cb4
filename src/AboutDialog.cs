/*
 * Shows the product and this workstation's licence state. The constructor builds the controls and
 * then reads the status from LicenseManager. The Manage button opens LicenseDialog modally and
 * reads the status again once it closes.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Schedulr
{
    /// <summary>
    /// The "?" dialog: the product, this workstation's licence status and the way into the
    /// License Center.
    /// </summary>
    public class AboutDialog : Form
    {
        private readonly LicenseManager _license;

        private ModernCardPanel cardLicense = null!;
        private Label lblStatus = null!;
        private ModernButton btnManage = null!;
        private ModernButton btnClose = null!;

        public AboutDialog(LicenseManager license)
        {
            _license = license;
            InitializeComponent();
            BroadcastTheme.StyleDialog(this);
            RefreshStatus();
        }

        /// <summary>
        /// The Fill panel is added before the footer and header, so docking gives those two their
        /// edges first and the card area takes the rest.
        /// </summary>
        private void InitializeComponent()
        {
            Text            = "Schedulr for vMix — About";
            ClientSize      = new Size(560, 330);
            AutoScaleMode   = AutoScaleMode.Dpi;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox     = false;
            MinimizeBox     = false;
            StartPosition   = FormStartPosition.CenterParent;
            BackColor       = BroadcastTheme.BgCanvas;
            ForeColor       = BroadcastTheme.TextPrimary;
            Font            = new Font("Segoe UI", 9.2f);

            var pnlHeader = new Panel { Dock = DockStyle.Top, Size = new Size(ClientSize.Width, 76), BackColor = BroadcastTheme.BgHeader };
            pnlHeader.Paint += (s, e) => {
                using var borderPen = new Pen(BroadcastTheme.BorderSubtle, 1);
                e.Graphics.DrawLine(borderPen, 0, pnlHeader.Height - 1, pnlHeader.Width, pnlHeader.Height - 1);
            };

            var lblTitle = new Label
            {
                Text      = "SCHEDULR FOR VMIX",
                Font      = new Font("Segoe UI Semibold", 14f, FontStyle.Bold),
                ForeColor = BroadcastTheme.AccentCyan,
                Location  = new Point(18, 12),
                AutoSize  = true
            };
            var lblSubtitle = new Label
            {
                Text      = "Broadcast Playout && Automation — Linear, 24/7 Channel and AutoMix scheduling for vMix.",
                Font      = new Font("Segoe UI", 8.5f),
                ForeColor = BroadcastTheme.TextSecondary,
                Location  = new Point(18, 44),
                AutoSize  = true
            };
            pnlHeader.Controls.AddRange(new Control[] { lblTitle, lblSubtitle });

            var pnlFooter = new Panel { Dock = DockStyle.Bottom, Size = new Size(ClientSize.Width, 62), BackColor = BroadcastTheme.BgHeader };
            pnlFooter.Paint += (s, e) => {
                using var borderPen = new Pen(BroadcastTheme.BorderSubtle, 1);
                e.Graphics.DrawLine(borderPen, 0, 0, pnlFooter.Width, 0);
            };

            btnManage = new ModernButton
            {
                Text        = "Manage License",
                Location    = new Point(18, 12),
                Size        = new Size(190, 38),
                BackColor   = BroadcastTheme.AccentBlue,
                BorderColor = BroadcastTheme.AccentCyan,
                ForeColor   = Color.White,
                Font        = new Font("Segoe UI Semibold", 9.5f, FontStyle.Bold)
            };
            btnManage.Click += btnManage_Click;

            btnClose = new ModernButton
            {
                Text        = "Close",
                Location    = new Point(404, 12),
                Size        = new Size(138, 38),
                Anchor      = AnchorStyles.Top | AnchorStyles.Right,
                BackColor   = BroadcastTheme.BgElevated,
                BorderColor = BroadcastTheme.BorderStrong,
                ForeColor   = BroadcastTheme.TextPrimary
            };
            btnClose.Click += (_, _) => Close();
            CancelButton = btnClose;

            pnlFooter.Controls.AddRange(new Control[] { btnManage, btnClose });

            var pnlContent = new Panel { Dock = DockStyle.Fill, Size = new Size(ClientSize.Width, ClientSize.Height - 76 - 62), BackColor = BroadcastTheme.BgCanvas };

            cardLicense = new ModernCardPanel
            {
                CardTitle   = "WORKSTATION LICENSE",
                AccentColor = BroadcastTheme.AccentAmber,
                Location    = new Point(18, 14),
                Size        = new Size(524, 150),
                Anchor      = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
            };

            lblStatus = new Label
            {
                Location  = new Point(16, 38),
                Size      = new Size(492, 64),
                Font      = new Font("Segoe UI Semibold", 9.4f, FontStyle.Bold)
            };

            var lblHint = new Label
            {
                Text      = "Demo Mode needs no licence. Live Broadcast Mode needs this workstation activated.",
                Location  = new Point(16, 112),
                Size      = new Size(492, 18),
                ForeColor = BroadcastTheme.TextMuted,
                Font      = new Font("Segoe UI", 8.2f, FontStyle.Italic)
            };

            cardLicense.Controls.AddRange(new Control[] { lblStatus, lblHint });
            pnlContent.Controls.Add(cardLicense);

            Controls.Add(pnlContent);
            Controls.Add(pnlFooter);
            Controls.Add(pnlHeader);
        }

        private void RefreshStatus()
        {
            var result = _license.EvaluateCurrentLicense();
            lblStatus.Text = result.Summary;
            // Green when the licence can go live, amber otherwise. The card accent copies it so
            // both agree.
            lblStatus.ForeColor = result.CanGoLive ? BroadcastTheme.AccentGreen : BroadcastTheme.AccentAmber;
            cardLicense.AccentColor = lblStatus.ForeColor;
        }

        private void btnManage_Click(object? sender, EventArgs e)
        {
            using (var dlg = new LicenseDialog(_license))
                dlg.ShowDialog(this);
            // The License Center may have installed or removed the key.
            RefreshStatus();
        }
    }
}
