/*
 * Draws a text label on the left and a pill-shaped on/off switch on the right, all in OnPaint. A
 * left click, Space or Enter flips Checked. The Checked setter is where state, repaint and the
 * CheckedChanged event meet, and it does nothing when the value does not change. Hover, focus and
 * ActiveColor only change how the control is painted: track colour, outline, and label colour.
 */
namespace Schedulr;

public class ModernToggleSwitch : Control
{
    private bool _checked;
    private bool _hovered;
    private Color _activeColor = BroadcastTheme.AccentBlue;

    public event EventHandler? CheckedChanged;

    [System.ComponentModel.Browsable(true)]
    public bool Checked
    {
        get => _checked;
        set
        {
            // This early return means assigning the current value neither repaints nor raises
            // CheckedChanged, so a handler that sets Checked to the same value does not re-enter
            // itself.
            if (_checked == value) return;
            _checked = value;
            Invalidate();
            CheckedChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    [System.ComponentModel.Browsable(true)]
    public Color ActiveColor
    {
        get => _activeColor;
        // Changing the colour only repaints and raises no event.
        set { _activeColor = value; Invalidate(); }
    }

    public ModernToggleSwitch()
    {
        // Selectable lets the control take focus, so OnKeyDown receives Space and Enter.
        // ResizeRedraw is needed because the track position depends on Width and Height.
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer |
                 ControlStyles.ResizeRedraw | ControlStyles.UserPaint | ControlStyles.Selectable, true);
        BackColor = BroadcastTheme.BgCard;
        ForeColor = BroadcastTheme.TextSecondary;
        Font = BroadcastTheme.UiFont(8.4f, FontStyle.Regular);
        Cursor = Cursors.Hand;
        Size = new Size(236, 26);
    }

    protected override void OnMouseEnter(EventArgs e) { _hovered = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { _hovered = false; Invalidate(); base.OnMouseLeave(e); }
    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        // Only the left button toggles. Focus is taken first so later key presses reach this
        // control and the focus outline is drawn.
        if (e.Button == MouseButtons.Left) { Focus(); Checked = !Checked; }
    }
    // The focus outline is drawn by OnPaint, so gaining or losing focus needs a repaint.
    protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Invalidate(); }
    protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); Invalidate(); }
    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // Marking the key handled tells later handlers that the toggle already consumed it.
        if (e.KeyCode == Keys.Space || e.KeyCode == Keys.Enter) { Checked = !Checked; e.Handled = true; }
    }
    /// <summary>
    /// The label is drawn in OnPaint, so a text change needs a repaint.
    /// </summary>
    protected override void OnTextChanged(EventArgs e) { base.OnTextChanged(e); Invalidate(); }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        g.Clear(BroadcastTheme.ResolveOpaqueBackColor(Parent, BackColor));

        int trackW = BroadcastTheme.ScaleDpi(this, 36);
        int trackH = BroadcastTheme.ScaleDpi(this, 20);
        // The label area leaves trackW + 8 pixels for the switch but never shrinks below 20. For
        // example, Width 236 and trackW 36 give a 192-pixel label.
        var textRect = new Rectangle(0, 0, Math.Max(20, Width - trackW - 8), Height);
        // A checked switch uses LiveGreenFg only when ActiveColor is exactly AccentGreen and
        // TextPrimary otherwise. An unchecked switch uses ForeColor.
        TextRenderer.DrawText(g, Text, Font, textRect,
            _checked ? (_activeColor == BroadcastTheme.AccentGreen ? BroadcastTheme.LiveGreenFg : BroadcastTheme.TextPrimary) : ForeColor,
            TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);

        // The track sits 2 pixels from the right edge and is centred vertically. Height 26 and
        // trackH 20 give a top of 3.
        var track = new Rectangle(Width - trackW - 2, (Height - trackH) / 2, trackW, trackH);
        // The fill is ActiveColor when checked. When unchecked, the hover state picks between two
        // background shades.
        Color fill = _checked ? _activeColor : (_hovered ? BroadcastTheme.BgElevated : BroadcastTheme.BgHighest);
        using (var p = BroadcastTheme.CreateRoundedPath(track, trackH / 2))
        using (var tb = new SolidBrush(fill)) { g.FillPath(tb, p);
            if (Focused && ShowFocusCues) { using var pen = new Pen(BroadcastTheme.AccentCyan, 1.4f); g.DrawPath(pen, p); } }

        // The knob is inset 3 pixels on each side. A track height of 20 gives a 14-pixel knob,
        // placed against the left end when off and the right end when on.
        int knob = trackH - 6;
        int knobX = _checked ? track.Right - knob - 3 : track.Left + 3;
        int knobY = track.Y + 3;
        using var kb = new SolidBrush(Color.White);
        g.FillEllipse(kb, knobX, knobY, knob, knob);
    }
}
