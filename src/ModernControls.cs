/*
 * Custom-painted WinForms controls that take their colours, fonts, DPI scaling and rounded-path
 * helpers from BroadcastTheme. Each control with its own OnPaint turns on user painting with
 * double buffering, then clears its whole client area to a colour BroadcastTheme resolves from the
 * parent before filling a rounded path. Because of this, the pixels outside the rounded corners
 * blend with the surroundings instead of showing the control's own BackColor. Property setters
 * store the new value and call Invalidate, so every visual change waits for the next paint. The
 * button and progress bar also keep mouse and timer state in fields that OnPaint reads when it
 * chooses colours and geometry.
 */
using System;
using System.Drawing;
using System.Diagnostics.CodeAnalysis;
using System.Windows.Forms;

namespace Schedulr
{
    /// <summary>
    /// Rounded card with a border and an optional title row; the accent bar and right-aligned badge
    /// in that row are drawn only when the title is not blank.
    /// </summary>
    public class ModernCardPanel : Panel
    {
        private string _cardTitle = "";
        private Color _accentColor = BroadcastTheme.AccentCyan;
        private int _cornerRadius = 15;
        private bool _showAccentBar = false; // Off by default for the clean web-style look
        private string _rightBadgeText = "";
        private Color _rightBadgeBackColor = Color.Transparent;
        private Color _rightBadgeForeColor = BroadcastTheme.AccentCyan;

        public string CardTitle
        {
            get => _cardTitle;
            set
            {
                // Null is stored as an empty string, so CardTitle and Text never return null.
                _cardTitle = value ?? "";
                Invalidate();
            }
        }

        public Color AccentColor
        {
            get => _accentColor;
            set
            {
                _accentColor = value;
                Invalidate();
            }
        }

        public int CornerRadius
        {
            get => _cornerRadius;
            set
            {
                _cornerRadius = value;
                Invalidate();
            }
        }

        public bool ShowAccentBar
        {
            get => _showAccentBar;
            set
            {
                _showAccentBar = value;
                Invalidate();
            }
        }

        public string RightBadgeText
        {
            get => _rightBadgeText;
            set
            {
                _rightBadgeText = value ?? "";
                Invalidate();
            }
        }

        public Color RightBadgeBackColor
        {
            get => _rightBadgeBackColor;
            set
            {
                _rightBadgeBackColor = value;
                Invalidate();
            }
        }

        public Color RightBadgeForeColor
        {
            get => _rightBadgeForeColor;
            set
            {
                _rightBadgeForeColor = value;
                Invalidate();
            }
        }

        /// <summary>
        /// Text and CardTitle share the same field, so either one sets the title that OnPaint
        /// draws. AllowNull lets callers assign null under nullable analysis, and null is stored as
        /// empty.
        /// </summary>
        public override string Text
        {
            get => _cardTitle;
            [param: AllowNull]
            set
            {
                _cardTitle = value ?? "";
                Invalidate();
            }
        }

