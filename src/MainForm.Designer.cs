using System;
using System.Drawing;
using System.Windows.Forms;

namespace Schedulr
{
    public partial class MainForm : Form
    {
        private void InitializeComponent()
        {
            pnlSafeBanner = new Panel();
            lblSafeBanner = new Label();
            pnlTopHeader = new Panel();
            tableTopHeader = new TableLayoutPanel();
            pnlBrandBox = new Panel();
            pnlBrandIcon = new Panel();
            lblTitle = new Label();
            lblConnectionBadge = new Label();
            pnlModeBar = new Panel();
            btnModeLinear = new ModernButton();
            btnMode247 = new ModernButton();
            btnModeAutoMix = new ModernButton();
            flowHeaderControls = new FlowLayoutPanel();
            btnSafeMode = new ModernButton();
            btnToggleAuto = new ModernButton();
            btnCatchUp = new ModernButton();
            btnTakeNow = new ModernButton();
            btnCutToBlack = new ModernButton();
            btnSettings = new ModernButton();
            btnAbout = new ModernButton();
            pnlClockBox = new Panel();
            lblClockCaption = new Label();
            lblClock = new Label();
            tableWorkspace = new TableLayoutPanel();
            pnlLeft = new Panel();
            playoutCalendar = new PlayoutCalendarCard();
            pnlLeftSpacer1 = new Panel();
            gbCueMonitor = new ModernCardPanel();
            gbOnAir = new ModernCardPanel();
            pnlOnAirTop = new Panel();
            lblOnAirBadge = new Label();
            lblOnAirRemaining = new Label();
            lblOnAirTitle = new Label();
            pbOnAirProgress = new ModernProgressBar();
            pnlLeftCueSpacer = new Panel();
            gbNextUp = new ModernCardPanel();
            pnlNextUpTop = new Panel();
            lblNextUpBadge = new Label();
            lblNextUpCountdown = new Label();
            lblNextUpTitle = new Label();
            lblNextUpSub = new Label();
            pnlLeftSpacer2 = new Panel();
            gbPowerRecovery = new ModernCardPanel();
            chkWindowsStartup = new ModernToggleSwitch();
            chkAutoLaunchvMix = new ModernToggleSwitch();
            chkWatchdog = new ModernToggleSwitch();
            pnlMain = new Panel();
            gbScheduleTimeline = new ModernCardPanel();
            pnlTimelineHeader = new Panel();
            pnlTimelineLeft = new Panel();
            flowCalendarTitle = new FlowLayoutPanel();
            lblCalendarHeading = new Label();
            lblModePillBadge = new Label();
            lblModeDescription = new Label();
            flowRundownToolbar = new FlowLayoutPanel();
            btnLoadPlaylist = new ModernButton();
            btnSavePlaylist = new ModernButton();
            btnSaveAs = new ModernButton();
            btnClearRundown = new ModernButton();
            btnShuffleRundown = new ModernButton();
            btnChannelSettings = new ModernButton();
            btnTransferToLinearToolbar = new ModernButton();
            scheduleTimeline = new MultiDayScheduleGrid();
            pnlMainSpacer = new Panel();
            gbRundownCard = new ModernCardPanel();
            pnlRundownCardHeader = new Panel();
            lblRundownCardTitle = new Label();
            lblRundownSummary = new Label();
            pnlFollowLiveWrap = new Panel();
            btnFollowLive = new ModernButton();
            lvRundown = new ListView();
            colIndex = new ColumnHeader();
            colStatus = new ColumnHeader();
            colTime = new ColumnHeader();
            colTitle = new ColumnHeader();
            colDuration = new ColumnHeader();
            colTransition = new ColumnHeader();
            colType = new ColumnHeader();
            colPath = new ColumnHeader();
            pnlRight = new Panel();
            pnlEventDetails = new ModernCardPanel();
            tableInspector = new TableLayoutPanel();
            lblDTitle = new Label();
            tbEventTitle = new TextBox();
            tableScheduleRow = new TableLayoutPanel();
            lblDStart = new Label();
            lblDDur = new Label();
            tbStartTime = new TextBox();
            tbDuration = new TextBox();
            lblDTrans = new Label();
            tableTransRow = new TableLayoutPanel();
            cbTransition = new ModernComboBox();
            nudTransitionTime = new NumericUpDown();
            lblMs = new Label();
            tbCustomTransition = new TextBox();
            tableLoopReorderRow = new TableLayoutPanel();
            cbLooping = new ModernToggleSwitch();
            btnMoveUp = new ModernButton();
            btnMoveDown = new ModernButton();
            rtbFileInfo = new RichTextBox();
            pnlEventFooter = new Panel();
            tableFooterBtns = new TableLayoutPanel();
            btnApplyToSelected = new ModernButton();
            btnApplyToAll = new ModernButton();
            pnlRightSpacer = new Panel();
            gbMediaActions = new ModernCardPanel();
            pnlActionsBody = new Panel();
            pnlLinearActions = new Panel();
            lblDefTrans = new Label();
            cbDefaultTransition = new ModernComboBox();
            tableLinearBtns = new TableLayoutPanel();
            btnAddVideo = new ModernButton();
            btnAddShuffle = new ModernButton();
            btnAddAudio = new ModernButton();
            btnAddLiveInput = new ModernButton();
            btnAddBlack = new ModernButton();
            btnDelete = new ModernButton();
            pnl247Actions = new Panel();
            btnScheduleShow247 = new ModernButton();
            table247Btns = new TableLayoutPanel();
            btnSchedLive247 = new ModernButton();
            btnSchedVideo247 = new ModernButton();
            btnSetupFallback247 = new ModernButton();
            btnDelete247 = new ModernButton();
            lblFallbackInfo247 = new Label();
            pnlAutoMixActions = new Panel();
            btnOpenAutoMixStudio = new ModernButton();
            tableAutoMixBtns = new TableLayoutPanel();
            btnGenerateMixSide = new ModernButton();
            btnTransferLinearSide = new ModernButton();
            btnReshuffleAutoMix = new ModernButton();
            btnTransfer247Side = new ModernButton();
            lblAutoMixSummarySide = new Label();
            statusStrip = new StatusStrip();
            lblTotalCount = new ToolStripStatusLabel();
            pbStatusBusy = new ToolStripProgressBar();
            lblLastAction = new ToolStripStatusLabel();

            // Form Setup
            Text = "Schedulr for vMix — Broadcast Playout & Automation";
            Size = new Size(1460, 880);
            MinimumSize = new Size(1240, 720);
            AutoScaleMode = AutoScaleMode.Dpi;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = BroadcastTheme.BgCanvas;
            ForeColor = BroadcastTheme.TextPrimary;
            Font = BroadcastTheme.UiFont(9f, FontStyle.Regular);

            // 0. Top Banner
            pnlSafeBanner.Dock = DockStyle.Top;
            pnlSafeBanner.Height = 28;
            pnlSafeBanner.BackColor = BroadcastTheme.SafeModeBg;
            pnlSafeBanner.Padding = new Padding(14, 3, 14, 3);
            pnlSafeBanner.Paint += (s, e) =>
            {
                using (var pen = new Pen(Color.FromArgb(80, 245, 158, 11), 1f))
                {
                    e.Graphics.DrawLine(pen, 0, pnlSafeBanner.Height - 1, pnlSafeBanner.Width, pnlSafeBanner.Height - 1);
                }
            };

            lblSafeBanner.Text = "DEMO MODE — NO COMMANDS SENT TO VMIX. ACTIVATE A LICENSE UNDER ? -> MANAGE LICENSE TO GO LIVE.";
            lblSafeBanner.Font = BroadcastTheme.UiSemiboldFont(7.6f, FontStyle.Bold);
            lblSafeBanner.ForeColor = BroadcastTheme.SafeModeFg;
            lblSafeBanner.Dock = DockStyle.Fill;
            lblSafeBanner.TextAlign = ContentAlignment.MiddleCenter;

            pnlSafeBanner.Controls.Add(lblSafeBanner);

            // 1. Top Header
            pnlTopHeader.Dock = DockStyle.Top;
            pnlTopHeader.Height = 70;
            pnlTopHeader.BackColor = BroadcastTheme.BgHeader;
            pnlTopHeader.Padding = new Padding(14, 8, 14, 8);
            pnlTopHeader.Paint += (s, e) =>
            {
                using (var pen = new Pen(BroadcastTheme.BorderSubtle, 1f))
                {
                    e.Graphics.DrawLine(pen, 0, pnlTopHeader.Height - 1, pnlTopHeader.Width, pnlTopHeader.Height - 1);
                }
            };

            tableTopHeader.Dock = DockStyle.Fill;
            tableTopHeader.ColumnCount = 3;
            tableTopHeader.RowCount = 1;
            tableTopHeader.BackColor = BroadcastTheme.BgHeader;
            tableTopHeader.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tableTopHeader.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            tableTopHeader.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tableTopHeader.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));

            // Brand Box (Left)
            pnlBrandBox.Size = new Size(216, 48);
            pnlBrandBox.Anchor = AnchorStyles.Left;
            pnlBrandBox.Margin = new Padding(0);
            pnlBrandBox.BackColor = BroadcastTheme.BgHeader;

            pnlBrandIcon.Location = new Point(0, 7);
            pnlBrandIcon.Size = new Size(34, 34);
            pnlBrandIcon.BackColor = BroadcastTheme.BgHeader;
            pnlBrandIcon.Paint += (s, e) =>
            {
                Graphics g = e.Graphics;
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                g.Clear(BroadcastTheme.BgHeader);
                using (var path = BroadcastTheme.CreateRoundedPath(new Rectangle(0, 0, 33, 33), 10))
                {
                    using (var brush = new SolidBrush(BroadcastTheme.AccentBlue))
                    {
                        g.FillPath(brush, path);
                        using (var pen = new Pen(Color.White, 1.8f) { StartCap = System.Drawing.Drawing2D.LineCap.Round, EndCap = System.Drawing.Drawing2D.LineCap.Round })
                        {
                            g.DrawArc(pen, 6, 6, 21, 21, -35, 70);
                            g.DrawArc(pen, 6, 6, 21, 21, 145, 70);
                            // Inner target
                            g.DrawArc(pen, 10, 10, 13, 13, -30, 60);
                            g.DrawArc(pen, 10, 10, 13, 13, 150, 60);
                            using (var fill = new SolidBrush(Color.White))
                            {
                                g.FillEllipse(fill, 14.5f, 14.5f, 4f, 4f);
                            }
                        }
                    }
                }
            };

