/*
 * Paints a three-day schedule. A time axis runs down the left, and one column per day starts at an
 * anchor date, each holding up to three event cards in start order plus a "+N more queued" line.
 * SetScheduleData sorts a playlist into per-day buckets and counts, then asks for a repaint.
 * OnPaint lays out the columns, draws the cards and records every card and day-header rectangle it
 * drew. The mouse handlers hit-test only those recorded rectangles for hover, selection and the
 * two click events, so they always reflect the latest paint. Events are matched by reference, not
 * by value.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Schedulr
{
    public class MultiDayScheduleGrid : Control
    {
        /// <summary>
        /// First of the three columns, kept at midnight because SetScheduleData stores only the
        /// date part.
        /// </summary>
        private DateTime _anchorDate = DateTime.Today;
        /// <summary>
        /// Keyed by midnight dates; after SetScheduleData it holds exactly three keys: the anchor
        /// day and the two days after it.
        /// </summary>
        private readonly Dictionary<DateTime, List<vMixEvent>> _bucketsByDay = new Dictionary<DateTime, List<vMixEvent>>();
        /// <summary>
        /// Filled in step with the buckets. Painting reads it only for the "+N more queued" total.
        /// </summary>
        private readonly Dictionary<DateTime, int> _dayCounts = new Dictionary<DateTime, int>();

        private vMixEvent? _selectedEvent;
        private vMixEvent? _onAirEvent;
        private vMixEvent? _hoverEvent;

        /// <summary>
        /// Rebuilt on every paint in drawing order; hit-tests take the first rectangle that
        /// contains the point.
        /// </summary>
        private readonly List<(Rectangle Bounds, vMixEvent Event)> _cardRects = new List<(Rectangle Bounds, vMixEvent Event)>();
        /// <summary>
        /// One slot per column. After Array.Clear a slot holds an empty rectangle, and Contains is
        /// false for that, so an unpainted header cannot be clicked.
        /// </summary>
        private readonly (Rectangle Bounds, DateTime Day)[] _dayHeaderRects = new (Rectangle Bounds, DateTime Day)[3];

        public event EventHandler<vMixEvent>? EventCardClicked;
        public event EventHandler<DateTime>? DayHeaderClicked;

        public MultiDayScheduleGrid()
        {
            // ResizeRedraw is needed because every size in the layout comes from Width and Height.
            // Double buffering keeps the full repaint on each hover change from flickering.
            SetStyle(
                ControlStyles.AllPaintingInWmPaint |
                ControlStyles.UserPaint |
                ControlStyles.OptimizedDoubleBuffer |
                ControlStyles.ResizeRedraw, true);

            BackColor = BroadcastTheme.BgHeader;
            ForeColor = BroadcastTheme.TextPrimary;
            Cursor = Cursors.Hand;
        }

        /// <summary>
        /// Rebuilds the three-day window from the playlist. For example, with selectedDate 10 Mar
        /// 14:00, events on 10, 11 and 12 Mar are kept and an event on 13 Mar is ignored.
        /// </summary>
        public void SetScheduleData(DateTime selectedDate, IEnumerable<vMixEvent> playlist, vMixEvent? onAirEvent, vMixEvent? selectedEvent)
        {
            _anchorDate = selectedDate.Date;
            _onAirEvent = onAirEvent;
            _selectedEvent = selectedEvent;

            _bucketsByDay.Clear();
            _dayCounts.Clear();

            DateTime day0 = _anchorDate;
            DateTime day1 = _anchorDate.AddDays(1);
            DateTime day2 = _anchorDate.AddDays(2);

            // All three keys are created before the loop, so the increment and Add below never
            // miss a key, and OnPaint finds an empty list for a day with no events.
            _bucketsByDay[day0] = new List<vMixEvent>(4);
            _bucketsByDay[day1] = new List<vMixEvent>(4);
            _bucketsByDay[day2] = new List<vMixEvent>(4);

            _dayCounts[day0] = 0;
            _dayCounts[day1] = 0;
            _dayCounts[day2] = 0;

            foreach (vMixEvent evt in playlist)
            {
                DateTime evtDay = evt.EventStart.Date;
                // Events outside the window are skipped. The same reference passed twice is
                // counted and shown twice.
                if (evtDay == day0 || evtDay == day1 || evtDay == day2)
                {
                    _dayCounts[evtDay]++;
                    _bucketsByDay[evtDay].Add(evt);
                }
            }

            foreach (List<vMixEvent> bucket in _bucketsByDay.Values)
            {
                // Sorting puts each day's earliest events first, and OnPaint shows only the first
                // three. List.Sort is not stable, so events with equal start times may come out in
                // either order.
                bucket.Sort((a, b) => a.EventStart.CompareTo(b.EventStart));
            }

            Invalidate();
        }

        public void UpdateSelectedEvent(vMixEvent? selectedEvent)
        {
            // Skips the repaint when the same reference is set again, for example when a handler
            // echoes back the card that was just clicked.
            if (ReferenceEquals(_selectedEvent, selectedEvent)) return;
            _selectedEvent = selectedEvent;
            Invalidate();
        }

        /// <summary>
        /// Hover tracks the card under the pointer, using the rectangles recorded by the last
        /// paint.
        /// </summary>
        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            vMixEvent? hovered = null;
            foreach (var rect in _cardRects)
            {
                if (rect.Bounds.Contains(e.Location))
                {
                    hovered = rect.Event;
                    break;
                }
            }

            // Invalidates only when the hovered card changes, not on every mouse move.
            if (!ReferenceEquals(_hoverEvent, hovered))
            {
                _hoverEvent = hovered;
                Invalidate();
            }
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            if (_hoverEvent != null)
            {
                _hoverEvent = null;
                Invalidate();
            }
        }

        /// <summary>
        /// Only the left button acts. Day headers are tested before cards, and the first match ends
        /// the handler.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button != MouseButtons.Left) return;

            for (int i = 0; i < 3; i++)
            {
                if (_dayHeaderRects[i].Bounds.Contains(e.Location))
                {
                    DayHeaderClicked?.Invoke(this, _dayHeaderRects[i].Day);
                    return;
                }
            }

            foreach (var rect in _cardRects)
            {
                if (rect.Bounds.Contains(e.Location))
                {
                    // Selection is stored and a repaint requested before EventCardClicked is
                    // raised. A handler that then calls UpdateSelectedEvent with the same event
                    // returns early.
                    _selectedEvent = rect.Event;
                    Invalidate();
                    EventCardClicked?.Invoke(this, rect.Event);
                    return;
                }
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // The whole surface is cleared before any size check, so a control that is too small
            // shows just this fill.
            g.Clear(BroadcastTheme.ResolveOpaqueBackColor(Parent, BroadcastTheme.BgCard));
            // Cleared before the size check, so a control too small to draw has no clickable
            // cards or day headers.
            _cardRects.Clear();
            Array.Clear(_dayHeaderRects, 0, _dayHeaderRects.Length);

            Rectangle outerRect = new Rectangle(0, 0, Width - 1, Height - 1);
            // Below 200 by 100 pixels nothing else is drawn and nothing can be clicked.
            if (outerRect.Width < 200 || outerRect.Height < 100) return;

            using GraphicsPath path = BroadcastTheme.CreateRoundedPath(outerRect, 11);
            using SolidBrush backgroundBrush = new SolidBrush(BroadcastTheme.BgHeader);
            using Pen borderPen = new Pen(BroadcastTheme.BorderSubtle, 1f);

            g.FillPath(backgroundBrush, path);

            // Both sizes are scaled for DPI. The event area is what remains of the width after the
            // time axis.
            int timeAxisWidth = BroadcastTheme.ScaleDpi(this, 56);
            int dayHeaderHeight = BroadcastTheme.ScaleDpi(this, 30);
            int eventAreaWidth = Width - timeAxisWidth;

            // Draw Headers Row Background
            using (SolidBrush headerBg = new SolidBrush(BroadcastTheme.BgCard))
            {
                // Clipping to the rounded outline keeps the square header fill inside the rounded
                // top corners.
                g.SetClip(path);
                g.FillRectangle(headerBg, 0, 0, Width, dayHeaderHeight);
                g.DrawLine(borderPen, 0, dayHeaderHeight, Width, dayHeaderHeight);
                g.ResetClip();
            }

            // "TIME" label in top-left box
            BroadcastTheme.DrawCenteredString(g, "TIME", BroadcastTheme.PillFont,
                new RectangleF(0, 0, timeAxisWidth, dayHeaderHeight), BroadcastTheme.TextMuted);

            // Draw separation lines & headers for exactly 3 columns
            Font dayLabelFont = BroadcastTheme.UiSemiboldFont(7.6f, FontStyle.Bold);
            Font timeLabelFont = BroadcastTheme.MonoFont(7.6f, FontStyle.Regular);
            Font eventTitleFont = BroadcastTheme.UiSemiboldFont(7.8f, FontStyle.Bold);
            Font eventSubFont = BroadcastTheme.MonoFont(7.3f, FontStyle.Regular);

            for (int i = 0; i < 3; i++)
            {
                DateTime colDate = _anchorDate.AddDays(i);
                // Each edge is rounded from its own cumulative fraction, so the three widths
                // always add up to eventAreaWidth with no gaps. For example, with 601 pixels the
                // edges fall at 0, 200, 401 and 601, giving widths 200, 201 and 200.
                int colX = timeAxisWidth + (int)Math.Round(i * eventAreaWidth / 3.0);
                int colW = (timeAxisWidth + (int)Math.Round((i + 1) * eventAreaWidth / 3.0)) - colX;
                Rectangle colHeaderRect = new Rectangle(colX, 0, colW, dayHeaderHeight);
                _dayHeaderRects[i] = (colHeaderRect, colDate);

                g.DrawLine(borderPen, colX, 0, colX, Height);

                // Only the first column gets the inner tint, inset one pixel so the column and
                // header lines stay visible.
                if (i == 0)
                {
                    // Fill highlight slightly behind current day column background
                    using SolidBrush liveTint = new SolidBrush(BroadcastTheme.BgCard);
                    g.FillRectangle(liveTint, colX + 1, dayHeaderHeight + 1, Math.Max(0, colW - 2), Math.Max(0, Height - dayHeaderHeight - 2));
                }

                string labelPrefix = colDate.ToString("ddd d").ToUpperInvariant();
                // "(LIVE)" depends on whether the column date is today, not on its position. The
                // cyan colour goes only to the first column.
                string dayTitle = colDate == DateTime.Today ? $"{labelPrefix} (LIVE)" : labelPrefix;
                Color dayColor = i == 0 ? BroadcastTheme.AccentCyan : BroadcastTheme.TextSecondary;

                BroadcastTheme.DrawCenteredString(g, dayTitle, dayLabelFont, colHeaderRect, dayColor);
            }

            // Draw Time Axis Rows based on the start time of the first day
            _bucketsByDay.TryGetValue(_anchorDate, out List<vMixEvent>? day0List);
            // The axis starts at the first anchor-day event, rounded down to the half hour: a
            // first event at 14:47 gives 14:30. With no events on that day, it uses the current
            // time of day, rounded the same way, on the anchor date.
            DateTime timelineStart = day0List != null && day0List.Count > 0
                ? new DateTime(_anchorDate.Year, _anchorDate.Month, _anchorDate.Day,
                    day0List[0].EventStart.Hour, (day0List[0].EventStart.Minute / 30) * 30, 0)
                : new DateTime(_anchorDate.Year, _anchorDate.Month, _anchorDate.Day,
                    DateTime.Now.Hour, (DateTime.Now.Minute / 30) * 30, 0);

            int gridBodyHeight = Height - dayHeaderHeight;
            int rowCount = 4;
            // Four half-hour rows share the body, each at least 22 pixels tall. Cards are stacked
            // in start order, not placed against these rows.
            int rowHeight = Math.Max(22, gridBodyHeight / rowCount);
            // Created outside the try, so the finally block below can always dispose it.
            Pen rowLinePen = new Pen(Color.FromArgb(40, 60, 73, 71), 1f);

            try
            {
                for (int i = 0; i < rowCount; i++)
                {
                    int rowY = dayHeaderHeight + (i * rowHeight);
                    if (i > 0)
                    {
                        // Row separators are drawn only across the time axis. The first row needs
                        // none because the header line sits above it.
                        g.DrawLine(rowLinePen, 0, rowY, timeAxisWidth, rowY);
                    }

                    string timeText = timelineStart.AddMinutes(i * 30).ToString("HH:mm");
                    BroadcastTheme.DrawCenteredString(g, timeText, timeLabelFont,
                        new RectangleF(0, rowY, timeAxisWidth, rowHeight), BroadcastTheme.TextMuted);
                }

                // Up to three cards share the column body above the "+N more" line.
                int cardGap = BroadcastTheme.ScaleDpi(this, 6);
                int countLineH = BroadcastTheme.ScaleDpi(this, 16);
                // Example: with a body 270 pixels tall, a 6-pixel gap and a 16-pixel count line,
                // usableHeight is 248 and each card is (248 - 18) / 3 = 76 pixels tall.
                int usableHeight = Math.Max(60, gridBodyHeight - countLineH - cardGap);
                int cardHeight = Math.Max(32, (usableHeight - cardGap * 3) / 3);

                // Draw event cards inside columns
                for (int day = 0; day < 3; day++)
                {
                    DateTime colDate = _anchorDate.AddDays(day);
                    int colX = timeAxisWidth + (int)Math.Round(day * eventAreaWidth / 3.0);
                    int colW = (timeAxisWidth + (int)Math.Round((day + 1) * eventAreaWidth / 3.0)) - colX;

                    _bucketsByDay.TryGetValue(colDate, out List<vMixEvent>? items);
                    int eventCount = _dayCounts.TryGetValue(colDate, out var cnt) ? cnt : 0;

                    if (items == null || items.Count == 0)
                    {
                        // An empty anchor day reads "No items queued"; an empty later day reads
                        // "Empty".
                        BroadcastTheme.DrawCenteredString(g, day == 0 ? "No items queued" : "Empty", BroadcastTheme.UiFont(7.8f),
                            new RectangleF(colX + 4, dayHeaderHeight + 6, Math.Max(10, colW - 8), Math.Max(20, gridBodyHeight - 12)), BroadcastTheme.TextMuted);
                        continue;
                    }

                    int visibleCount = Math.Min(3, items.Count);
                    for (int i = 0; i < visibleCount; i++)
                    {
                        vMixEvent evt = items[i];
                        int cardY = dayHeaderHeight + cardGap + (i * (cardHeight + cardGap));
                        Rectangle cardRect = new Rectangle(colX + cardGap, cardY, Math.Max(30, colW - (cardGap * 2)), cardHeight);

                        // A card whose bottom would pass Height - 3 stops the loop for this
                        // column. That card and any after it are neither drawn nor clickable.
                        if (cardRect.Bottom > Height - 3)
                            break;

                        // Colour priority runs on-air, then preloaded, then input type, then
                        // audio, then the default. Selection changes the fill colours only in the
                        // default branch, but the border colour and width apply to every branch.
                        bool isOnAir = ReferenceEquals(evt, _onAirEvent) || evt.State == PlaybackState.OnAir;
                        bool isPreloaded = evt.State == PlaybackState.Preloaded;
                        bool isSelected = ReferenceEquals(evt, _selectedEvent);
                        bool isHovered = ReferenceEquals(evt, _hoverEvent);

                        Color backColor;
                        Color foreColor;
                        Color accentColor;
                        Color borderColor;
                        if (isOnAir)
                        {
                            backColor = BroadcastTheme.AccentBlue;
                            foreColor = Color.White;
                            accentColor = Color.FromArgb(219, 234, 254);
                            borderColor = BroadcastTheme.AccentCyan;
                        }
                        else if (isPreloaded)
                        {
                            backColor = BroadcastTheme.SafeModeBg;
                            foreColor = BroadcastTheme.SafeModeFg;
                            accentColor = BroadcastTheme.AccentAmber;
                            borderColor = BroadcastTheme.AccentAmber;
                        }
                        else if (evt.EventType == vmEventType.input)
                        {
                            backColor = BroadcastTheme.LiveGreenBg;
                            foreColor = BroadcastTheme.LiveGreenFg;
                            accentColor = BroadcastTheme.AccentGreen;
                            borderColor = BroadcastTheme.AccentGreen;
                        }
                        else if (evt.EventType == vmEventType.audio)
                        {
                            backColor = BroadcastTheme.AccentOrange;
                            foreColor = Color.White;
                            accentColor = Color.FromArgb(255, 237, 213);
                            borderColor = Color.FromArgb(251, 146, 60);
                        }
                        else
                        {
                            backColor = isSelected
                                ? Color.FromArgb(30, 58, 108)
                                : BroadcastTheme.BgElevated;

                            foreColor = isSelected
                                ? Color.White
                                : BroadcastTheme.TextPrimary;

                            accentColor = isSelected
                                ? BroadcastTheme.AccentCyan
                                : BroadcastTheme.TextSecondary;

                            borderColor = BroadcastTheme.BorderSubtle;
                        }

                        if (isSelected || isHovered)
                        {
                            borderColor = BroadcastTheme.AccentCyan;
                        }

                        using GraphicsPath cardPath = BroadcastTheme.CreateRoundedPath(cardRect, 9);
                        using SolidBrush fillBrush = new SolidBrush(backColor);
                        using Pen strokePen = new Pen(borderColor, isSelected ? 1.8f : isHovered ? 1.3f : 1f);
                        g.FillPath(fillBrush, cardPath);
                        g.DrawPath(strokePen, cardPath);

                        // The card is split into a title line and a detail line, each at least 12
                        // pixels tall.
                        int lineHeight = Math.Max(12, (cardRect.Height - 8) / 2);
                        BroadcastTheme.DrawLeftString(g, evt.Title, eventTitleFont, new RectangleF(cardRect.X + 8, cardRect.Y + 4, Math.Max(10, cardRect.Width - 16), lineHeight), foreColor);

                        // Minutes are total minutes and do not wrap at the hour. For example, a
                        // duration of 1 h 5 min 30 s shows as "65:30".
                        string primaryDuration = $"{evt.EventStart:HH:mm} • {(int)evt.EventDuration.TotalMinutes:D2}:{evt.EventDuration.Seconds:D2}";
                        BroadcastTheme.DrawLeftString(g, primaryDuration, eventSubFont, new RectangleF(cardRect.X + 8, cardRect.Y + 4 + lineHeight, Math.Max(10, cardRect.Width - 16), lineHeight), accentColor);

                        // Each card is recorded only after it is drawn, so hover and click can
                        // reach exactly the cards that are visible.
                        _cardRects.Add((cardRect, evt));
                    }

                    // Suffix indicator for hidden items
                    if (eventCount > 3)
                    {
                        // The hidden total is counted from three, whatever number of cards fit.
                        // Seven events show "+4 more queued".
                        int hiddenCount = eventCount - 3;
                        RectangleF hint = new RectangleF(colX + cardGap, Height - countLineH - 2, Math.Max(20, colW - (cardGap * 2)), countLineH);
                        BroadcastTheme.DrawCenteredString(g, $"+{hiddenCount:N0} more queued", eventSubFont, hint, BroadcastTheme.AccentCyan);
                    }
                }

                // The outline is drawn last so it sits over the column lines and the first-column
                // tint.
                g.DrawPath(borderPen, path);
            }
            finally
            {
                // The row pen is disposed here because it is not declared with using like the
                // other pens and brushes.
                rowLinePen.Dispose();
            }
        }
    }
}