        public ModernCardPanel()
        {
            // ResizeRedraw is needed because the badge is placed from Width, so any resize must
            // repaint the whole card.
            SetStyle(
                ControlStyles.UserPaint |
                ControlStyles.AllPaintingInWmPaint |
                ControlStyles.OptimizedDoubleBuffer |
                ControlStyles.ResizeRedraw,
                true);

            BackColor = BroadcastTheme.BgCard;
            ForeColor = BroadcastTheme.TextPrimary;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

            // The clear uses the parent-derived colour, not BackColor, so the corners cut off by
            // the rounded path match what lies behind the card.
            Color parentBg = BroadcastTheme.ResolveOpaqueBackColor(Parent, BroadcastTheme.BgCanvas);
            g.Clear(parentBg);

            // Draw modern flat card background with subtle border
            Rectangle rect = new Rectangle(0, 0, Width - 1, Height - 1);

            // The rectangle is one pixel smaller than the client area, so the 1px border stays
            // visible on the right and bottom edges. At 2 pixels or less nothing is drawn except
            // the cleared background, and base.OnPaint still runs.
            if (rect.Width > 2 && rect.Height > 2)
            {
                using (var path = BroadcastTheme.CreateRoundedPath(rect, _cornerRadius))
                using (var brush = new SolidBrush(BackColor))
                using (var borderPen = new Pen(BroadcastTheme.BorderSubtle, 1f))
                {
                    g.FillPath(brush, path);
                    g.DrawPath(borderPen, path);

                    if (!string.IsNullOrWhiteSpace(_cardTitle))
                    {
                        // Every title-row offset is passed through ScaleDpi, so the layout grows
                        // with the display scaling and does not stay in fixed pixels.
                        int textLeft = BroadcastTheme.ScaleDpi(this, 14);
                        int textTop = BroadcastTheme.ScaleDpi(this, 10);
                        int textRowHeight = BroadcastTheme.ScaleDpi(this, 22);

                        if (_showAccentBar)
                        {
                            using (var accentBrush = new SolidBrush(_accentColor))
                            {
                                // The bar is 3 wide and starts 3 below the row top. Its height is
                                // the row height minus 8, but never less than 10: a row of 22
                                // gives 14. Moving textLeft by 9 shifts the title past the bar and
                                // leaves a gap of 6.
                                g.FillRectangle(accentBrush,
                                    textLeft,
                                    textTop + 3,
                                    3,
                                    Math.Max(10, textRowHeight - 8));
                                textLeft += 9;
                            }
                        }

                        int badgeWidth = 0;
                        Rectangle badgeRect = Rectangle.Empty;
                        if (!string.IsNullOrWhiteSpace(_rightBadgeText))
                        {
                            var badgeSize = TextRenderer.MeasureText(_rightBadgeText, BroadcastTheme.PillFont);
                            // The badge width is the measured text plus 14 of padding, with a
                            // minimum of 24. In unscaled units, text 30 wide gives 44, while text
                            // 5 wide gives 24 rather than 19.
                            badgeWidth = Math.Max(BroadcastTheme.ScaleDpi(this, 24), badgeSize.Width + BroadcastTheme.ScaleDpi(this, 14));
                            var badgeHeight = BroadcastTheme.ScaleDpi(this, 19);
                            var badgeRight = BroadcastTheme.ScaleDpi(this, 14);
                            // The badge's right edge sits 14 from the panel edge, and the badge is
                            // centred in the title row: with a row of 22 and a badge of 19, (22 -
                            // 19) / 2 = 1, so its top is textTop + 1.
                            badgeRect = new Rectangle(
                                Width - badgeWidth - badgeRight,
                                textTop + Math.Max(0, (textRowHeight - badgeHeight) / 2),
                                badgeWidth,
                                badgeHeight);
                        }

                        // With a badge, the title stops 22 short of the badge; without one, it
                        // keeps a 14 margin on the right. Math.Max keeps the title width from
                        // going negative on a very narrow card.
                        var rightReserved = badgeWidth > 0 ? badgeWidth + BroadcastTheme.ScaleDpi(this, 22) : BroadcastTheme.ScaleDpi(this, 14);
                        var titleRect = new RectangleF(
                            textLeft,
                            textTop,
                            Math.Max(0, Width - textLeft - rightReserved),
                            textRowHeight);
                        BroadcastTheme.DrawLeftString(g, _cardTitle, BroadcastTheme.UiSemiboldFont(9.2f, FontStyle.Bold), titleRect, BroadcastTheme.TextPrimary);

                        if (!badgeRect.IsEmpty)
                        {
                            // A transparent badge back colour draws the text alone. Any other
                            // colour gets a pill, because a radius of half the badge height fully
                            // rounds both ends.
                            if (_rightBadgeBackColor != Color.Transparent)
                            {
                                using var badgePath = BroadcastTheme.CreateRoundedPath(badgeRect, badgeRect.Height / 2);
                                using var badgeBrush = new SolidBrush(_rightBadgeBackColor);
                                g.FillPath(badgeBrush, badgePath);
                            }

                            BroadcastTheme.DrawCenteredString(g, _rightBadgeText, BroadcastTheme.PillFont, badgeRect, _rightBadgeForeColor);
                        }
                    }
                }
            }

            // base.OnPaint runs after the card is drawn, so Paint event handlers draw on top of
            // it.
            base.OnPaint(e);
        }
    }