            lblTitle.Text = "SCHEDULR FOR VMIX";
            lblTitle.Font = BroadcastTheme.UiSemiboldFont(9.6f, FontStyle.Bold);
            lblTitle.ForeColor = BroadcastTheme.TextPrimary;
            lblTitle.Location = new Point(44, 5);
            lblTitle.AutoSize = true;

            lblConnectionBadge.Text = "● DEMO MODE";
            lblConnectionBadge.Font = BroadcastTheme.UiFont(7.8f, FontStyle.Regular);
            lblConnectionBadge.ForeColor = BroadcastTheme.AccentAmber;
            lblConnectionBadge.Location = new Point(44, 26);
            lblConnectionBadge.AutoSize = true;

            pnlBrandBox.Controls.AddRange(new Control[] { pnlBrandIcon, lblTitle, lblConnectionBadge });

            // Mode Bar (Middle)
            pnlModeBar.Size = new Size(274, 36);
            pnlModeBar.Anchor = AnchorStyles.None;
            pnlModeBar.BackColor = BroadcastTheme.BgHeader;
            pnlModeBar.Paint += (s, e) =>
            {
                Graphics g = e.Graphics;
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                g.Clear(BroadcastTheme.BgHeader);
                var rect = new Rectangle(0, 0, pnlModeBar.Width - 1, pnlModeBar.Height - 1);
                using (var path = BroadcastTheme.CreateRoundedPath(rect, rect.Height / 2))
                {
                    using (var brush = new SolidBrush(BroadcastTheme.BgCard))
                    using (var pen = new Pen(BroadcastTheme.BorderSubtle, 1f))
                    {
                        g.FillPath(brush, path);
                        g.DrawPath(pen, path);
                    }
                }
            };

            btnModeLinear.Text = "LINEAR";
            btnModeLinear.Location = new Point(4, 4);
            btnModeLinear.Size = new Size(86, 28);
            btnModeLinear.IsPill = true;
            btnModeLinear.ParentBackColorOverride = BroadcastTheme.BgCard;
            btnModeLinear.BackColor = BroadcastTheme.AccentBlue;
            btnModeLinear.ForeColor = Color.White;
            btnModeLinear.BorderColor = Color.Transparent;
            btnModeLinear.Font = BroadcastTheme.UiSemiboldFont(8f, FontStyle.Bold);
            btnModeLinear.Click += new EventHandler(btnModeLinear_Click);

            btnMode247.Text = "24/7";
            btnMode247.Location = new Point(94, 4);
            btnMode247.Size = new Size(82, 28);
            btnMode247.IsPill = true;
            btnMode247.ParentBackColorOverride = BroadcastTheme.BgCard;
            btnMode247.BackColor = BroadcastTheme.BgCard;
            btnMode247.ForeColor = BroadcastTheme.TextSecondary;
            btnMode247.BorderColor = Color.Transparent;
            btnMode247.Font = BroadcastTheme.UiSemiboldFont(8f, FontStyle.Bold);
            btnMode247.Click += new EventHandler(btnMode247_Click);

            btnModeAutoMix.Text = "AUTOMIX";
            btnModeAutoMix.Location = new Point(180, 4);
            btnModeAutoMix.Size = new Size(90, 28);
            btnModeAutoMix.IsPill = true;
            btnModeAutoMix.ParentBackColorOverride = BroadcastTheme.BgCard;
            btnModeAutoMix.BackColor = BroadcastTheme.BgCard;
            btnModeAutoMix.ForeColor = BroadcastTheme.TextSecondary;
            btnModeAutoMix.BorderColor = Color.Transparent;
            btnModeAutoMix.Font = BroadcastTheme.UiSemiboldFont(8f, FontStyle.Bold);
            btnModeAutoMix.Click += new EventHandler(btnModeAutoMix_Click);

            pnlModeBar.Controls.AddRange(new Control[] { btnModeLinear, btnMode247, btnModeAutoMix });

            // Controls FlowLayout (Right)
            flowHeaderControls.AutoSize = true;
            flowHeaderControls.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            flowHeaderControls.Anchor = AnchorStyles.Right;
            flowHeaderControls.FlowDirection = FlowDirection.LeftToRight;
            flowHeaderControls.WrapContents = false;
            flowHeaderControls.BackColor = BroadcastTheme.BgHeader;
            flowHeaderControls.Margin = new Padding(0);

            btnSafeMode.Text = "Demo Mode";
            btnSafeMode.Size = new Size(94, 32);
            btnSafeMode.IsPill = true;
            btnSafeMode.BackColor = BroadcastTheme.SafeModeBg;
            btnSafeMode.ForeColor = BroadcastTheme.SafeModeFg;
            btnSafeMode.BorderColor = BroadcastTheme.AccentAmber;
            btnSafeMode.Margin = new Padding(0, 8, 6, 0);
            btnSafeMode.Font = BroadcastTheme.UiSemiboldFont(7.9f, FontStyle.Bold);
            btnSafeMode.Click += new EventHandler(btnSafeMode_Click);

            btnToggleAuto.Text = "AUTO: ON";
            btnToggleAuto.Size = new Size(90, 32);
            btnToggleAuto.IsPill = true;
            btnToggleAuto.BackColor = BroadcastTheme.LiveGreenBg;
            btnToggleAuto.ForeColor = BroadcastTheme.LiveGreenFg;
            btnToggleAuto.BorderColor = BroadcastTheme.AccentGreen;
            btnToggleAuto.Margin = new Padding(0, 8, 6, 0);
            btnToggleAuto.Font = BroadcastTheme.UiSemiboldFont(7.9f, FontStyle.Bold);
            btnToggleAuto.Click += new EventHandler(btnToggleAuto_Click);

            btnCatchUp.Text = "SYNC";
            btnCatchUp.Size = new Size(64, 32);
            btnCatchUp.IsPill = true;
            btnCatchUp.BackColor = BroadcastTheme.BgCard;
            btnCatchUp.ForeColor = BroadcastTheme.TextPrimary;
            btnCatchUp.BorderColor = BroadcastTheme.BorderSubtle;
            btnCatchUp.Margin = new Padding(0, 8, 6, 0);
            btnCatchUp.Font = BroadcastTheme.UiSemiboldFont(7.9f, FontStyle.Bold);
            btnCatchUp.Click += new EventHandler(btnCatchUp_Click);

            btnTakeNow.Text = "TAKE";
            btnTakeNow.Size = new Size(66, 32);
            btnTakeNow.IsPill = true;
            btnTakeNow.BackColor = BroadcastTheme.AccentRed;
            btnTakeNow.ForeColor = Color.White;
            btnTakeNow.BorderColor = BroadcastTheme.AccentRed;
            btnTakeNow.Margin = new Padding(0, 8, 6, 0);
            btnTakeNow.Font = BroadcastTheme.UiSemiboldFont(8.1f, FontStyle.Bold);
            btnTakeNow.Click += new EventHandler(btnTakeNow_Click);

            btnCutToBlack.Text = "CUT TO";
            btnCutToBlack.Size = new Size(74, 32);
            btnCutToBlack.IsPill = true;
            btnCutToBlack.BackColor = BroadcastTheme.OnAirBg;
            btnCutToBlack.ForeColor = BroadcastTheme.OnAirFg;
            btnCutToBlack.BorderColor = BroadcastTheme.OnAirBg;
            btnCutToBlack.Margin = new Padding(0, 8, 6, 0);
            btnCutToBlack.Font = BroadcastTheme.UiSemiboldFont(7.8f, FontStyle.Bold);
            btnCutToBlack.Click += new EventHandler(btnCutToBlack_Click);

            btnSettings.Text = "Settings";
            btnSettings.Size = new Size(66, 32);
            btnSettings.IsPill = true;
            btnSettings.BackColor = BroadcastTheme.BgCard;
            btnSettings.ForeColor = BroadcastTheme.TextSecondary;
            btnSettings.BorderColor = BroadcastTheme.BorderSubtle;
            btnSettings.Margin = new Padding(0, 8, 6, 0);
            btnSettings.Font = BroadcastTheme.UiSemiboldFont(7.8f, FontStyle.Bold);
            btnSettings.Click += new EventHandler(btnSettings_Click);

            btnAbout.Text = "?";
            btnAbout.Size = new Size(32, 32);
            btnAbout.IsPill = true;
            btnAbout.BackColor = BroadcastTheme.BgCard;
            btnAbout.ForeColor = BroadcastTheme.AccentCyan;
            btnAbout.BorderColor = BroadcastTheme.BorderSubtle;
            btnAbout.Margin = new Padding(0, 8, 10, 0);
            btnAbout.Font = BroadcastTheme.UiSemiboldFont(8.8f, FontStyle.Bold);
            btnAbout.Click += new EventHandler(btnAbout_Click);

            pnlClockBox.Size = new Size(134, 48);
            pnlClockBox.Margin = new Padding(0, 1, 0, 0);
            pnlClockBox.BackColor = BroadcastTheme.BgHeader;
            pnlClockBox.Paint += (s, e) =>
            {
                using (var pen = new Pen(BroadcastTheme.BorderSubtle, 1f))
                {
                    e.Graphics.DrawLine(pen, 0, 6, 0, pnlClockBox.Height - 6);
                }
            };

