/*
 * Draws a dark combo box field and opens a scrolling pick list in a pop-up beneath it. The nested
 * ObjectCollection holds the items, and every change it makes repaints the field and, once the
 * pop-up exists, rebuilds the pop-up's ListBox. The pop-up is built lazily on first open by
 * EnsurePopup. ToggleDropDown then sizes and shows it, and its Closed handler resets the open and
 * hover state. Selection is a clamped index; changing it through SelectedIndex raises
 * SelectedIndexChanged, while some collection edits adjust the field directly.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Collections;
using System.Collections.Generic;
using System.Windows.Forms;

namespace Schedulr;

/// <summary>
/// Broadcast-console combo box drawn entirely in code: recessed closed state; opens a flush
/// dark dropdown anchored to the field with a vertically scrolling list, a cyan 3px active-row
/// accent and a hover fill — never the native blue <see cref="ComboBox"/> system highlight.
/// The popup is hosted in a <see cref="ToolStripDropDown"/>.
/// </summary>
public class ModernComboBox : Control
{
    private readonly ObjectCollection _items;
    /// <summary>
    /// True while the pointer is over the closed field; it brightens the fill and border in
    /// OnPaint.
    /// </summary>
    private bool _hovered;
    /// <summary>
    /// Set by ToggleDropDown just before the pop-up shows and cleared only by the pop-up's Closed
    /// handler, so it tracks the real pop-up state.
    /// </summary>
    private bool _isOpen;
    /// <summary>
    /// Environment.TickCount64 value recorded when the pop-up closes; ToggleDropDown compares
    /// against it to ignore a reopen within 180 ms.
    /// </summary>
    private long _lastCloseTick;
    private ToolStripDropDown? _dropDown;
    private ListBox? _listBox;
    private int _selectedIndex = -1;
    /// <summary>
    /// Row under the mouse inside the pop-up list, or -1 when the mouse is not over a row; DrawItem
    /// gives it priority over the selected row's tint.
    /// </summary>
    private int _hoverListIndex = -1;
    private Func<object?, string>? _itemFormatter;

    public ModernComboBox()
    {
        _items = new ObjectCollection(this);
        // UserPaint with double buffering lets OnPaint own all drawing without flicker; Selectable
        // lets the control take focus and keyboard input.
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint |
                 ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw |
                 ControlStyles.Selectable, true);
        BackColor = BroadcastTheme.BgWell;
        ForeColor = BroadcastTheme.TextPrimary;
        Font = BroadcastTheme.UiFont(8.6f);
        Cursor = Cursors.Hand;
        Size = new Size(180, 28);
    }

    [Browsable(false)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public ObjectCollection Items => _items;

    public event EventHandler? SelectedIndexChanged;

    [Browsable(false)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public int SelectedIndex
    {
        get => _selectedIndex;
        set
        {
            // The value is clamped rather than rejected: with 3 items, 7 becomes 2 and -5 becomes
            // -1, and with no items any value becomes -1.
            var next = value;
            if (next < -1) next = -1;
            if (next >= _items.Count) next = _items.Count - 1;
            // Returning on an unchanged index keeps SelectedIndexChanged from firing when nothing
            // changed.
            if (_selectedIndex == next) return;
            _selectedIndex = next;
            Invalidate();
            SelectedIndexChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    [Browsable(false)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public object? SelectedItem
    {
        get => (_selectedIndex >= 0 && _selectedIndex < _items.Count) ? _items[_selectedIndex] : null;
        set
        {
            // Setting null clears the selection.
            if (value == null) { SelectedIndex = -1; return; }
            // IndexOf finds the object itself first; only when that fails and the value is a
            // string does the loop match it against each item's shown text or ToString, ignoring
            // case. The first match wins, and no match sets the index to -1.
            var index = _items.IndexOf(value);
            if (index < 0 && value is string text)
            {
                for (var i = 0; i < _items.Count; i++)
                {
                    if (string.Equals(FormatItem(_items[i]), text, StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(_items[i].ToString(), text, StringComparison.OrdinalIgnoreCase))
                    {
                        index = i;
                        break;
                    }
                }
            }
            SelectedIndex = index;
        }
    }

    /// <summary>Optional formatter for the text shown for each item.</summary>
    [Browsable(false)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public Func<object?, string>? ItemFormatter
    {
        get => _itemFormatter;
        set
        {
            // Both the field and an already built pop-up list are repainted so new text shows at
            // once.
            _itemFormatter = value;
            Invalidate();
            _listBox?.Invalidate();
        }
    }

    public override string Text
    {
        // Shows the formatted text of the selected item, or an empty string when nothing is
        // selected.
        get => SelectedItem == null ? "" : FormatItem(SelectedItem);
        // Assigning text goes through the SelectedItem string matching, so text that matches no
        // item clears the selection.
        set => SelectedItem = value;
    }

    [Browsable(false)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public ComboBoxStyle DropDownStyle { get; set; } = ComboBoxStyle.DropDownList;

    [Browsable(false)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public int ItemHeight { get; set; } = 24;

    [Browsable(false)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public DrawMode DrawMode { get; set; } = DrawMode.OwnerDrawFixed;

    [Browsable(false)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public FlatStyle FlatStyle { get; set; } = FlatStyle.Flat;

    private string FormatItem(object? item)
    {
        if (item == null) return "";
        // A formatter, when set, replaces ToString for both the field text and the pop-up rows.
        return _itemFormatter != null ? _itemFormatter(item) : (item.ToString() ?? "");
    }

    private void EnsurePopup()
    {
        // Built only once; later opens reuse the same ListBox and ToolStripDropDown.
        if (_dropDown != null && _listBox != null) return;

        _listBox = new ListBox
        {
            BorderStyle = BorderStyle.None,
            BackColor = BroadcastTheme.BgHeader,
            ForeColor = BroadcastTheme.TextPrimary,
            Font = BroadcastTheme.UiFont(8.5f),
            DrawMode = DrawMode.OwnerDrawFixed,
            IntegralHeight = false,
            ItemHeight = BroadcastTheme.ScaleDpi(this, 28)
        };
        BroadcastTheme.ApplyDarkScrollbars(_listBox);
        // Owner-drawn rows: the hovered row gets the strongest tint and the selected row a lighter
        // one. The selected row carries the cyan 3px bar and a hover-only row a subtle bar, and
        // either one gets white semibold text.
        _listBox.DrawItem += (_, e) =>
        {
            if (e.Index < 0 || e.Index >= _items.Count) return;
            var isSelected = e.Index == _selectedIndex;
            // With no mouse hover, the ListBox's own selected row, which arrow keys move, is
            // treated as hovered so keyboard navigation stays visible.
            var isHovered = e.Index == _hoverListIndex ||
                            (_hoverListIndex < 0 && (e.State & DrawItemState.Selected) == DrawItemState.Selected);
            using var tint = new SolidBrush(isHovered ? BroadcastTheme.BgRowSelected :
                                            isSelected ? BroadcastTheme.BgElevated : BroadcastTheme.BgHeader);
            e.Graphics.FillRectangle(tint, e.Bounds);
            if (isSelected || isHovered)
            {
                using var accent = new SolidBrush(isSelected ? BroadcastTheme.AccentCyan : BroadcastTheme.BorderSubtle);
                e.Graphics.FillRectangle(accent, e.Bounds.X, e.Bounds.Y + 4, 3, Math.Max(4, e.Bounds.Height - 8));
            }
            var text = FormatItem(_items[e.Index]);
            var font = (isSelected || isHovered) ? BroadcastTheme.UiSemiboldFont(8.5f) : BroadcastTheme.UiFont(8.5f);
            var textColor = (isSelected || isHovered) ? Color.White : BroadcastTheme.TextPrimary;
            var bounds = new RectangleF(e.Bounds.X + 10, e.Bounds.Y, Math.Max(0, e.Bounds.Width - 16), e.Bounds.Height);
            BroadcastTheme.DrawLeftString(e.Graphics, text, font, bounds, textColor);
        };
        _listBox.MouseMove += (_, e) =>
        {
            // IndexFromPoint gives -1 below the last row; the list is repainted only when the
            // hovered row changes.
            var row = _listBox.IndexFromPoint(e.Location);
            if (row != _hoverListIndex)
            {
                _hoverListIndex = row;
                _listBox.Invalidate();
            }
        };
        _listBox.MouseLeave += (_, _) => { if (_hoverListIndex != -1) { _hoverListIndex = -1; _listBox.Invalidate(); } };
        // Selection is committed on mouse up through the SelectedIndex setter, so
        // SelectedIndexChanged fires, and focus returns to the field.
        _listBox.MouseUp += (_, e) =>
        {
            if (e.Button != MouseButtons.Left) return;
            var row = _listBox.IndexFromPoint(e.Location);
            if (row >= 0 && row < _items.Count)
            {
                SelectedIndex = row;
                _dropDown?.Close();
                Focus();
            }
        };
        _listBox.KeyDown += (_, e) =>
        {
            // Enter commits the list's own highlighted row; Escape closes without changing the
            // selection. Other keys fall through to the ListBox's default handling.
            if (e.KeyCode == Keys.Enter && _listBox.SelectedIndex >= 0)
            {
                SelectedIndex = _listBox.SelectedIndex;
                _dropDown?.Close();
                Focus();
                e.Handled = true;
            }
            else if (e.KeyCode == Keys.Escape)
            {
                _dropDown?.Close();
                Focus();
                e.Handled = true;
            }
        };

        // The 1px padding on a BorderStrong panel makes a border around the list; it accounts for
        // the +2 in the pop-up height.
        var host = new Panel
        {
            Padding = new Padding(1),
            BackColor = BroadcastTheme.BorderStrong
        };
        _listBox.Dock = DockStyle.Fill;
        host.Controls.Add(_listBox);
        // AutoSize is off so ToggleDropDown can set the host's size explicitly on each open.
        var controlHost = new ToolStripControlHost(host)
        {
            Margin = Padding.Empty,
            Padding = Padding.Empty,
            AutoSize = false
        };
        _dropDown = new ToolStripDropDown
        {
            Padding = Padding.Empty,
            Margin = Padding.Empty,
            BackColor = BroadcastTheme.BorderStrong,
            DropShadowEnabled = true,
            AutoClose = true
        };
        _dropDown.Items.Add(controlHost);
        // AutoClose can close the pop-up from outside this class, so the open flag, hover row and
        // close time are reset here and not in the callers.
        _dropDown.Closed += (_, _) =>
        {
            _isOpen = false;
            _hoverListIndex = -1;
            _lastCloseTick = Environment.TickCount64;
            Invalidate();
        };
        // Fills the new list right away so it matches the current items before it is first shown.
        SyncPopupItems();
    }

    private void SyncPopupItems()
    {
        // Before the first open there is no list to fill; the next EnsurePopup call fills it.
        if (_listBox == null) return;
        _listBox.BeginUpdate();
        _listBox.Items.Clear();
        // Items are copied by reference into the ListBox; DrawItem reads text from _items, not
        // from these copies.
        foreach (var item in _items) _listBox.Items.Add(item);
        _listBox.EndUpdate();
    }

    private void ToggleDropDown()
    {
        // A disabled control or an empty list never opens.
        if (!Enabled || _items.Count == 0) return;
        // A click outside an open pop-up closes it through AutoClose and reaches OnMouseDown right
        // after; without this check that same click would reopen it.
        if (Environment.TickCount64 - _lastCloseTick < 180) return; // the click that closed us
        if (_isOpen)
        {
            _dropDown?.Close();
            return;
        }
        EnsurePopup();
        if (_dropDown == null || _listBox == null) return;
        // Rebuilt on every open so the list matches any items changed while it was closed.
        SyncPopupItems();

        // Row height never drops below the scaled 24; an ItemHeight of zero or less falls back to
        // 28.
        var itemHeight = Math.Max(BroadcastTheme.ScaleDpi(this, 24), BroadcastTheme.ScaleDpi(this, ItemHeight > 0 ? ItemHeight : 28));
        _listBox.ItemHeight = itemHeight;
        // Cap at 8 rows; longer lists scroll internally.
        var popupHeight = Math.Min(Math.Max(1, _items.Count), 8) * itemHeight + 2;

        // Size to the widest item (measured on a bounded sample) but never narrower than the field.
        var widest = 0;
        var measureFont = BroadcastTheme.UiSemiboldFont(8.5f);
        // Only the first 80 items are measured, so the cost stays bounded on long lists.
        var sample = Math.Min(_items.Count, 80);
        for (var i = 0; i < sample; i++)
        {
            var w = TextRenderer.MeasureText(FormatItem(_items[i]), measureFont).Width;
            if (w > widest) widest = w;
        }
        // With a 180-pixel field, a widest text of 100 gives min(520, 138) = 138, so the field
        // width 180 is used. A widest text of 300 gives 338, and very wide texts stop at the
        // scaled 520.
        var popupWidth = Math.Max(Width, Math.Min(BroadcastTheme.ScaleDpi(this, 520), widest + BroadcastTheme.ScaleDpi(this, 38)));
        if (_dropDown.Items.Count > 0 && _dropDown.Items[0] is ToolStripControlHost controlHost)
        {
            controlHost.Size = new Size(popupWidth, popupHeight);
            // Both the host item and its panel get the same size because the host does not size
            // itself.
            controlHost.Control.Size = new Size(popupWidth, popupHeight);
        }
        _dropDown.Size = new Size(popupWidth, popupHeight);
        // Pre-selecting the row in the ListBox lets Enter or the arrow keys start from the current
        // value.
        if (_selectedIndex >= 0 && _selectedIndex < _listBox.Items.Count)
            _listBox.SelectedIndex = _selectedIndex;

        _isOpen = true;
        Invalidate();
        // Shown just under the field, aligned to its left edge with a 2-pixel gap, and focus moves
        // into the list for keyboard use.
        _dropDown.Show(this, new Point(0, Height + 2));
        _listBox.Focus();
    }

    protected override void OnMouseEnter(EventArgs e)
    {
        base.OnMouseEnter(e);
        _hovered = true;
        Invalidate();
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        _hovered = false;
        Invalidate();
    }

    protected override void OnGotFocus(EventArgs e)
    {
        base.OnGotFocus(e);
        Invalidate();
    }

    protected override void OnLostFocus(EventArgs e)
    {
        base.OnLostFocus(e);
        Invalidate();
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (e.Button == MouseButtons.Left)
        {
            // Focus is taken before toggling so the field shows its focused border even while the
            // pop-up holds keyboard focus.
            Focus();
            ToggleDropDown();
        }
    }

    /// <summary>
    /// Up and Down would otherwise be used for focus navigation and never reach OnKeyDown.
    /// </summary>
    protected override bool IsInputKey(Keys keyData) => keyData is Keys.Up or Keys.Down || base.IsInputKey(keyData);

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (!Enabled || _items.Count == 0) return;
        // Alt+Up or Alt+Down toggles the pop-up. Plain Up and Down step the selection without
        // opening and stop at the ends, so Down on the last item does nothing and raises no event.
        if (e.Alt && (e.KeyCode == Keys.Down || e.KeyCode == Keys.Up))
        {
            ToggleDropDown();
            e.Handled = true;
        }
        else if (e.KeyCode == Keys.Down)
        {
            if (_selectedIndex < _items.Count - 1) SelectedIndex++;
            e.Handled = true;
        }
        else if (e.KeyCode == Keys.Up)
        {
            if (_selectedIndex > 0) SelectedIndex--;
            e.Handled = true;
        }
        else if (e.KeyCode == Keys.Space || e.KeyCode == Keys.Enter || e.KeyCode == Keys.F4)
        {
            ToggleDropDown();
            e.Handled = true;
        }
    }

    /// <summary>
    /// Paints the closed field: rounded box, value text, a faint divider and a chevron that points
    /// up while open and down while closed.
    /// </summary>
    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // Clearing with the parent's opaque colour fills the corners outside the rounded path so
        // nothing stale shows there.
        var opaqueBackdrop = BroadcastTheme.ResolveOpaqueBackColor(Parent, BroadcastTheme.BgCard);
        g.Clear(opaqueBackdrop);
        // The width and height are reduced by one so the 1-pixel border stays inside the client
        // area; below 12 by 10 pixels only the backdrop is drawn.
        var rect = new Rectangle(0, 0, Width - 1, Height - 1);
        if (rect.Width < 12 || rect.Height < 10) return;
        using var path = BroadcastTheme.CreateRoundedPath(rect, 7);
        var engaged = Enabled && (_isOpen || _hovered || Focused);
        // Fill order: disabled uses the canvas colour, hovered or open uses the elevated colour,
        // and otherwise BackColor. The border is cyan when open or focused, even if disabled.
        var fill = Enabled ? (_hovered || _isOpen ? BroadcastTheme.BgElevated : BackColor) : BroadcastTheme.BgCanvas;
        var border = _isOpen || Focused ? BroadcastTheme.AccentCyan :
                     _hovered && Enabled ? BroadcastTheme.TextMuted : BroadcastTheme.BorderSubtle;
        using var fillBrush = new SolidBrush(fill);
        using var borderPen = new Pen(border, _isOpen ? 1.35f : 1f);
        g.FillPath(fillBrush, path);
        g.DrawPath(borderPen, path);

        // Value text (left) and an anti-aliased chevron in the far-right seat,
        // drawn in cyan while the control is engaged.
        var arrowWidth = BroadcastTheme.ScaleDpi(this, 26);
        var textBounds = new Rectangle(10, 0, Math.Max(4, Width - arrowWidth - 12), Height);
        // Placeholder text tells an empty list ("(None)") from a list with no selection
        // ("Select...").
        var displayText = SelectedItem != null ? FormatItem(SelectedItem) :
                         _items.Count == 0 ? "(None)" : "Select...";
        var displayTextColor = (!Enabled || SelectedItem == null) ? BroadcastTheme.TextMuted : BroadcastTheme.TextPrimary;
        TextRenderer.DrawText(g, displayText, Font, textBounds, displayTextColor,
            TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);

        var glyphX = Width - arrowWidth;
        using (var seamPen = new Pen(Color.FromArgb(26, 255, 255, 255), 1f))
            g.DrawLine(seamPen, glyphX, 6, glyphX, Height - 6);
        // Chevron centred in the right-hand seat; triHalf sets its half-width and triHeight its
        // vertical extent around the middle.
        var cx = glyphX + arrowWidth / 2f;
        var cy = Height / 2f;
        var triHalf = BroadcastTheme.ScaleDpi(this, 4);
        var triHeight = BroadcastTheme.ScaleDpi(this, 2) + 0.5f;
        using var arrowPen = new Pen(!Enabled ? BroadcastTheme.TextMuted :
                                     engaged ? BroadcastTheme.AccentCyan : BroadcastTheme.TextSecondary, 1.7f)
        {
            StartCap = System.Drawing.Drawing2D.LineCap.Round,
            EndCap = System.Drawing.Drawing2D.LineCap.Round,
            LineJoin = System.Drawing.Drawing2D.LineJoin.Round
        };
        var points = _isOpen
            ? new[]
            {
                new PointF(cx - triHalf, cy + triHeight * 0.5f),
                new PointF(cx, cy - triHeight * 0.9f),
                new PointF(cx + triHalf, cy + triHeight * 0.5f)
            }
            : new[]
            {
                new PointF(cx - triHalf, cy - triHeight * 0.5f),
                new PointF(cx, cy + triHeight * 0.9f),
                new PointF(cx + triHalf, cy - triHeight * 0.5f)
            };
        g.DrawLines(arrowPen, points);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // The list sits inside the host panel inside the drop-down, so disposing the drop-down
            // and the list releases the pop-up built by EnsurePopup.
            _dropDown?.Dispose();
            _listBox?.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>List backing store compatible with ComboBox.ObjectCollection's commonly used members.</summary>
    public sealed class ObjectCollection : IList, IReadOnlyList<object>
    {
        /// <summary>
        /// The owning control is needed so every change can repaint it and resync its pop-up list.
        /// </summary>
        private readonly ModernComboBox _owner;
        private readonly List<object> _items = new();

        internal ObjectCollection(ModernComboBox owner) => _owner = owner;

        public int Count => _items.Count;
        public bool IsReadOnly => false;
        public bool IsFixedSize => false;
        public bool IsSynchronized => false;
        public object SyncRoot => ((ICollection)_items).SyncRoot;

        public object this[int index]
        {
            get => _items[index];
            set
            {
                // Replacing an item only repaints the field; an open pop-up keeps its old copy
                // until the next SyncPopupItems.
                _items[index] = value;
                _owner.Invalidate();
            }
        }

        object? IList.this[int index]
        {
            get => _items[index];
            set
            {
                // Null assignments through the non-generic interface are ignored rather than
                // stored.
                if (value != null) this[index] = value;
            }
        }

        public int Add(object? item)
        {
            // Nulls are never stored; Add reports them with -1 instead of an index.
            if (item == null) return -1;
            _items.Add(item);
            _owner.SyncPopupItems();
            _owner.Invalidate();
            return _items.Count - 1;
        }

        public void AddRange(object[]? items)
        {
            if (items == null) return;
            // Null entries in the array are skipped, and the pop-up is rebuilt once for the whole
            // batch.
            foreach (var item in items)
                if (item != null) _items.Add(item);
            _owner.SyncPopupItems();
            _owner.Invalidate();
        }

        public void Clear()
        {
            _items.Clear();
            // The selection is cleared directly on the field, so SelectedIndexChanged is not
            // raised here.
            _owner._selectedIndex = -1;
            _owner.SyncPopupItems();
            _owner.Invalidate();
        }

        public bool Contains(object? value) => value != null && _items.Contains(value);
        public int IndexOf(object? value) => value == null ? -1 : _items.IndexOf(value);

        public void Insert(int index, object? value)
        {
            if (value == null) return;
            _items.Insert(index, value);
            // The selection moves with its item, which stays selected.
            if (index <= _owner._selectedIndex) _owner._selectedIndex++;
            _owner.SyncPopupItems();
            _owner.Invalidate();
        }

        public void Remove(object? value)
        {
            if (value == null) return;
            // Only the first equal item is removed.
            var index = _items.IndexOf(value);
            if (index >= 0) RemoveAt(index);
        }

        public void RemoveAt(int index)
        {
            _items.RemoveAt(index);
            // The selection moves with its item; removing the selected item clears the selection
            // and raises SelectedIndexChanged.
            if (index < _owner._selectedIndex) _owner._selectedIndex--;
            else if (index == _owner._selectedIndex) _owner.SelectedIndex = -1;
            _owner.SyncPopupItems();
            _owner.Invalidate();
        }

        public void CopyTo(Array array, int index) => ((ICollection)_items).CopyTo(array, index);
        /// <summary>
        /// Enumerates the live list, so the collection must not be changed during a foreach over
        /// it.
        /// </summary>
        public IEnumerator<object> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => _items.GetEnumerator();
    }
}