    /// <summary>
    /// Button painted as a rounded or pill shape whose fill and border react to hover, press, focus
    /// and the enabled state.
    /// </summary>
    public class ModernButton : Button
    {
        private int _cornerRadius = 8;
        private bool _isHovered = false;
        private bool _isPressed = false;
        private Color _borderColor = Color.Transparent;
        private bool _isPill = false;
        /// <summary>
        /// When this is set, it replaces the parent-derived colour used to clear the corners.
        /// </summary>
        public Color? ParentBackColorOverride { get; set; }
        public int CornerRadius
        {
            get => _cornerRadius;
            set { _cornerRadius = value; Invalidate(); }
        }

        public bool IsPill
        {
            get => _isPill;
            set { _isPill = value; Invalidate(); }
        }

        public Color BorderColor
        {
            get => _borderColor;
            set { _borderColor = value; Invalidate(); }
        }

        public ModernButton()
        {
            SetStyle(
                ControlStyles.UserPaint |
                ControlStyles.AllPaintingInWmPaint |
                ControlStyles.OptimizedDoubleBuffer |
                ControlStyles.Selectable,
                true);
            // The flat style with a zero border size leaves all drawing to OnPaint. Raising
            // FlatAppearance.BorderSize later makes OnPaint use FlatAppearance.BorderColor when
            // BorderColor is transparent.
            FlatStyle = FlatStyle.Flat;
            FlatAppearance.BorderSize = 0;
            Cursor = Cursors.Hand;
        }

        protected override void OnMouseEnter(EventArgs e)
        {
            _isHovered = true;
            Invalidate();
            base.OnMouseEnter(e);
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            _isHovered = false;
            // Pressed is cleared as well, so dragging out with the button held does not leave it
            // drawn dark.
            _isPressed = false;
            Invalidate();
            base.OnMouseLeave(e);
        }

        protected override void OnMouseDown(MouseEventArgs mevent)
        {
            _isPressed = true;
            Invalidate();
            base.OnMouseDown(mevent);
        }

        protected override void OnMouseUp(MouseEventArgs mevent)
        {
            _isPressed = false;
            Invalidate();
            base.OnMouseUp(mevent);
        }

        /// <summary>
        /// Focus changes repaint the button so the cyan focus border appears and disappears.
        /// </summary>
        protected override void OnGotFocus(EventArgs e)
        {
            Invalidate();
            base.OnGotFocus(e);
        }

        protected override void OnLostFocus(EventArgs e)
        {
            Invalidate();
            base.OnLostFocus(e);
        }

        protected override void OnPaint(PaintEventArgs pevent)
        {
            Graphics g = pevent.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

            Color parentBg = ParentBackColorOverride
                ?? BroadcastTheme.ResolveOpaqueBackColor(Parent, BroadcastTheme.BgCanvas);
            g.Clear(parentBg);

            // The state colours have a fixed priority: disabled wins over pressed, and pressed
            // wins over hovered.
            Color currentBg = BackColor;
            if (!Enabled)
            {
                currentBg = Color.FromArgb(30, 35, 45);
            }
            else if (_isPressed)
            {
                currentBg = ControlPaint.Dark(BackColor, 0.12f);
            }
            else if (_isHovered)
            {
                currentBg = ControlPaint.Light(BackColor, 0.14f);
            }

            Rectangle rect = new Rectangle(0, 0, Width - 1, Height - 1);
            // Tiny buttons return after the clear, so they show only the parent colour and no
            // text.
            if (rect.Width <= 2 || rect.Height <= 2)
            {
                return;
            }

            // A pill uses half the height, with a minimum radius of 6. A 30-pixel-high button has
            // a rect height of 29, which gives a radius of 14.
            int radius = _isPill ? Math.Max(6, rect.Height / 2) : _cornerRadius;
            using var path = BroadcastTheme.CreateRoundedPath(rect, radius);
            using var brush = new SolidBrush(currentBg);

            g.FillPath(brush, path);

            // An explicit BorderColor is used and lightens on hover while enabled. Without one,
            // the border comes from FlatAppearance when its size is positive, otherwise it is a
            // faint translucent white.
            Color resolvedBorder = _borderColor != Color.Transparent
                ? (_isHovered && Enabled ? ControlPaint.Light(_borderColor, 0.20f) : _borderColor)
                : (FlatAppearance.BorderSize > 0 ? FlatAppearance.BorderColor : Color.FromArgb(40, 255, 255, 255));

            // A visible focus cue overrides every other border colour and thickens the pen to 1.5.
            if (Focused && ShowFocusCues)
            {
                resolvedBorder = BroadcastTheme.AccentCyan;
            }

            using var pen = new Pen(resolvedBorder, Focused && ShowFocusCues ? 1.5f : 1f);
            g.DrawPath(pen, path);

            Color textColor = Enabled ? ForeColor : BroadcastTheme.TextMuted;
            // The text is inset 4 on each side, and its width never falls below 4.
            var textRect = new RectangleF(rect.X + 4, rect.Y, Math.Max(4, rect.Width - 8), rect.Height);
            BroadcastTheme.DrawCenteredString(g, Text, Font, textRect, textColor);
        }
    }