            lblClockCaption.Text = "CLOCK";
            lblClockCaption.Font = BroadcastTheme.UiSemiboldFont(6.8f, FontStyle.Bold);
            lblClockCaption.ForeColor = BroadcastTheme.TextSecondary;
            lblClockCaption.Dock = DockStyle.Top;
            lblClockCaption.Height = 16;
            lblClockCaption.Padding = new Padding(10, 3, 0, 0);
            lblClockCaption.TextAlign = ContentAlignment.MiddleRight;

            lblClock.Text = "00:00:00";
            lblClock.Font = BroadcastTheme.MonoFont(11.4f, FontStyle.Bold);
            lblClock.ForeColor = BroadcastTheme.AccentCyan;
            lblClock.Dock = DockStyle.Fill;
            lblClock.Padding = new Padding(10, 0, 0, 0);
            lblClock.TextAlign = ContentAlignment.MiddleRight;

            pnlClockBox.Controls.Add(lblClock);
            pnlClockBox.Controls.Add(lblClockCaption);

            flowHeaderControls.Controls.AddRange(new Control[] { btnSafeMode, btnToggleAuto, btnCatchUp, btnTakeNow, btnCutToBlack, btnSettings, btnAbout, pnlClockBox });

            tableTopHeader.Controls.Add(pnlBrandBox, 0, 0);
            tableTopHeader.Controls.Add(pnlModeBar, 1, 0);
            tableTopHeader.Controls.Add(flowHeaderControls, 2, 0);
            pnlTopHeader.Controls.Add(tableTopHeader);

