/*
 * Lets the user pick one vMix input and a duration, and turns them into a live input event. The
 * input list is fetched off the UI thread when the form is first shown and again on Refresh. OK
 * checks the pick and the duration, stores the event in ResultEvent and closes with
 * DialogResult.OK. The event's start time is the moment OK was pressed, so the caller replaces it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows.Forms;
using Schedulr;

namespace vMixElite
{
    /// <summary>
    /// Picks one of vMix's inputs and a duration, and gives back a live input item. The caller
    /// sets its start time.
    /// </summary>
    public class AddLiveInputDialog : Form
    {
        private readonly PlayoutEngine _engine;

        private ModernComboBox cbInputs = null!;
        private ModernButton btnRefresh = null!;
        private TextBox tbDuration = null!;
        private Label lblStatus = null!;
        private ModernButton btnOk = null!;
        private ModernButton btnCancel = null!;

        /// <summary>
        /// Stays null unless OK passed both checks, so a cancelled dialog leaves it null.
        /// </summary>
        public vMixEvent? ResultEvent { get; private set; }

        public AddLiveInputDialog(PlayoutEngine engine)
        {
            _engine = engine;
            InitializeComponent();
            BroadcastTheme.StyleDialog(this);
            // Querying waits until the form is on screen, so opening the dialog is not held up by
            // the vMix call.
            Shown += async (_, _) => { await RefreshInputsAsync(); };
        }

        private void InitializeComponent()
        {
            Text            = "Schedulr for vMix — Add Live Input";
            ClientSize      = new Size(560, 360);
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
            var lblTitle = new Label { Text = "ADD vMix LIVE INPUT", Font = new Font("Segoe UI Semibold", 11.5f, FontStyle.Bold), ForeColor = BroadcastTheme.AccentCyan, Location = new Point(18, 12), AutoSize = true };
            var lblSub = new Label { Text = "Camera, capture, NDI or any other vMix input, aired for a fixed duration.", Font = new Font("Segoe UI", 8.2f), ForeColor = BroadcastTheme.TextSecondary, Location = new Point(18, 36), AutoSize = true };
            pnlHeader.Controls.AddRange(new Control[] { lblTitle, lblSub });

            var pnlFooter = new Panel { Dock = DockStyle.Bottom, Size = new Size(ClientSize.Width, 62), BackColor = BroadcastTheme.BgHeader };
            pnlFooter.Paint += (s, e) =>
            {
                using var pen = new Pen(BroadcastTheme.BorderSubtle, 1);
                e.Graphics.DrawLine(pen, 0, 0, pnlFooter.Width, 0);
            };
            btnOk = new ModernButton { Text = "Add to Rundown", Location = new Point(276, 12), Size = new Size(160, 38), Anchor = AnchorStyles.Right | AnchorStyles.Bottom, BackColor = BroadcastTheme.AccentBlue, BorderColor = BroadcastTheme.AccentCyan, ForeColor = Color.White, Font = new Font("Segoe UI Semibold", 9.5f, FontStyle.Bold) };
            btnOk.Click += btnOk_Click;
            btnCancel = new ModernButton { Text = "Cancel", Location = new Point(444, 12), Size = new Size(100, 38), Anchor = AnchorStyles.Right | AnchorStyles.Bottom, BackColor = BroadcastTheme.BgElevated, BorderColor = BroadcastTheme.BorderStrong, ForeColor = BroadcastTheme.TextPrimary };
            btnCancel.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };
            pnlFooter.Controls.AddRange(new Control[] { btnOk, btnCancel });

            var pnlContent = new Panel { Dock = DockStyle.Fill, BackColor = BroadcastTheme.BgCanvas };

            var card = new ModernCardPanel { CardTitle = "SELECT INPUT & DURATION", AccentColor = BroadcastTheme.AccentGreen, Location = new Point(16, 12), Size = new Size(528, 168) };
            var lblInput = new Label { Text = "vMix Input:", Location = new Point(16, 36), Size = new Size(200, 18), ForeColor = BroadcastTheme.TextSecondary, Font = new Font("Segoe UI", 8.4f) };
            cbInputs = new ModernComboBox { Location = new Point(16, 56), Size = new Size(380, 27) };
            BroadcastTheme.StyleComboBox(cbInputs);
            cbInputs.ItemFormatter = item =>
            {
                if (item is vMixInput inp)
                {
                    // Entries without a positive number show only their name.
                    if (inp.Number <= 0) return inp.Name;
                    return $"#{inp.Number:D2}: {inp.Name} [{inp.Type}]";
                }
                return item?.ToString() ?? "";
            };
            btnRefresh = new ModernButton { Text = "Refresh", Location = new Point(406, 55), Size = new Size(106, 28), BackColor = BroadcastTheme.BgElevated, BorderColor = BroadcastTheme.BorderStrong, ForeColor = BroadcastTheme.AccentCyan, Font = new Font("Segoe UI Semibold", 8.5f, FontStyle.Bold) };
            btnRefresh.Click += async (s, e) => { await RefreshInputsAsync(); };

            var lblDur = new Label { Text = "Duration (HH:mm:ss):", Location = new Point(16, 94), Size = new Size(160, 18), ForeColor = BroadcastTheme.TextSecondary, Font = new Font("Segoe UI", 8.4f) };
            tbDuration = new TextBox { Location = new Point(16, 114), Size = new Size(124, 26), BackColor = BroadcastTheme.BgWell, ForeColor = BroadcastTheme.TextPrimary, Font = new Font("Consolas", 10.5f), Text = "00:30:00" };
            card.Controls.AddRange(new Control[] { lblInput, cbInputs, btnRefresh, lblDur, tbDuration });

            lblStatus = new Label { Text = "", Location = new Point(18, 188), Size = new Size(526, 36), ForeColor = BroadcastTheme.TextSecondary, Font = new Font("Segoe UI", 8.6f) };

            pnlContent.Controls.AddRange(new Control[] { card, lblStatus });
            Controls.Add(pnlContent);
            Controls.Add(pnlFooter);
            Controls.Add(pnlHeader);
        }

        private async Task RefreshInputsAsync()
        {
            // Disabling Refresh stops a second query from starting while one is still running.
            btnRefresh.Enabled = false;
            // Resets the colour because a failed OK leaves the status label red.
            lblStatus.ForeColor = BroadcastTheme.TextSecondary;
            lblStatus.Text = "Querying vMix inputs...";
            try
            {
                // The vMix query runs on a worker thread so the UI stays responsive.
                List<vMixInput> inputs = await Task.Run(() => _engine.GetLivevMixInputs());
                // The dialog may have been closed during the query.
                if (IsDisposed) return;

                // The list is rebuilt, so a refresh never duplicates entries; D2 makes input 3
                // show as "#03: Name [Type]".
                cbInputs.Items.Clear();
                foreach (var inp in inputs) cbInputs.Items.Add(inp);

                // Demo Mode sends nothing to vMix, so its list is always empty.
                if (_engine.IsSafeMode)
                    lblStatus.Text = "Demo Mode: inputs come from vMix in Live Mode.";
                else if (inputs.Count == 0)
                    lblStatus.Text = "No inputs found. Check that vMix is running and reachable.";
                else
                    lblStatus.Text = $"{inputs.Count} input(s) found in vMix. Pick one to add.";
            }
            finally
            {
                // Runs even if the query throws, but never touches controls after the form is
                // disposed.
                if (!IsDisposed) btnRefresh.Enabled = true;
            }
        }

        private void btnOk_Click(object? sender, EventArgs e)
        {
            // Without a pick the dialog says so and stays open.
            if (cbInputs.SelectedItem is not vMixInput inp)
            {
                lblStatus.ForeColor = BroadcastTheme.AccentRed;
                lblStatus.Text = "Please select a live vMix input.";
                return;
            }

            // Two-part text is read as hours and minutes, so "00:45" means 45 minutes, and
            // "1:30:00" gives 1 h 30 min.
            string[] formats = { @"hh\:mm\:ss", @"h\:mm\:ss", @"hh\:mm", @"h\:mm" };
            // A zero length such as "00:00:00" is refused as well as unparsable text.
            if (!TimeSpan.TryParseExact(tbDuration.Text.Trim(), formats, CultureInfo.InvariantCulture, out var duration) || duration <= TimeSpan.Zero)
            {
                lblStatus.ForeColor = BroadcastTheme.AccentRed;
                lblStatus.Text = "Please enter a valid Duration in HH:mm:ss format.";
                return;
            }

            // Built like ScheduleShowDialog's live items: vMix's key as GUID, its name as title
            // and path.
            ResultEvent = new vMixEvent(vmEventType.input, DateTime.Now, duration)
            {
                Title = inp.Name,
                EventPath = inp.Name,
                GUID = inp.Guid
            };
            // Setting DialogResult is what tells ShowDialog's caller to read ResultEvent.
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