    /// <summary>
    /// Rounded progress bar with a continuous gradient fill, or a marquee segment moved by a timer
    /// that ignores Value.
    /// </summary>
    public class ModernProgressBar : Control
    {
        private int _value = 0;
        private int _minimum = 0;
        private int _maximum = 100;
        private ProgressBarStyle _style = ProgressBarStyle.Continuous;
        private readonly System.Windows.Forms.Timer _marqueeTimer;
        private int _marqueeOffset;

        public Color FillStartColor { get; set; } = BroadcastTheme.AccentCyan;
        public Color FillEndColor { get; set; } = BroadcastTheme.AccentGreen;

        public int Value
        {
            get => _value;
            set
            {
                // Value is clamped against the Minimum and Maximum at the moment it is set.
                // OnPaint clamps the ratio again in case the bounds change afterwards.
                _value = Math.Clamp(value, _minimum, _maximum);
                Invalidate();
            }
        }

        public int Minimum
        {
            get => _minimum;
            set
            {
                // Maximum is not adjusted here; OnPaint draws an empty bar when the range is zero
                // or negative.
                _minimum = value;
                Invalidate();
            }
        }

        public int Maximum
        {
            get => _maximum;
            set
            {
                // Maximum is kept at least one above Minimum: with Minimum 10, assigning 5 stores
                // 11.
                _maximum = Math.Max(_minimum + 1, value);
                Invalidate();
            }
        }

        public ProgressBarStyle Style
        {
            get => _style;
            set
            {
                _style = value;
                // The timer runs only in Marquee style while the control is visible, so a hidden
                // bar does not keep repainting.
                _marqueeTimer.Enabled = value == ProgressBarStyle.Marquee && Visible;
                Invalidate();
            }
        }

        public ModernProgressBar()
        {
            SetStyle(
                ControlStyles.UserPaint |
                ControlStyles.AllPaintingInWmPaint |
                ControlStyles.OptimizedDoubleBuffer |
                ControlStyles.ResizeRedraw,
                true);

            Height = 10;
            BackColor = BroadcastTheme.BgWell;
            // Every 25 ms the offset moves 6 pixels and wraps at Width + 80. For a width of 200,
            // the offset runs 0, 6, … 276 and then wraps to 2, because 282 mod 280 is 2.
            _marqueeTimer = new System.Windows.Forms.Timer { Interval = 25 };
            _marqueeTimer.Tick += (_, _) =>
            {
                _marqueeOffset = (_marqueeOffset + 6) % Math.Max(1, Width + 80);
                Invalidate();
            };
        }