            // 2. TableLayoutPanel Workspace
            tableWorkspace.Dock = DockStyle.Fill;
            tableWorkspace.ColumnCount = 3;
            tableWorkspace.RowCount = 1;
            tableWorkspace.BackColor = BroadcastTheme.BgCanvas;
            tableWorkspace.Padding = new Padding(12, 10, 12, 10);
            tableWorkspace.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 21f));
            tableWorkspace.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 56f));
            tableWorkspace.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 23f));
            tableWorkspace.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));

            // 3. Left Mission Control Column
            pnlLeft.Dock = DockStyle.Fill;
            pnlLeft.Margin = new Padding(0, 0, 6, 0);
            pnlLeft.BackColor = BroadcastTheme.BgCanvas;
            pnlLeft.AutoScroll = true;
            BroadcastTheme.ApplyDarkScrollbars(pnlLeft);

            playoutCalendar.Dock = DockStyle.Top;
            playoutCalendar.Height = 182;

            pnlLeftSpacer1.Dock = DockStyle.Top;
            pnlLeftSpacer1.Height = 12;
            pnlLeftSpacer1.BackColor = BroadcastTheme.BgCanvas;

            // Live Cue Monitor & OnAir
            gbCueMonitor.Dock = DockStyle.Top;
            gbCueMonitor.Height = 208;
            gbCueMonitor.CardTitle = "Live Cue Monitor";
            gbCueMonitor.RightBadgeText = "DEMO";
            gbCueMonitor.RightBadgeBackColor = BroadcastTheme.SafeModeBg;
            gbCueMonitor.RightBadgeForeColor = BroadcastTheme.SafeModeFg;
            gbCueMonitor.Padding = new Padding(12, 42, 12, 12);

            // On-Air Stack
            gbOnAir.Dock = DockStyle.Top;
            gbOnAir.Height = 76;
            gbOnAir.CardTitle = "";
            gbOnAir.CornerRadius = 11;
            gbOnAir.BackColor = BroadcastTheme.BgHeader;
            gbOnAir.Padding = new Padding(10, 8, 10, 8);

            pnlOnAirTop.Dock = DockStyle.Top;
            pnlOnAirTop.Height = 20;
            pnlOnAirTop.BackColor = BroadcastTheme.BgHeader;

            lblOnAirBadge.Text = "ON AIR";
            lblOnAirBadge.Font = BroadcastTheme.PillFont;
            lblOnAirBadge.BackColor = BroadcastTheme.AccentRed;
            lblOnAirBadge.ForeColor = Color.White;
            lblOnAirBadge.Dock = DockStyle.Left;
            lblOnAirBadge.Width = 58;
            lblOnAirBadge.TextAlign = ContentAlignment.MiddleCenter;

            lblOnAirRemaining.Text = "00:00:00";
            lblOnAirRemaining.Font = BroadcastTheme.MonoFont(8.4f, FontStyle.Bold);
            lblOnAirRemaining.ForeColor = BroadcastTheme.LiveGreenFg;
            lblOnAirRemaining.Dock = DockStyle.Fill;
            lblOnAirRemaining.TextAlign = ContentAlignment.MiddleRight;

            pnlOnAirTop.Controls.Add(lblOnAirRemaining);
            pnlOnAirTop.Controls.Add(lblOnAirBadge);

            lblOnAirTitle.Text = "No Media On Air";
            lblOnAirTitle.Font = BroadcastTheme.UiSemiboldFont(8.8f, FontStyle.Bold);
            lblOnAirTitle.ForeColor = BroadcastTheme.TextPrimary;
            lblOnAirTitle.Dock = DockStyle.Fill;
            lblOnAirTitle.AutoEllipsis = true;
            lblOnAirTitle.TextAlign = ContentAlignment.MiddleLeft;

            pbOnAirProgress.Dock = DockStyle.Bottom;
            pbOnAirProgress.Height = 7;
            pbOnAirProgress.FillStartColor = BroadcastTheme.AccentGreen;
            pbOnAirProgress.FillEndColor = BroadcastTheme.AccentGreen;
            pbOnAirProgress.Style = ProgressBarStyle.Continuous;

            gbOnAir.Controls.Add(lblOnAirTitle);
            gbOnAir.Controls.Add(pnlOnAirTop);
            gbOnAir.Controls.Add(pbOnAirProgress);

            pnlLeftCueSpacer.Dock = DockStyle.Top;
            pnlLeftCueSpacer.Height = 8;
            pnlLeftCueSpacer.BackColor = BroadcastTheme.BgCard;

            // Next Up Stack
            gbNextUp.Dock = DockStyle.Top;
            gbNextUp.Height = 68;
            gbNextUp.CardTitle = "";
            gbNextUp.CornerRadius = 11;
            gbNextUp.BackColor = BroadcastTheme.BgHeader;
            gbNextUp.Padding = new Padding(10, 8, 10, 8);

            pnlNextUpTop.Dock = DockStyle.Top;
            pnlNextUpTop.Height = 20;
            pnlNextUpTop.BackColor = BroadcastTheme.BgHeader;

            lblNextUpBadge.Text = "UP NEXT";
            lblNextUpBadge.Font = BroadcastTheme.PillFont;
            lblNextUpBadge.BackColor = BroadcastTheme.SafeModeBg;
            lblNextUpBadge.ForeColor = BroadcastTheme.SafeModeFg;
            lblNextUpBadge.Dock = DockStyle.Left;
            lblNextUpBadge.Width = 64;
            lblNextUpBadge.TextAlign = ContentAlignment.MiddleCenter;

            lblNextUpCountdown.Text = "--:--";
            lblNextUpCountdown.Font = BroadcastTheme.MonoFont(8.0f, FontStyle.Regular);
            lblNextUpCountdown.ForeColor = BroadcastTheme.TextSecondary;
            lblNextUpCountdown.Dock = DockStyle.Fill;
            lblNextUpCountdown.TextAlign = ContentAlignment.MiddleRight;

            pnlNextUpTop.Controls.Add(lblNextUpCountdown);
            pnlNextUpTop.Controls.Add(lblNextUpBadge);

            lblNextUpTitle.Text = "End of Rundown";
            lblNextUpTitle.Font = BroadcastTheme.UiSemiboldFont(8.6f, FontStyle.Bold);
            lblNextUpTitle.ForeColor = BroadcastTheme.TextPrimary;
            lblNextUpTitle.Dock = DockStyle.Fill;
            lblNextUpTitle.AutoEllipsis = true;
            lblNextUpTitle.TextAlign = ContentAlignment.MiddleLeft;

            lblNextUpSub.Visible = false;

            gbNextUp.Controls.Add(lblNextUpTitle);
            gbNextUp.Controls.Add(pnlNextUpTop);

            gbCueMonitor.Controls.Add(gbNextUp);
            gbCueMonitor.Controls.Add(pnlLeftCueSpacer);
            gbCueMonitor.Controls.Add(gbOnAir);

            pnlLeftSpacer2.Dock = DockStyle.Top;
            pnlLeftSpacer2.Height = 12;
            pnlLeftSpacer2.BackColor = BroadcastTheme.BgCanvas;

            gbPowerRecovery.Dock = DockStyle.Top;
            gbPowerRecovery.Height = 140;
            gbPowerRecovery.CardTitle = "Power Recovery";
            gbPowerRecovery.RightBadgeText = "ARMED";
            gbPowerRecovery.RightBadgeBackColor = BroadcastTheme.LiveGreenBg;
            gbPowerRecovery.RightBadgeForeColor = BroadcastTheme.LiveGreenFg;
            gbPowerRecovery.Padding = new Padding(14, 42, 14, 12);

            chkWindowsStartup.Text = "Auto-Run on PC Boot";
            chkWindowsStartup.Dock = DockStyle.Top;
            chkWindowsStartup.Height = 28;
            chkWindowsStartup.ActiveColor = BroadcastTheme.AccentBlue;
            chkWindowsStartup.CheckedChanged += chkWindowsStartup_CheckedChanged;

            chkAutoLaunchvMix.Text = "Auto-Boot vMix if Closed";
            chkAutoLaunchvMix.Dock = DockStyle.Top;
            chkAutoLaunchvMix.Height = 28;
            chkAutoLaunchvMix.ActiveColor = BroadcastTheme.AccentBlue;
            chkAutoLaunchvMix.CheckedChanged += chkAutoLaunchvMix_CheckedChanged;

            chkWatchdog.Text = "Crash Watchdog Armed";
            chkWatchdog.Dock = DockStyle.Top;
            chkWatchdog.Height = 28;
            chkWatchdog.ActiveColor = BroadcastTheme.AccentGreen;
            chkWatchdog.CheckedChanged += chkWatchdog_CheckedChanged;

            gbPowerRecovery.Controls.Add(chkWatchdog);
            gbPowerRecovery.Controls.Add(chkAutoLaunchvMix);
            gbPowerRecovery.Controls.Add(chkWindowsStartup);

            pnlLeft.Controls.Add(gbPowerRecovery);
            pnlLeft.Controls.Add(pnlLeftSpacer2);
            pnlLeft.Controls.Add(gbCueMonitor);
            pnlLeft.Controls.Add(pnlLeftSpacer1);
            pnlLeft.Controls.Add(playoutCalendar);

            // 4. Center Programme Studio Column
            pnlMain.Dock = DockStyle.Fill;
            pnlMain.Margin = new Padding(6, 0, 6, 0);
            pnlMain.BackColor = BroadcastTheme.BgCanvas;

            // Schedule Timeline
            gbScheduleTimeline.CardTitle = "";
            gbScheduleTimeline.CornerRadius = 15;
            gbScheduleTimeline.Dock = DockStyle.Top;
            gbScheduleTimeline.Height = 324;
            gbScheduleTimeline.Padding = new Padding(14, 12, 14, 14);

            pnlTimelineHeader.Dock = DockStyle.Top;
            pnlTimelineHeader.Height = 52;
            pnlTimelineHeader.BackColor = BroadcastTheme.BgCard;

            pnlTimelineLeft.Dock = DockStyle.Fill;
            pnlTimelineLeft.BackColor = BroadcastTheme.BgCard;

            flowCalendarTitle.Dock = DockStyle.Top;
            flowCalendarTitle.Height = 28;
            flowCalendarTitle.FlowDirection = FlowDirection.LeftToRight;
            flowCalendarTitle.WrapContents = false;
            flowCalendarTitle.BackColor = BroadcastTheme.BgCard;

            lblCalendarHeading.Text = DateTime.Today.ToString("MMMM yyyy");
            lblCalendarHeading.Font = BroadcastTheme.UiSemiboldFont(11.4f, FontStyle.Bold);
            lblCalendarHeading.ForeColor = BroadcastTheme.TextPrimary;
            lblCalendarHeading.AutoSize = true;
            lblCalendarHeading.Margin = new Padding(0, 1, 10, 0);

            lblModePillBadge.Text = "Today • Linear";
            lblModePillBadge.Font = BroadcastTheme.PillFont;
            lblModePillBadge.BackColor = Color.FromArgb(24, 42, 68);
            lblModePillBadge.ForeColor = BroadcastTheme.AccentCyan;
            lblModePillBadge.Size = new Size(120, 20);
            lblModePillBadge.Margin = new Padding(0, 4, 0, 0);
            lblModePillBadge.TextAlign = ContentAlignment.MiddleCenter;

            flowCalendarTitle.Controls.Add(lblCalendarHeading);
            flowCalendarTitle.Controls.Add(lblModePillBadge);

            lblModeDescription.Text = "Continuous Gapless Linear Playlist Rundown";
            lblModeDescription.Font = BroadcastTheme.UiFont(7.6f, FontStyle.Regular);
            lblModeDescription.ForeColor = BroadcastTheme.TextSecondary;
            lblModeDescription.Dock = DockStyle.Fill;
            lblModeDescription.AutoEllipsis = true;
            lblModeDescription.UseMnemonic = false;

            pnlTimelineLeft.Controls.Add(lblModeDescription);
            pnlTimelineLeft.Controls.Add(flowCalendarTitle);

            flowRundownToolbar.Dock = DockStyle.Right;
            flowRundownToolbar.AutoSize = true;
            flowRundownToolbar.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            flowRundownToolbar.FlowDirection = FlowDirection.LeftToRight;
            flowRundownToolbar.WrapContents = false;
            flowRundownToolbar.BackColor = BroadcastTheme.BgCard;
            flowRundownToolbar.Padding = new Padding(4, 4, 0, 0);

            btnLoadPlaylist.Text = "Load";
            btnLoadPlaylist.Size = new Size(54, 28);
            btnLoadPlaylist.IsPill = true;
            btnLoadPlaylist.BackColor = BroadcastTheme.BgCard;
            btnLoadPlaylist.ForeColor = BroadcastTheme.TextPrimary;
            btnLoadPlaylist.BorderColor = BroadcastTheme.BorderSubtle;
            btnLoadPlaylist.Font = BroadcastTheme.UiSemiboldFont(7.8f, FontStyle.Bold);
            btnLoadPlaylist.Margin = new Padding(0, 0, 5, 0);
            btnLoadPlaylist.Click += new EventHandler(btnOpen_Click);

            btnSavePlaylist.Text = "Save";
            btnSavePlaylist.Size = new Size(54, 28);
            btnSavePlaylist.IsPill = true;
            btnSavePlaylist.BackColor = BroadcastTheme.AccentBlue;
            btnSavePlaylist.ForeColor = Color.White;
            btnSavePlaylist.BorderColor = BroadcastTheme.AccentBlue;
            btnSavePlaylist.Font = BroadcastTheme.UiSemiboldFont(7.8f, FontStyle.Bold);
            btnSavePlaylist.Margin = new Padding(0, 0, 5, 0);
            btnSavePlaylist.Click += new EventHandler(btnQuickSave_Click);

            btnSaveAs.Text = "Save As";
            btnSaveAs.Size = new Size(68, 28);
            btnSaveAs.IsPill = true;
            btnSaveAs.BackColor = BroadcastTheme.BgCard;
            btnSaveAs.ForeColor = BroadcastTheme.TextSecondary;
            btnSaveAs.BorderColor = BroadcastTheme.BorderSubtle;
            btnSaveAs.Font = BroadcastTheme.UiSemiboldFont(7.6f, FontStyle.Bold);
            btnSaveAs.Margin = new Padding(0, 0, 5, 0);
            btnSaveAs.Click += new EventHandler(btnSaveAs_Click);

            btnClearRundown.Text = "+ New";
            btnClearRundown.Size = new Size(58, 28);
            btnClearRundown.IsPill = true;
            btnClearRundown.BackColor = BroadcastTheme.BgCard;
            btnClearRundown.ForeColor = BroadcastTheme.TextPrimary;
            btnClearRundown.BorderColor = BroadcastTheme.BorderSubtle;
            btnClearRundown.Font = BroadcastTheme.UiSemiboldFont(7.6f, FontStyle.Bold);
            btnClearRundown.Margin = new Padding(0, 0, 5, 0);
            btnClearRundown.Click += new EventHandler(btnClearRundown_Click);

            btnShuffleRundown.Text = "Shuffle";
            btnShuffleRundown.Size = new Size(62, 28);
            btnShuffleRundown.IsPill = true;
            btnShuffleRundown.BackColor = BroadcastTheme.BgCard;
            btnShuffleRundown.ForeColor = BroadcastTheme.AccentCyan;
            btnShuffleRundown.BorderColor = BroadcastTheme.BorderSubtle;
            btnShuffleRundown.Font = BroadcastTheme.UiSemiboldFont(7.6f, FontStyle.Bold);
            btnShuffleRundown.Margin = new Padding(0, 0, 5, 0);
            btnShuffleRundown.Click += new EventHandler(btnShuffleRundown_Click);

            btnChannelSettings.Text = "24/7 Setup";
            btnChannelSettings.Size = new Size(84, 28);
            btnChannelSettings.IsPill = true;
            btnChannelSettings.BackColor = BroadcastTheme.SafeModeBg;
            btnChannelSettings.ForeColor = BroadcastTheme.SafeModeFg;
            btnChannelSettings.BorderColor = BroadcastTheme.AccentAmber;
            btnChannelSettings.Font = BroadcastTheme.UiSemiboldFont(7.6f, FontStyle.Bold);
            btnChannelSettings.Margin = new Padding(0, 0, 5, 0);
            btnChannelSettings.Visible = false;
            btnChannelSettings.Click += new EventHandler(btnChannelSettings_Click);

            btnTransferToLinearToolbar.Text = "To Linear";
            btnTransferToLinearToolbar.Size = new Size(76, 28);
            btnTransferToLinearToolbar.IsPill = true;
            btnTransferToLinearToolbar.BackColor = BroadcastTheme.LiveGreenBg;
            btnTransferToLinearToolbar.ForeColor = BroadcastTheme.LiveGreenFg;
            btnTransferToLinearToolbar.BorderColor = BroadcastTheme.AccentGreen;
            btnTransferToLinearToolbar.Font = BroadcastTheme.UiSemiboldFont(7.6f, FontStyle.Bold);
            btnTransferToLinearToolbar.Visible = false;
            btnTransferToLinearToolbar.Click += new EventHandler(btnTransferToLinearToolbar_Click);

            flowRundownToolbar.Controls.AddRange(new Control[] { btnLoadPlaylist, btnSavePlaylist, btnSaveAs, btnClearRundown, btnShuffleRundown, btnChannelSettings, btnTransferToLinearToolbar });

            pnlTimelineHeader.Controls.Add(pnlTimelineLeft);
            pnlTimelineHeader.Controls.Add(flowRundownToolbar);

            scheduleTimeline.Dock = DockStyle.Fill;
            gbScheduleTimeline.Controls.Add(scheduleTimeline);
            gbScheduleTimeline.Controls.Add(pnlTimelineHeader);

            pnlMainSpacer.Dock = DockStyle.Top;
            pnlMainSpacer.Height = 12;
            pnlMainSpacer.BackColor = BroadcastTheme.BgCanvas;

            // Rundown Card
            gbRundownCard.CardTitle = "";
            gbRundownCard.CornerRadius = 15;
            gbRundownCard.Dock = DockStyle.Fill;
            gbRundownCard.Padding = new Padding(10, 8, 10, 10);

            pnlRundownCardHeader.Dock = DockStyle.Top;
            pnlRundownCardHeader.Height = 40;
            pnlRundownCardHeader.BackColor = BroadcastTheme.BgCard;
            pnlRundownCardHeader.Padding = new Padding(6, 4, 6, 6);
            pnlRundownCardHeader.Paint += (s, e) =>
            {
                using (var pen = new Pen(BroadcastTheme.BorderSubtle, 1f))
                {
                    e.Graphics.DrawLine(pen, 0, pnlRundownCardHeader.Height - 1, pnlRundownCardHeader.Width, pnlRundownCardHeader.Height - 1);
                }
            };

            lblRundownCardTitle.Text = "Linear Rundown Queue";
            lblRundownCardTitle.Font = BroadcastTheme.UiSemiboldFont(9.4f, FontStyle.Bold);
            lblRundownCardTitle.ForeColor = BroadcastTheme.TextPrimary;
            lblRundownCardTitle.Dock = DockStyle.Left;
            lblRundownCardTitle.AutoSize = true;
            lblRundownCardTitle.Padding = new Padding(0, 5, 10, 0);
            lblRundownCardTitle.TextAlign = ContentAlignment.MiddleLeft;

            lblRundownSummary.Dock = DockStyle.Fill;
            lblRundownSummary.AutoEllipsis = true;
            lblRundownSummary.TextAlign = ContentAlignment.MiddleRight;
            lblRundownSummary.Padding = new Padding(0, 0, 10, 0);
            lblRundownSummary.Font = BroadcastTheme.MonoFont(8.1f, FontStyle.Regular);
            lblRundownSummary.ForeColor = BroadcastTheme.AccentCyan;
            lblRundownSummary.Text = "0 Items • Runtime: 00:00:00";

            pnlFollowLiveWrap.Dock = DockStyle.Right;
            pnlFollowLiveWrap.Width = 102;
            pnlFollowLiveWrap.BackColor = BroadcastTheme.BgCard;

            btnFollowLive.Text = "Follow: ON";
            btnFollowLive.Location = new Point(6, 2);
            btnFollowLive.Size = new Size(94, 26);
            btnFollowLive.IsPill = true;
            btnFollowLive.ParentBackColorOverride = BroadcastTheme.BgCard;
            btnFollowLive.BackColor = BroadcastTheme.LiveGreenBg;
            btnFollowLive.ForeColor = BroadcastTheme.LiveGreenFg;
            btnFollowLive.BorderColor = BroadcastTheme.AccentGreen;
            btnFollowLive.Font = BroadcastTheme.UiSemiboldFont(7.6f, FontStyle.Bold);
            btnFollowLive.Click += new EventHandler(btnFollowLive_Click);

            pnlFollowLiveWrap.Controls.Add(btnFollowLive);
            pnlRundownCardHeader.Controls.Add(lblRundownSummary);
            pnlRundownCardHeader.Controls.Add(pnlFollowLiveWrap);
            pnlRundownCardHeader.Controls.Add(lblRundownCardTitle);

            lvRundown.Dock = DockStyle.Fill;
            lvRundown.View = View.Details;
            lvRundown.VirtualMode = true;
            lvRundown.Font = BroadcastTheme.UiFont(8.8f, FontStyle.Regular);
            lvRundown.RetrieveVirtualItem += new RetrieveVirtualItemEventHandler(lvRundown_RetrieveVirtualItem);
            lvRundown.SelectedIndexChanged += new EventHandler(lvRundown_SelectedIndexChanged);

            colIndex.Text = "#"; colIndex.Width = 60;
            colStatus.Text = "Status"; colStatus.Width = 78;
            colTime.Text = "Start"; colTime.Width = 86;
            colTitle.Text = "Media Title"; colTitle.Width = 186;
            colDuration.Text = "Duration"; colDuration.Width = 84;
            colTransition.Text = "Transition"; colTransition.Width = 112;
            colType.Text = "Type"; colType.Width = 64;
            colPath.Text = "Source File / Target"; colPath.Width = 100;

            lvRundown.Columns.AddRange(new ColumnHeader[] { colIndex, colStatus, colTime, colTitle, colDuration, colTransition, colType, colPath });
            BroadcastTheme.StyleRundownListView(lvRundown);

            gbRundownCard.Controls.Add(lvRundown);
            gbRundownCard.Controls.Add(pnlRundownCardHeader);

            pnlMain.Controls.Add(gbRundownCard);
            pnlMain.Controls.Add(pnlMainSpacer);
            pnlMain.Controls.Add(gbScheduleTimeline);

            // 5. Right Action Track
            pnlRight.Dock = DockStyle.Fill;
            pnlRight.Margin = new Padding(6, 0, 0, 0);
            pnlRight.BackColor = BroadcastTheme.BgCanvas;
            pnlRight.AutoScroll = true;
            BroadcastTheme.ApplyDarkScrollbars(pnlRight);

            pnlEventDetails.CardTitle = "Edit Schedule";
            pnlEventDetails.RightBadgeText = "--";
            pnlEventDetails.RightBadgeBackColor = Color.Transparent;
            pnlEventDetails.RightBadgeForeColor = BroadcastTheme.AccentCyan;
            pnlEventDetails.Dock = DockStyle.Top;
            pnlEventDetails.Height = 408;
            pnlEventDetails.Padding = new Padding(14, 38, 14, 12);

            tableInspector.Dock = DockStyle.Fill;
            tableInspector.ColumnCount = 1;
            tableInspector.RowCount = 9;
            tableInspector.BackColor = BroadcastTheme.BgCard;
            tableInspector.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            tableInspector.RowStyles.Add(new RowStyle(SizeType.Absolute, 20)); // 0: Title label
            tableInspector.RowStyles.Add(new RowStyle(SizeType.Absolute, 30)); // 1: Title input
            tableInspector.RowStyles.Add(new RowStyle(SizeType.Absolute, 48)); // 2: Schedule row
            tableInspector.RowStyles.Add(new RowStyle(SizeType.Absolute, 20)); // 3: Trans title
            tableInspector.RowStyles.Add(new RowStyle(SizeType.Absolute, 32)); // 4: Trans row
            tableInspector.RowStyles.Add(new RowStyle(SizeType.AutoSize));     // 5: Custom Input
            tableInspector.RowStyles.Add(new RowStyle(SizeType.Absolute, 32)); // 6: Loop & Reorder
            tableInspector.RowStyles.Add(new RowStyle(SizeType.Percent, 100f)); // 7: FileInfo
            tableInspector.RowStyles.Add(new RowStyle(SizeType.Absolute, 44)); // 8: Action buttons

            lblDTitle.Text = "Title";
            lblDTitle.Dock = DockStyle.Fill;
            lblDTitle.ForeColor = BroadcastTheme.TextSecondary;
            lblDTitle.Font = BroadcastTheme.UiFont(7.9f, FontStyle.Regular);
            lblDTitle.TextAlign = ContentAlignment.BottomLeft;
            lblDTitle.Margin = new Padding(0);

            tbEventTitle.Dock = DockStyle.Fill;
            tbEventTitle.Margin = new Padding(0, 2, 0, 2);
            tbEventTitle.BackColor = BroadcastTheme.BgHeader;
            tbEventTitle.ForeColor = BroadcastTheme.TextPrimary;
            tbEventTitle.BorderStyle = BorderStyle.FixedSingle;
            tbEventTitle.TextChanged += new EventHandler(tbEventTitle_TextChanged);

            tableScheduleRow.Dock = DockStyle.Fill;
            tableScheduleRow.Margin = new Padding(0, 2, 0, 2);
            tableScheduleRow.ColumnCount = 2;
            tableScheduleRow.RowCount = 2;
            tableScheduleRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            tableScheduleRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            tableScheduleRow.RowStyles.Add(new RowStyle(SizeType.Absolute, 18));
            tableScheduleRow.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));

            lblDStart.Text = "Scheduled";
            lblDStart.Dock = DockStyle.Fill;
            lblDStart.ForeColor = BroadcastTheme.TextSecondary;
            lblDStart.Font = BroadcastTheme.UiFont(7.9f, FontStyle.Regular);
            lblDStart.Margin = new Padding(0);

            lblDDur.Text = "Duration";
            lblDDur.Dock = DockStyle.Fill;
            lblDDur.ForeColor = BroadcastTheme.TextSecondary;
            lblDDur.Font = BroadcastTheme.UiFont(7.9f, FontStyle.Regular);
            lblDDur.Margin = new Padding(4, 0, 0, 0);

            tbStartTime.Dock = DockStyle.Fill;
            tbStartTime.Margin = new Padding(0, 1, 4, 0);
            tbStartTime.BackColor = BroadcastTheme.BgHeader;
            tbStartTime.ForeColor = BroadcastTheme.TextPrimary;
            tbStartTime.BorderStyle = BorderStyle.FixedSingle;
            tbStartTime.Font = BroadcastTheme.MonoFont(8.8f, FontStyle.Regular);
            tbStartTime.Leave += new EventHandler(tbStartTime_Leave);

            tbDuration.Dock = DockStyle.Fill;
            tbDuration.Margin = new Padding(4, 1, 0, 0);
            tbDuration.ReadOnly = false;
            tbDuration.BackColor = BroadcastTheme.BgHeader;
            tbDuration.ForeColor = BroadcastTheme.TextPrimary;
            tbDuration.BorderStyle = BorderStyle.FixedSingle;
            tbDuration.Font = BroadcastTheme.MonoFont(8.8f, FontStyle.Regular);
            tbDuration.Leave += new EventHandler(tbDuration_Leave);

            tableScheduleRow.Controls.Add(lblDStart, 0, 0);
            tableScheduleRow.Controls.Add(lblDDur, 1, 0);
            tableScheduleRow.Controls.Add(tbStartTime, 0, 1);
            tableScheduleRow.Controls.Add(tbDuration, 1, 1);

            lblDTrans.Text = "Transition Effect";
            lblDTrans.Dock = DockStyle.Fill;
            lblDTrans.ForeColor = BroadcastTheme.TextSecondary;
            lblDTrans.Font = BroadcastTheme.UiFont(7.9f, FontStyle.Regular);
            lblDTrans.TextAlign = ContentAlignment.BottomLeft;
            lblDTrans.Margin = new Padding(0);

            tableTransRow.Dock = DockStyle.Fill;
            tableTransRow.Margin = new Padding(0, 2, 0, 2);
            tableTransRow.ColumnCount = 3;
            tableTransRow.RowCount = 1;
            tableTransRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            tableTransRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 70f));
            tableTransRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 34f));
            tableTransRow.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));

            cbTransition.Dock = DockStyle.Fill;
            cbTransition.Margin = new Padding(0, 0, 6, 0);
            cbTransition.BackColor = BroadcastTheme.BgHeader;
            cbTransition.ForeColor = BroadcastTheme.TextPrimary;
            cbTransition.Items.AddRange(new object[] {
                "Cut", "Fade (Mix)", "Merge", "Wipe", "Slide", "Zoom", "CrossZoom", "Fly", "FlyRotate", "Cube", "CubeZoom", "Vertical Wipe", "Vertical Slide", "Stinger 1", "Stinger 2", "Stinger 3", "Stinger 4", "Custom..."
            });
            cbTransition.SelectedIndexChanged += new EventHandler(cbTransition_SelectedIndexChanged);

            nudTransitionTime.Dock = DockStyle.Fill;
            nudTransitionTime.Margin = new Padding(0, 1, 2, 1);
            nudTransitionTime.Minimum = 0;
            nudTransitionTime.Maximum = 10000;
            nudTransitionTime.Increment = 100;
            nudTransitionTime.Value = 1000;
            nudTransitionTime.BackColor = BroadcastTheme.BgHeader;
            nudTransitionTime.ForeColor = BroadcastTheme.TextPrimary;
            nudTransitionTime.BorderStyle = BorderStyle.FixedSingle;
            nudTransitionTime.ValueChanged += new EventHandler(nudTransitionTime_ValueChanged);

            lblMs.Text = "ms";
            lblMs.Dock = DockStyle.Fill;
            lblMs.ForeColor = BroadcastTheme.TextSecondary;
            lblMs.Font = BroadcastTheme.UiFont(7.6f, FontStyle.Regular);
            lblMs.TextAlign = ContentAlignment.MiddleCenter;
            lblMs.Margin = new Padding(0);

            tableTransRow.Controls.Add(cbTransition, 0, 0);
            tableTransRow.Controls.Add(nudTransitionTime, 1, 0);
            tableTransRow.Controls.Add(lblMs, 2, 0);

            // Custom Transition Textbox Field
            tbCustomTransition.Dock = DockStyle.Top;
            tbCustomTransition.Height = 25;
            tbCustomTransition.Margin = new Padding(0, 2, 0, 2);
            tbCustomTransition.PlaceholderText = "Enter custom vMix transition name...";
            tbCustomTransition.BackColor = BroadcastTheme.BgHeader;
            tbCustomTransition.ForeColor = BroadcastTheme.TextPrimary;
            tbCustomTransition.BorderStyle = BorderStyle.FixedSingle;
            tbCustomTransition.Visible = false;
            tbCustomTransition.TextChanged += new EventHandler(tbCustomTransition_TextChanged);

            // Loop & Reorder Row
            tableLoopReorderRow.Dock = DockStyle.Fill;
            tableLoopReorderRow.Margin = new Padding(0, 2, 0, 2);
            tableLoopReorderRow.ColumnCount = 3;
            tableLoopReorderRow.RowCount = 1;
            tableLoopReorderRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            tableLoopReorderRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 54f));
            tableLoopReorderRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 54f));
            tableLoopReorderRow.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));

            // Looping Toggle
            cbLooping.Text = "Loop playback";
            cbLooping.Dock = DockStyle.Fill;
            cbLooping.Margin = new Padding(0, 0, 6, 0);
            cbLooping.ActiveColor = BroadcastTheme.AccentBlue;
            cbLooping.CheckedChanged += new EventHandler(cbLooping_CheckedChanged);

            // Up button
            btnMoveUp.Text = "▲ Up";
            btnMoveUp.Dock = DockStyle.Fill;
            btnMoveUp.Margin = new Padding(0, 1, 3, 1);
            btnMoveUp.BackColor = BroadcastTheme.BgElevated;
            btnMoveUp.ForeColor = BroadcastTheme.TextPrimary;
            btnMoveUp.BorderColor = BroadcastTheme.BorderSubtle;
            btnMoveUp.Font = BroadcastTheme.UiSemiboldFont(7.4f, FontStyle.Bold);
            btnMoveUp.Click += new EventHandler(btnMoveUp_Click);

            // Down button
            btnMoveDown.Text = "▼ Dn";
            btnMoveDown.Dock = DockStyle.Fill;
            btnMoveDown.Margin = new Padding(3, 1, 0, 1);
            btnMoveDown.BackColor = BroadcastTheme.BgElevated;
            btnMoveDown.ForeColor = BroadcastTheme.TextPrimary;
            btnMoveDown.BorderColor = BroadcastTheme.BorderSubtle;
            btnMoveDown.Font = BroadcastTheme.UiSemiboldFont(7.4f, FontStyle.Bold);
            btnMoveDown.Click += new EventHandler(btnMoveDown_Click);

            tableLoopReorderRow.Controls.Add(cbLooping, 0, 0);
            tableLoopReorderRow.Controls.Add(btnMoveUp, 1, 0);
            tableLoopReorderRow.Controls.Add(btnMoveDown, 2, 0);

            // File Info Well
            rtbFileInfo.Dock = DockStyle.Fill;
            rtbFileInfo.Margin = new Padding(0, 4, 0, 6);
            rtbFileInfo.BackColor = BroadcastTheme.BgWell;
            rtbFileInfo.ForeColor = BroadcastTheme.AccentCyan;
            rtbFileInfo.Font = BroadcastTheme.MonoFont(7.6f, FontStyle.Regular);
            rtbFileInfo.ReadOnly = true;
            rtbFileInfo.BorderStyle = BorderStyle.FixedSingle;

            // Apply Buttons
            pnlEventFooter.Dock = DockStyle.Fill;
            pnlEventFooter.Margin = new Padding(0);
            pnlEventFooter.Padding = new Padding(0, 8, 0, 0);
            pnlEventFooter.BackColor = BroadcastTheme.BgCard;
            pnlEventFooter.Paint += (s, e) =>
            {
                using (var pen = new Pen(BroadcastTheme.BorderSubtle, 1f))
                {
                    e.Graphics.DrawLine(pen, 0, 0, pnlEventFooter.Width, 0);
                }
            };

            tableFooterBtns.Dock = DockStyle.Fill;
            tableFooterBtns.ColumnCount = 2;
            tableFooterBtns.RowCount = 1;
            tableFooterBtns.BackColor = BroadcastTheme.BgCard;
            tableFooterBtns.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            tableFooterBtns.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            tableFooterBtns.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));

            btnApplyToSelected.Text = "Apply Selected";
            btnApplyToSelected.Dock = DockStyle.Fill;
            btnApplyToSelected.Margin = new Padding(0, 1, 4, 1);
            btnApplyToSelected.IsPill = true;
            btnApplyToSelected.BackColor = BroadcastTheme.BgCard;
            btnApplyToSelected.ForeColor = BroadcastTheme.TextPrimary;
            btnApplyToSelected.BorderColor = BroadcastTheme.BorderSubtle;
            btnApplyToSelected.Font = BroadcastTheme.UiSemiboldFont(8.0f, FontStyle.Bold);
            btnApplyToSelected.Click += new EventHandler(btnApplyToSelected_Click);

            btnApplyToAll.Text = "APPLY TO ALL";
            btnApplyToAll.Dock = DockStyle.Fill;
            btnApplyToAll.Margin = new Padding(4, 1, 0, 1);
            btnApplyToAll.IsPill = true;
            btnApplyToAll.BackColor = BroadcastTheme.AccentBlue;
            btnApplyToAll.ForeColor = Color.White;
            btnApplyToAll.BorderColor = BroadcastTheme.AccentBlue;
            btnApplyToAll.Font = BroadcastTheme.UiSemiboldFont(8.0f, FontStyle.Bold);
            btnApplyToAll.Click += new EventHandler(btnApplyToAll_Click);

            tableFooterBtns.Controls.Add(btnApplyToSelected, 0, 0);
            tableFooterBtns.Controls.Add(btnApplyToAll, 1, 0);
            pnlEventFooter.Controls.Add(tableFooterBtns);

            tableInspector.Controls.Add(lblDTitle, 0, 0);
            tableInspector.Controls.Add(tbEventTitle, 0, 1);
            tableInspector.Controls.Add(tableScheduleRow, 0, 2);
            tableInspector.Controls.Add(lblDTrans, 0, 3);
            tableInspector.Controls.Add(tableTransRow, 0, 4);
            tableInspector.Controls.Add(tbCustomTransition, 0, 5);
            tableInspector.Controls.Add(tableLoopReorderRow, 0, 6);
            tableInspector.Controls.Add(rtbFileInfo, 0, 7);
            tableInspector.Controls.Add(pnlEventFooter, 0, 8);
            pnlEventDetails.Controls.Add(tableInspector);

            pnlRightSpacer.Dock = DockStyle.Top;
            pnlRightSpacer.Height = 12;
            pnlRightSpacer.BackColor = BroadcastTheme.BgCanvas;

            // Media Actions
            gbMediaActions.CardTitle = "Add / Manage Items";
            gbMediaActions.RightBadgeText = "LINEAR";
            gbMediaActions.RightBadgeBackColor = Color.Transparent;
            gbMediaActions.RightBadgeForeColor = BroadcastTheme.AccentCyan;
            gbMediaActions.Dock = DockStyle.Top;
            gbMediaActions.Height = 224;
            gbMediaActions.Padding = new Padding(14, 38, 14, 12);

            pnlActionsBody.Dock = DockStyle.Fill;
            pnlActionsBody.BackColor = BroadcastTheme.BgCard;

            // Linear Actions Layout
            pnlLinearActions.Dock = DockStyle.Fill;
            pnlLinearActions.BackColor = BroadcastTheme.BgCard;

            lblDefTrans.Text = "Default Transition";
            lblDefTrans.Dock = DockStyle.Top;
            lblDefTrans.Height = 18;
            lblDefTrans.ForeColor = BroadcastTheme.TextSecondary;
            lblDefTrans.Font = BroadcastTheme.UiFont(7.9f, FontStyle.Regular);

            cbDefaultTransition.Dock = DockStyle.Top;
            cbDefaultTransition.Height = 28;
            cbDefaultTransition.BackColor = BroadcastTheme.BgHeader;
            cbDefaultTransition.ForeColor = BroadcastTheme.TextPrimary;
            cbDefaultTransition.Items.AddRange(new object[] {
                "Cut", "Fade (Mix)", "Merge", "Wipe", "Slide", "Zoom", "CrossZoom", "Fly", "FlyRotate", "Cube", "Stinger 1", "Stinger 2"
            });

            tableLinearBtns.Dock = DockStyle.Fill;
            tableLinearBtns.Padding = new Padding(0, 8, 0, 0);
            tableLinearBtns.ColumnCount = 2;
            tableLinearBtns.RowCount = 3;
            tableLinearBtns.BackColor = BroadcastTheme.BgCard;
            tableLinearBtns.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            tableLinearBtns.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            tableLinearBtns.RowStyles.Add(new RowStyle(SizeType.Percent, 33.33f));
            tableLinearBtns.RowStyles.Add(new RowStyle(SizeType.Percent, 33.33f));
            tableLinearBtns.RowStyles.Add(new RowStyle(SizeType.Percent, 33.34f));

            btnAddVideo.Text = "+ Video(s)";
            btnAddVideo.Dock = DockStyle.Fill;
            btnAddVideo.Margin = new Padding(0, 0, 4, 4);
            btnAddVideo.BackColor = BroadcastTheme.BgHeader;
            btnAddVideo.ForeColor = BroadcastTheme.TextPrimary;
            btnAddVideo.BorderColor = BroadcastTheme.BorderSubtle;
            btnAddVideo.Font = BroadcastTheme.UiSemiboldFont(8.1f, FontStyle.Bold);
            btnAddVideo.Click += new EventHandler(btnAddVideo_Click);

            btnAddShuffle.Text = "Add Shuffle";
            btnAddShuffle.Dock = DockStyle.Fill;
            btnAddShuffle.Margin = new Padding(4, 0, 0, 4);
            btnAddShuffle.BackColor = BroadcastTheme.BgHeader;
            btnAddShuffle.ForeColor = BroadcastTheme.TextPrimary;
            btnAddShuffle.BorderColor = BroadcastTheme.BorderSubtle;
            btnAddShuffle.Font = BroadcastTheme.UiSemiboldFont(8.1f, FontStyle.Bold);
            btnAddShuffle.Click += new EventHandler(btnAddShuffle_Click);

            btnAddAudio.Text = "+ Audio";
            btnAddAudio.Dock = DockStyle.Fill;
            btnAddAudio.Margin = new Padding(0, 2, 4, 2);
            btnAddAudio.BackColor = BroadcastTheme.BgHeader;
            btnAddAudio.ForeColor = BroadcastTheme.TextPrimary;
            btnAddAudio.BorderColor = BroadcastTheme.BorderSubtle;
            btnAddAudio.Font = BroadcastTheme.UiSemiboldFont(8.1f, FontStyle.Bold);
            btnAddAudio.Click += new EventHandler(btnAddAudio_Click);

            btnAddLiveInput.Text = "+ Live Input";
            btnAddLiveInput.Dock = DockStyle.Fill;
            btnAddLiveInput.Margin = new Padding(4, 2, 0, 2);
            btnAddLiveInput.BackColor = BroadcastTheme.BgHeader;
            btnAddLiveInput.ForeColor = BroadcastTheme.AccentGreen;
            btnAddLiveInput.BorderColor = BroadcastTheme.BorderSubtle;
            btnAddLiveInput.Font = BroadcastTheme.UiSemiboldFont(8.1f, FontStyle.Bold);
            btnAddLiveInput.Click += new EventHandler(btnAddLiveInput_Click);

            btnAddBlack.Text = "+ Black";
            btnAddBlack.Dock = DockStyle.Fill;
            btnAddBlack.Margin = new Padding(0, 4, 4, 0);
            btnAddBlack.BackColor = BroadcastTheme.BgHeader;
            btnAddBlack.ForeColor = BroadcastTheme.TextSecondary;
            btnAddBlack.BorderColor = BroadcastTheme.BorderSubtle;
            btnAddBlack.Font = BroadcastTheme.UiSemiboldFont(8.1f, FontStyle.Bold);
            btnAddBlack.Click += new EventHandler(btnAddBlack_Click);

            btnDelete.Text = "× Remove";
            btnDelete.Dock = DockStyle.Fill;
            btnDelete.Margin = new Padding(4, 4, 0, 0);
            btnDelete.BackColor = Color.FromArgb(147, 0, 10);
            btnDelete.ForeColor = Color.FromArgb(255, 218, 214);
            btnDelete.BorderColor = Color.FromArgb(147, 0, 10);
            btnDelete.Font = BroadcastTheme.UiSemiboldFont(8.1f, FontStyle.Bold);
            btnDelete.Click += new EventHandler(btnDelete_Click);

            tableLinearBtns.Controls.Add(btnAddVideo, 0, 0);
            tableLinearBtns.Controls.Add(btnAddShuffle, 1, 0);
            tableLinearBtns.Controls.Add(btnAddAudio, 0, 1);
            tableLinearBtns.Controls.Add(btnAddLiveInput, 1, 1);
            tableLinearBtns.Controls.Add(btnAddBlack, 0, 2);
            tableLinearBtns.Controls.Add(btnDelete, 1, 2);

            pnlLinearActions.Controls.Add(tableLinearBtns);
            pnlLinearActions.Controls.Add(cbDefaultTransition);
            pnlLinearActions.Controls.Add(lblDefTrans);

            // 24/7 Actions Layout
            pnl247Actions.Dock = DockStyle.Fill;
            pnl247Actions.BackColor = BroadcastTheme.BgCard;
            pnl247Actions.Visible = false;

            btnScheduleShow247.Text = "Schedule Show (Time & Item)";
            btnScheduleShow247.Dock = DockStyle.Top;
            btnScheduleShow247.Height = 34;
            btnScheduleShow247.IsPill = true;
            btnScheduleShow247.BackColor = BroadcastTheme.AccentBlue;
            btnScheduleShow247.ForeColor = Color.White;
            btnScheduleShow247.BorderColor = BroadcastTheme.AccentBlue;
            btnScheduleShow247.Font = BroadcastTheme.UiSemiboldFont(8.4f, FontStyle.Bold);
            btnScheduleShow247.Click += new EventHandler(btnScheduleShow247_Click);

            table247Btns.Dock = DockStyle.Fill;
            table247Btns.Padding = new Padding(0, 8, 0, 6);
            table247Btns.ColumnCount = 2;
            table247Btns.RowCount = 2;
            table247Btns.BackColor = BroadcastTheme.BgCard;
            table247Btns.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            table247Btns.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            table247Btns.RowStyles.Add(new RowStyle(SizeType.Percent, 50f));
            table247Btns.RowStyles.Add(new RowStyle(SizeType.Percent, 50f));

            btnSchedLive247.Text = "+ Live Show";
            btnSchedLive247.Dock = DockStyle.Fill;
            btnSchedLive247.Margin = new Padding(0, 0, 4, 4);
            btnSchedLive247.BackColor = BroadcastTheme.BgHeader;
            btnSchedLive247.ForeColor = BroadcastTheme.TextPrimary;
            btnSchedLive247.BorderColor = BroadcastTheme.BorderSubtle;
            btnSchedLive247.Font = BroadcastTheme.UiSemiboldFont(8.0f, FontStyle.Bold);
            btnSchedLive247.Click += new EventHandler(btnSchedLive247_Click);

            btnSchedVideo247.Text = "+ Video Show";
            btnSchedVideo247.Dock = DockStyle.Fill;
            btnSchedVideo247.Margin = new Padding(4, 0, 0, 4);
            btnSchedVideo247.BackColor = BroadcastTheme.BgHeader;
            btnSchedVideo247.ForeColor = BroadcastTheme.TextPrimary;
            btnSchedVideo247.BorderColor = BroadcastTheme.BorderSubtle;
            btnSchedVideo247.Font = BroadcastTheme.UiSemiboldFont(8.0f, FontStyle.Bold);
            btnSchedVideo247.Click += new EventHandler(btnSchedVideo247_Click);

            btnSetupFallback247.Text = "24/7 Setup";
            btnSetupFallback247.Dock = DockStyle.Fill;
            btnSetupFallback247.Margin = new Padding(0, 4, 4, 0);
            btnSetupFallback247.BackColor = BroadcastTheme.SafeModeBg;
            btnSetupFallback247.ForeColor = BroadcastTheme.SafeModeFg;
            btnSetupFallback247.BorderColor = BroadcastTheme.AccentAmber;
            btnSetupFallback247.Font = BroadcastTheme.UiSemiboldFont(8.0f, FontStyle.Bold);
            btnSetupFallback247.Click += new EventHandler(btnChannelSettings_Click);

            btnDelete247.Text = "× Remove Show";
            btnDelete247.Dock = DockStyle.Fill;
            btnDelete247.Margin = new Padding(4, 4, 0, 0);
            btnDelete247.BackColor = Color.FromArgb(147, 0, 10);
            btnDelete247.ForeColor = Color.FromArgb(255, 218, 214);
            btnDelete247.BorderColor = Color.FromArgb(147, 0, 10);
            btnDelete247.Font = BroadcastTheme.UiSemiboldFont(8.0f, FontStyle.Bold);
            btnDelete247.Click += new EventHandler(btnDelete_Click);

            table247Btns.Controls.Add(btnSchedLive247, 0, 0);
            table247Btns.Controls.Add(btnSchedVideo247, 1, 0);
            table247Btns.Controls.Add(btnSetupFallback247, 0, 1);
            table247Btns.Controls.Add(btnDelete247, 1, 1);

            lblFallbackInfo247.Dock = DockStyle.Bottom;
            lblFallbackInfo247.Height = 40;
            lblFallbackInfo247.ForeColor = BroadcastTheme.AccentCyan;
            lblFallbackInfo247.Font = BroadcastTheme.UiFont(7.6f, FontStyle.Regular);
            lblFallbackInfo247.UseMnemonic = false;
            lblFallbackInfo247.Text = "Fallback: Not Configured\nPlays continuously outside scheduled shows.";

            pnl247Actions.Controls.Add(table247Btns);
            pnl247Actions.Controls.Add(lblFallbackInfo247);
            pnl247Actions.Controls.Add(btnScheduleShow247);

            // AutoMix Actions Layout Side
            pnlAutoMixActions.Dock = DockStyle.Fill;
            pnlAutoMixActions.BackColor = BroadcastTheme.BgCard;
            pnlAutoMixActions.Visible = false;

            btnOpenAutoMixStudio.Text = "Open AutoMix Studio";
            btnOpenAutoMixStudio.Dock = DockStyle.Top;
            btnOpenAutoMixStudio.Height = 34;
            btnOpenAutoMixStudio.IsPill = true;
            btnOpenAutoMixStudio.BackColor = Color.FromArgb(88, 42, 165);
            btnOpenAutoMixStudio.ForeColor = Color.White;
            btnOpenAutoMixStudio.BorderColor = BroadcastTheme.AccentViolet;
            btnOpenAutoMixStudio.Font = BroadcastTheme.UiSemiboldFont(8.4f, FontStyle.Bold);
            btnOpenAutoMixStudio.Click += new EventHandler(btnOpenAutoMixStudio_Click);

            tableAutoMixBtns.Dock = DockStyle.Fill;
            tableAutoMixBtns.Padding = new Padding(0, 8, 0, 6);
            tableAutoMixBtns.ColumnCount = 2;
            tableAutoMixBtns.RowCount = 2;
            tableAutoMixBtns.BackColor = BroadcastTheme.BgCard;
            tableAutoMixBtns.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            tableAutoMixBtns.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            tableAutoMixBtns.RowStyles.Add(new RowStyle(SizeType.Percent, 50f));
            tableAutoMixBtns.RowStyles.Add(new RowStyle(SizeType.Percent, 50f));

            btnGenerateMixSide.Text = "Generate 24H Mix";
            btnGenerateMixSide.Dock = DockStyle.Fill;
            btnGenerateMixSide.Margin = new Padding(0, 0, 4, 4);
            btnGenerateMixSide.BackColor = BroadcastTheme.BgHeader;
            btnGenerateMixSide.ForeColor = BroadcastTheme.TextPrimary;
            btnGenerateMixSide.BorderColor = BroadcastTheme.BorderSubtle;
            btnGenerateMixSide.Font = BroadcastTheme.UiSemiboldFont(8.0f, FontStyle.Bold);
            btnGenerateMixSide.Click += new EventHandler(btnGenerateMixSide_Click);

            btnTransferLinearSide.Text = "To Linear";
            btnTransferLinearSide.Dock = DockStyle.Fill;
            btnTransferLinearSide.Margin = new Padding(4, 0, 0, 4);
            btnTransferLinearSide.BackColor = BroadcastTheme.LiveGreenBg;
            btnTransferLinearSide.ForeColor = BroadcastTheme.LiveGreenFg;
            btnTransferLinearSide.BorderColor = BroadcastTheme.AccentGreen;
            btnTransferLinearSide.Font = BroadcastTheme.UiSemiboldFont(8.0f, FontStyle.Bold);
            btnTransferLinearSide.Click += new EventHandler(btnTransferLinearSide_Click);

            btnReshuffleAutoMix.Text = "Reshuffle Mix";
            btnReshuffleAutoMix.Dock = DockStyle.Fill;
            btnReshuffleAutoMix.Margin = new Padding(0, 4, 4, 0);
            btnReshuffleAutoMix.BackColor = BroadcastTheme.BgHeader;
            btnReshuffleAutoMix.ForeColor = BroadcastTheme.TextPrimary;
            btnReshuffleAutoMix.BorderColor = BroadcastTheme.BorderSubtle;
            btnReshuffleAutoMix.Font = BroadcastTheme.UiSemiboldFont(8.0f, FontStyle.Bold);
            btnReshuffleAutoMix.Click += new EventHandler(btnShuffleRundown_Click);

            btnTransfer247Side.Text = "To 24/7 Channel";
            btnTransfer247Side.Dock = DockStyle.Fill;
            btnTransfer247Side.Margin = new Padding(4, 4, 0, 0);
            btnTransfer247Side.BackColor = BroadcastTheme.SafeModeBg;
            btnTransfer247Side.ForeColor = BroadcastTheme.SafeModeFg;
            btnTransfer247Side.BorderColor = BroadcastTheme.AccentAmber;
            btnTransfer247Side.Font = BroadcastTheme.UiSemiboldFont(8.0f, FontStyle.Bold);
            btnTransfer247Side.Click += new EventHandler(btnTransfer247Side_Click);

            tableAutoMixBtns.Controls.Add(btnGenerateMixSide, 0, 0);
            tableAutoMixBtns.Controls.Add(btnTransferLinearSide, 1, 0);
            tableAutoMixBtns.Controls.Add(btnReshuffleAutoMix, 0, 1);
            tableAutoMixBtns.Controls.Add(btnTransfer247Side, 1, 1);

            lblAutoMixSummarySide.Dock = DockStyle.Bottom;
            lblAutoMixSummarySide.Height = 40;
            lblAutoMixSummarySide.ForeColor = BroadcastTheme.AccentCyan;
            lblAutoMixSummarySide.Font = BroadcastTheme.UiFont(7.6f, FontStyle.Regular);
            lblAutoMixSummarySide.UseMnemonic = false;
            lblAutoMixSummarySide.Text = "AutoMix curates folders by mood & BPM.\nTransfer to Linear to edit or broadcast.";

            pnlAutoMixActions.Controls.Add(tableAutoMixBtns);
            pnlAutoMixActions.Controls.Add(lblAutoMixSummarySide);
            pnlAutoMixActions.Controls.Add(btnOpenAutoMixStudio);

            pnlActionsBody.Controls.Add(pnlLinearActions);
            pnlActionsBody.Controls.Add(pnl247Actions);
            pnlActionsBody.Controls.Add(pnlAutoMixActions);
            gbMediaActions.Controls.Add(pnlActionsBody);

            pnlRight.Controls.Add(gbMediaActions);
            pnlRight.Controls.Add(pnlRightSpacer);
            pnlRight.Controls.Add(pnlEventDetails);

            // Columns assignment
            tableWorkspace.Controls.Add(pnlLeft, 0, 0);
            tableWorkspace.Controls.Add(pnlMain, 1, 0);
            tableWorkspace.Controls.Add(pnlRight, 2, 0);

            // 6. StatusStrip
            statusStrip.Renderer = new ModernStatusStripRenderer();
            statusStrip.BackColor = BroadcastTheme.BgCard;
            statusStrip.Padding = new Padding(12, 3, 12, 3);

            lblTotalCount.Text = "Total Items: 0";
            lblTotalCount.ForeColor = BroadcastTheme.TextSecondary;
            lblTotalCount.Font = BroadcastTheme.MonoFont(7.8f, FontStyle.Regular);

            pbStatusBusy.Size = new Size(160, 14);
            pbStatusBusy.Style = ProgressBarStyle.Continuous;
            pbStatusBusy.Visible = false;

            lblLastAction.Text = "DEMO MODE ACTIVE: Preview playlists and schedules safely. No commands sent to vMix.";
            lblLastAction.ForeColor = BroadcastTheme.AccentCyan;
            lblLastAction.Font = BroadcastTheme.UiFont(8f, FontStyle.Regular);
            lblLastAction.Spring = true;
            lblLastAction.TextAlign = ContentAlignment.MiddleRight;

            statusStrip.Items.AddRange(new ToolStripItem[] { lblTotalCount, pbStatusBusy, lblLastAction });

            ToolTip toolTip = new ToolTip();
            toolTip.SetToolTip(btnModeLinear, "Linear Playlist Mode — Continuous gapless sequential playout.");
            toolTip.SetToolTip(btnMode247, "24/7 Channel Mode — Clock-scheduled shows with continuous fallback.");
            toolTip.SetToolTip(btnModeAutoMix, "AutoMix Mode — Dayparted music & media curation with BPM harmonizer.");
            toolTip.SetToolTip(btnChannelSettings, "Configure 24/7 fallback music list, bumpers, and periodic overlays.");
            toolTip.SetToolTip(btnToggleAuto, "Toggle automatic playout (AUTO: ON / AUTO: OFF). Turn OFF for manual operator takeover in vMix.");
            toolTip.SetToolTip(btnFollowLive, "Keep the live ON AIR item scrolled into view automatically.");
            toolTip.SetToolTip(btnTakeNow, "Immediately transition selected or cued item onto live output.");
            toolTip.SetToolTip(btnCutToBlack, "Emergency Cut-To-Black (FTB).");
            toolTip.SetToolTip(btnCatchUp, "Synchronize schedule timeline with wall-clock time.");
            toolTip.SetToolTip(btnSettings, "vMix Host/IP, Port & Engine Settings.");
            toolTip.SetToolTip(btnAbout, "About & Workstation License Center.");

            Controls.Add(tableWorkspace);
            Controls.Add(pnlTopHeader);
            Controls.Add(pnlSafeBanner);
            Controls.Add(statusStrip);

            Load += new EventHandler(MainForm_Load);
            FormClosing += new FormClosingEventHandler(MainForm_FormClosing);
        }
    }
}
