/*
 * Shows a three-week strip of dates starting on a Monday, with arrows to move the strip by a week,
 * a month label that jumps to today, and an ALL/DAY pill that toggles a filter flag. OnPaint both
 * draws and lays out the control: each full paint recomputes the hit rectangles for the arrows,
 * label, pill and the 21 day cells. OnMouseMove and OnMouseDown then test the mouse against the
 * rectangles from the last paint. Choosing a date re-centres the strip so that date's week is the
 * middle row, and raises SelectedDateChanged. SetScheduledDates supplies the days that get a dot.
 */
namespace Schedulr;

public class PlayoutCalendarCard : Control
{
    /// <summary>
    /// Values are stored with the time stripped, so they match the midnight dates the grid builds
    /// in OnPaint.
    /// </summary>
    private readonly HashSet<DateTime> _scheduledDates = new();
    private DateTime _selectedDate = DateTime.Today;
    /// <summary>
    /// This is the Monday of the top row. The visible window is always this day through 20 days
    /// later.
    /// </summary>
    private DateTime _anchorMonday;
    private DateTime? _hoverDate;
    private bool _filterBySelectedDate = false;

    /// <summary>
    /// This is the hit-test cache, filled by OnPaint in row-major order. Before the first paint
    /// every rectangle is empty, so no cell matches.
    /// </summary>
    private readonly (Rectangle rect, DateTime date)[] _dayCells = new (Rectangle, DateTime)[21];
    private Rectangle _prevRect;
    private Rectangle _nextRect;
    private Rectangle _monthRect;
    private Rectangle _filterPillRect;

    public event EventHandler<DateTime>? SelectedDateChanged;
    public event EventHandler<bool>? FilterModeChanged;

    private static readonly string[] DayLetters = { "M", "T", "W", "T", "F", "S", "S" };
    private static readonly Font TitleFont = BroadcastTheme.UiSemiboldFont(8.8f, FontStyle.Bold);
    private static readonly Font MonthFont = BroadcastTheme.UiSemiboldFont(7.8f, FontStyle.Bold);
    private static readonly Font DayHeaderFont = BroadcastTheme.UiSemiboldFont(7.5f, FontStyle.Bold);
    private static readonly Font DayCellFont = BroadcastTheme.UiSemiboldFont(8.2f, FontStyle.Regular);
    private static readonly Font FilterFont = BroadcastTheme.UiSemiboldFont(6.9f, FontStyle.Bold);

    public DateTime SelectedDate
    {
        get => _selectedDate;
        set
        {
            // The time part is dropped so comparisons with grid dates, which are midnights,
            // succeed.
            var d = value.Date;
            if (_selectedDate == d) return;
            _selectedDate = d;
            // Re-centring happens even if the user had scrolled the strip elsewhere.
            CenterWindowOn(d);
            Invalidate();
            SelectedDateChanged?.Invoke(this, _selectedDate);
        }
    }

    public bool FilterBySelectedDate
    {
        get => _filterBySelectedDate;
        set
        {
            if (_filterBySelectedDate == value) return;
            _filterBySelectedDate = value;
            Invalidate();
            FilterModeChanged?.Invoke(this, _filterBySelectedDate);
        }
    }

    public PlayoutCalendarCard()
    {
        SetStyle(
            ControlStyles.AllPaintingInWmPaint |
            ControlStyles.OptimizedDoubleBuffer |
            ControlStyles.ResizeRedraw |
            ControlStyles.UserPaint, 
            true);
        BackColor = BroadcastTheme.BgCard;
        ForeColor = BroadcastTheme.TextPrimary;
        Cursor = Cursors.Hand;
        Size = new Size(344, 178);
        CenterWindowOn(DateTime.Today);
    }

    public void SetScheduledDates(IEnumerable<DateTime> dates)
    {
        _scheduledDates.Clear();
        // The previous set is replaced entirely, and duplicate days collapse in the HashSet.
        foreach (var d in dates) 
            _scheduledDates.Add(d.Date);
        Invalidate();
    }