        /// <summary>
        /// The timer rule from Style is applied again here, so showing or hiding the bar starts or
        /// stops the animation.
        /// </summary>
        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);
            _marqueeTimer.Enabled = _style == ProgressBarStyle.Marquee && Visible;
        }

        /// <summary>
        /// The timer is owned by this control and is released together with it.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _marqueeTimer.Dispose();
            }

            base.Dispose(disposing);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

            // The fallback colour here is BgCard, which differs from the canvas fallback the card
            // and button use.
            Color parentBg = BroadcastTheme.ResolveOpaqueBackColor(Parent, BroadcastTheme.BgCard);
            g.Clear(parentBg);

            Rectangle bounds = new Rectangle(0, 0, Width - 1, Height - 1);
            if (bounds.Width <= 4 || bounds.Height <= 2)
            {
                return;
            }

            // The corner radius is half the height, limited to between 2 and 6: the default height
            // of 10 gives 5.
            int radius = Math.Max(2, Math.Min(6, Height / 2));
            using var path = BroadcastTheme.CreateRoundedPath(bounds, radius);
            using var backgroundBrush = new SolidBrush(BackColor);
            using var borderPen = new Pen(BroadcastTheme.BorderSubtle, 1f);
            g.FillPath(backgroundBrush, path);
            g.DrawPath(borderPen, path);

            if (_style == ProgressBarStyle.Marquee)
            {
                // The segment is a quarter of the width, at least 40. Starting at offset minus
                // that width means that at offset 0 the segment lies entirely off the left edge:
                // for a width of 200, the segment is 50 and x is -50.
                int segmentWidth = Math.Max(40, Width / 4);
                int x = _marqueeOffset - segmentWidth;
                // The segment is cut to the bar, so it slides in from behind the left edge.
                var segment = Rectangle.Intersect(new Rectangle(x, 1, segmentWidth, Height - 2), new Rectangle(1, 1, Width - 2, Height - 2));
                // Slivers of 2 pixels or less are skipped so that a clipped edge does not draw a
                // malformed rounded path.
                if (segment.Width > 2)
                {
                    using var segmentPath = BroadcastTheme.CreateRoundedPath(segment, radius);
                    // The gradient spans the whole bar rather than the segment, so the colour
                    // depends on the segment's position along the bar.
                    using var gradient = new System.Drawing.Drawing2D.LinearGradientBrush(
                        bounds,
                        FillStartColor,
                        FillEndColor,
                        0f);
                    g.FillPath(gradient, segmentPath);
                }

                // The return skips the Value-based fill entirely in Marquee style.
                return;
            }

            double range = _maximum - _minimum;
            // The fill is the fraction of the range times the inner width. With 0 to 100, Value 25
            // and Width 202, the fill is round(200 × 0.25) = 50.
            double ratio = range <= 0 ? 0 : (_value - _minimum) / range;
            int fillWidth = (int)Math.Round((Width - 2) * Math.Clamp(ratio, 0, 1));
            // A fill of 2 pixels or less is not drawn, so values near the minimum show an empty
            // bar.
            if (fillWidth > 2)
            {
                var fillRect = new Rectangle(1, 1, fillWidth, Height - 2);
                using var fillPath = BroadcastTheme.CreateRoundedPath(fillRect, radius);
                // The gradient covers the full control, so a growing fill reveals more of one
                // fixed gradient instead of stretching it.
                using var fillBrush = new System.Drawing.Drawing2D.LinearGradientBrush(
                    new Rectangle(0, 0, Width, Height),
                    FillStartColor,
                    FillEndColor,
                    0f);
                g.FillPath(fillBrush, fillPath);
            }
        }
    }

    /// <summary>
    /// Renderer that paints a tool strip with the header colour, a top divider and no border.
    /// </summary>
    public class ModernStatusStripRenderer : ToolStripProfessionalRenderer
    {
        protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e)
        {
            using var backgroundBrush = new SolidBrush(BroadcastTheme.BgHeader);
            e.Graphics.FillRectangle(backgroundBrush, e.AffectedBounds);

            using var borderPen = new Pen(BroadcastTheme.BorderSubtle, 1f);
            // A single line at y = 0 across the affected width separates the strip from the
            // content above it.
            e.Graphics.DrawLine(borderPen, 0, 0, e.AffectedBounds.Width, 0);
        }

        protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e)
        {
            // Keep status strip border invisible for a continuous broadcast footer
        }
    }
}