    private void CenterWindowOn(DateTime target)
    {
        // DayOfWeek counts Sunday as 0, so (n + 6) % 7 gives the number of days since Monday:
        // Monday gives 0, Wednesday (3) gives 2, and Sunday (0) gives 6.
        int diffToMonday = ((int)target.DayOfWeek + 6) % 7;
        DateTime currentMonday = target.Date.AddDays(-diffToMonday);
        // Moving back one week makes the rows previous week, target week, next week.
        _anchorMonday = currentMonday.AddDays(-7);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        DateTime? found = null;
        foreach (var cell in _dayCells) if (cell.rect.Contains(e.Location)) { found = cell.date; break; }
        // The control repaints only when the hovered day changes, not on every mouse move.
        if (_hoverDate != found) { _hoverDate = found; Invalidate(); }
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        if (_hoverDate.HasValue) { _hoverDate = null; Invalidate(); }
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (e.Button != MouseButtons.Left) return;

        // The arrows move the window by a week without changing the selection or raising events.
        if (_prevRect.Contains(e.Location)) { _anchorMonday = _anchorMonday.AddDays(-7); Invalidate(); return; }
        if (_nextRect.Contains(e.Location)) { _anchorMonday = _anchorMonday.AddDays(7); Invalidate(); return; }
        if (_filterPillRect.Contains(e.Location)) { FilterBySelectedDate = !FilterBySelectedDate; return; }
        // This goes through the setter. If today is already selected, the setter returns early, so
        // the window is not re-centred and no event fires.
        if (_monthRect.Contains(e.Location)) { SelectedDate = DateTime.Today; return; }

        foreach (var cell in _dayCells)
        {
            if (cell.rect.Contains(e.Location))
            {
                // The date field is written directly, so SelectedDateChanged fires even when the
                // same day is clicked again. The switch to day mode raises FilterModeChanged.
                _selectedDate = cell.date;
                CenterWindowOn(_selectedDate);
                FilterBySelectedDate = true;
                Invalidate();
                SelectedDateChanged?.Invoke(this, _selectedDate);
                return;
            }
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        // The whole surface is cleared to the colour ResolveOpaqueBackColor yields for Parent with
        // BgCanvas supplied. That colour shows outside the card's rounded corners.
        Color parentCanvas = BroadcastTheme.ResolveOpaqueBackColor(Parent, BroadcastTheme.BgCanvas);
        g.Clear(parentCanvas);

        var outer = new Rectangle(0, 0, Width - 1, Height - 1);
        // Below 120×100 only the background is drawn, and the hit rectangles keep their values
        // from the last full paint.
        if (outer.Width < 120 || outer.Height < 100) return;

        using var path = BroadcastTheme.CreateRoundedPath(outer, 15);
        using var fill = new SolidBrush(BackColor);
        using var border = new Pen(BroadcastTheme.BorderSubtle, 1f);
        g.FillPath(fill, path);
        g.DrawPath(border, path);

        int pad = BroadcastTheme.ScaleDpi(this, 12);
        int topPad = BroadcastTheme.ScaleDpi(this, 10);
        int controlsH = BroadcastTheme.ScaleDpi(this, 22);

        // The Thursday of the middle row (Monday + 7 + 3) picks both the month label and the month
        // whose days are drawn at full strength. If the middle week runs from the 29th to the 4th,
        // its Thursday falls in the next month, so that month wins.
        DateTime middleWeekThursday = _anchorMonday.AddDays(10);
        string anchorMonthLabel = middleWeekThursday.ToString("MMM yyyy");

        int navArrowW = BroadcastTheme.ScaleDpi(this, 14);
        int monthLabelW = TextRenderer.MeasureText(anchorMonthLabel, MonthFont).Width + 4;

        int innerRight = Width - pad;
        int pillWidth = BroadcastTheme.ScaleDpi(this, 36);

        // The header is laid out right to left: the next arrow against the right padding, then the
        // month label, the previous arrow, and the pill 4 pixels further left.
        _nextRect = new Rectangle(innerRight - navArrowW, topPad, navArrowW, controlsH);
        _monthRect = new Rectangle(_nextRect.Left - monthLabelW, topPad, monthLabelW, controlsH);
        _prevRect = new Rectangle(_monthRect.Left - navArrowW, topPad, navArrowW, controlsH);
        _filterPillRect = new Rectangle(_prevRect.Left - pillWidth - 4, topPad + 1, pillWidth, controlsH - 2);

        // The title gets the space left of the pill, at least 40 pixels. It falls back to the
        // shorter word when the full title would not fit.
        int titleMaxW = Math.Max(40, _filterPillRect.Left - pad - 4);
        string titleText = TextRenderer.MeasureText("Playout Calendar", TitleFont).Width <= titleMaxW
            ? "Playout Calendar"
            : "Calendar";
        BroadcastTheme.DrawLeftString(g, titleText, TitleFont, new RectangleF(pad, topPad, titleMaxW, controlsH), BroadcastTheme.TextPrimary);

        using (var pillPath = BroadcastTheme.CreateRoundedPath(_filterPillRect, _filterPillRect.Height / 2))
        using (var pillFill = new SolidBrush(_filterBySelectedDate ? BroadcastTheme.AccentBlue : BroadcastTheme.BgHeader))
        using (var pillPen = new Pen(_filterBySelectedDate ? BroadcastTheme.AccentBlue : BroadcastTheme.BorderSubtle, 1f))
        {
            g.FillPath(pillFill, pillPath);
            g.DrawPath(pillPen, pillPath);
            BroadcastTheme.DrawCenteredString(g, _filterBySelectedDate ? "DAY" : "ALL", FilterFont, _filterPillRect,
                _filterBySelectedDate ? Color.White : BroadcastTheme.TextSecondary);
        }

        BroadcastTheme.DrawCenteredString(g, "‹", MonthFont, _prevRect, BroadcastTheme.TextSecondary);
        BroadcastTheme.DrawCenteredString(g, anchorMonthLabel, MonthFont, _monthRect, BroadcastTheme.AccentCyan);
        BroadcastTheme.DrawCenteredString(g, "›", MonthFont, _nextRect, BroadcastTheme.TextSecondary);

        int dayHeaderY = BroadcastTheme.ScaleDpi(this, 36);
        int gridW = Width - (pad * 2);
        int gridH = BroadcastTheme.ScaleDpi(this, 18);

        for (int c = 0; c < 7; c++)
        {
            // Column edges are rounded fractions of gridW, so widths differ by at most a pixel and
            // the last column ends exactly at pad + gridW. For example, gridW 320 gives offsets 0,
            // 46, 91, 137, 183, 229, 274, 320.
            int x1 = pad + (int)Math.Round((c * gridW) / 7.0);
            int x2 = pad + (int)Math.Round(((c + 1) * gridW) / 7.0);
            var headerRect = new RectangleF(x1, dayHeaderY, x2 - x1, gridH);
            BroadcastTheme.DrawCenteredString(g, DayLetters[c], DayHeaderFont, headerRect, BroadcastTheme.TextMuted);
        }

        int gridTop = dayHeaderY + gridH + 2;
        // The grid is at least 72 pixels tall even on a short control, so the rows can run past
        // the card's bottom edge.
        int gridAvailableH = Math.Max(72, Height - gridTop - BroadcastTheme.ScaleDpi(this, 8));

        int activeMonth = middleWeekThursday.Month;

        for (int idx = 0; idx < 21; idx++)
        {
            int r = idx / 7;
            int c = idx % 7;
            DateTime date = _anchorMonday.AddDays(idx);

            int x1 = pad + (int)Math.Round((c * gridW) / 7.0);
            int x2 = pad + (int)Math.Round(((c + 1) * gridW) / 7.0);
            int y1 = gridTop + (int)Math.Round((r * gridAvailableH) / 3.0);
            int y2 = gridTop + (int)Math.Round(((r + 1) * gridAvailableH) / 3.0);

            var cellRect = new Rectangle(x1, y1, x2 - x1, y2 - y1);
            // Storing the rectangle here is what later mouse hit tests use.
            _dayCells[idx] = (cellRect, date);

            bool isSelected = date == _selectedDate;
            bool isToday = date == DateTime.Today;
            bool isHovered = _hoverDate == date;
            bool scheduledOnly = _scheduledDates.Contains(date);
            bool outsideCurrentMonth = date.Month != activeMonth;

            int badgeGap = BroadcastTheme.ScaleDpi(this, 5);
            // The badge fills the cell height minus the dot gap and 2 pixels, is capped at the
            // cell width minus 6, and is at least 18. A 46×24 cell with gap 5 gives min(40, 17) =
            // 17, raised to 18, and a width of min(40, 24) = 24.
            int badgeDiameter = Math.Max(18, Math.Min(cellRect.Width - 6, cellRect.Height - badgeGap - 2));
            int badgeWidth = Math.Min(cellRect.Width - 6, badgeDiameter + 6);
            int badgeHeight = badgeDiameter;

            int bX = cellRect.X + ((cellRect.Width - badgeWidth) / 2);
            // The badge is centred in the height above the gap, which leaves room below for the
            // scheduled dot. The offset is clamped so it never starts above the cell. In the
            // example above, (24 − 5 − 18) / 2 = 0.
            int bY = cellRect.Y + Math.Max(0, (cellRect.Height - badgeGap - badgeHeight) / 2);
            var badgeRect = new Rectangle(bX, bY, badgeWidth, badgeHeight);

            // Only one highlight is drawn, with priority selected, then hovered, then today.
            if (isSelected)
            {
                using var solidPath = BroadcastTheme.CreateRoundedPath(badgeRect, badgeRect.Height / 2);
                // An angle of 0 makes the gradient run left to right, from blue to cyan.
                using var brush = new System.Drawing.Drawing2D.LinearGradientBrush(badgeRect, BroadcastTheme.AccentBlue, BroadcastTheme.AccentCyan, 0f);
                g.FillPath(brush, solidPath);
            }
            else if (isHovered)
            {
                using var hoverPath = BroadcastTheme.CreateRoundedPath(badgeRect, badgeRect.Height / 2);
                using var hoverBrush = new SolidBrush(BroadcastTheme.BgElevated);
                g.FillPath(hoverBrush, hoverPath);
            }
            else if (isToday)
            {
                using var ringPath = BroadcastTheme.CreateRoundedPath(badgeRect, badgeRect.Height / 2);
                using var ringPen = new Pen(BroadcastTheme.AccentCyan, 1.2f);
                g.DrawPath(ringPen, ringPath);
            }

            // Days outside the active month are muted, but a selected day stays white whatever its
            // month.
            Color dateColor = isSelected ? Color.White : (outsideCurrentMonth ? BroadcastTheme.TextMuted : BroadcastTheme.TextPrimary);
            BroadcastTheme.DrawCenteredString(g, date.Day.ToString(), DayCellFont, badgeRect, dateColor);

            if (scheduledOnly)
            {
                float markSize = 3.5f;
                float centerX = badgeRect.X + ((badgeRect.Width - markSize) / 2f);
                // The dot sits 1.5 pixels below the badge but is pulled up so it stays at least 1
                // pixel inside the cell bottom.
                float markY = Math.Min(cellRect.Bottom - markSize - 1f, badgeRect.Bottom + 1.5f);
                // The dot is cyan on the selected badge and green elsewhere.
                using var dotBrush = new SolidBrush(isSelected ? BroadcastTheme.AccentCyan : BroadcastTheme.AccentGreen);
                g.FillEllipse(dotBrush, centerX, markY, markSize, markSize);
            }
        }
    }
}
