/*
 * Draws one spreadsheet sheet in a WPF element and handles its scrolling, zoom, selection and drop
 * targeting, reading every size, font, fill and border from the SheetModel. Layout turns the
 * sheet's point-based column widths and row heights into cumulative edge arrays. Every cell
 * rectangle, hit test and header is computed from those arrays, the zoom and the scroll offset.
 * OnRender paints in a fixed order inside a clip: gridlines, merged and filled backgrounds, text,
 * borders, marks, highlight, drop target, selection, then headers on top. The element acts as its
 * own IScrollInfo, so a hosting ScrollViewer reads extent, viewport and offset from it, and every
 * offset change is clamped before a repaint.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Vor.Core;

namespace Vor.Acad.UI
{
    /// <summary>
    /// The sheet drawn the way Excel draws it: white cells on a hairline grid, the
    /// font, the cell background, the four borders and the cell marks all read from
    /// the sheet's <see cref="CellStyle"/>, merges spanning their full area. Rows and
    /// columns arrange from the sheet's own heights and widths.
    /// </summary>
    public sealed class SheetView : FrameworkElement, IScrollInfo
    {
        // Points to device-independent pixels (96/72).
        const double PtToPx = 96.0 / 72;
        /// <summary>
        /// Header strip sizes in device-independent pixels; they are not scaled by zoom, and the
        /// line-scroll and page-scroll steps below reuse them as step sizes.
        /// </summary>
        const double HeaderH = 20, HeaderW = 40;

        static readonly Brush GridBrush = Frozen(new SolidColorBrush(Color.FromRgb(225, 225, 225)));
        static readonly Brush HeaderBg = Frozen(new SolidColorBrush(Color.FromRgb(243, 243, 243)));
        static readonly Brush HeaderSel = Frozen(new SolidColorBrush(Color.FromRgb(214, 228, 245)));
        static readonly Brush HeaderText = Frozen(new SolidColorBrush(Color.FromRgb(68, 68, 68)));
        static readonly Pen GridPen = FrozenPen(GridBrush, 1);
        static readonly Pen HeaderPen = FrozenPen(new SolidColorBrush(Color.FromRgb(200, 200, 200)), 1);
        static readonly Pen SelPen = FrozenPen(new SolidColorBrush(Color.FromRgb(33, 115, 70)), 2);
        static readonly Brush DropFill = Frozen(new SolidColorBrush(Color.FromArgb(85, 61, 139, 253)));
        static readonly Pen DropPen = FrozenPen(new SolidColorBrush(Color.FromRgb(61, 139, 253)), 2);
        static readonly Typeface HeaderFace = new Typeface("Segoe UI");
        static readonly Brush HiFill = Frozen(new SolidColorBrush(Color.FromArgb(102, 255, 213, 0)));
        static readonly Pen HiPen = FrozenPen(new SolidColorBrush(Color.FromRgb(242, 157, 0)), 2.5);

        // Indexed by CellMark; the first entry draws nothing.
        static readonly Brush[] MarkBrushes =
        {
            null,
            Frozen(new SolidColorBrush(Color.FromRgb(61, 139, 253))),
            Frozen(new SolidColorBrush(Color.FromRgb(232, 163, 23))),
            Frozen(new SolidColorBrush(Color.FromRgb(224, 106, 27))),
            Frozen(new SolidColorBrush(Color.FromRgb(217, 58, 58))),
        };

        /// <summary>
        /// Scale applied to page coordinates; the setter keeps it between 0.5 and 2.5.
        /// </summary>
        double _zoom = 1;
        public double Zoom
        {
            get => _zoom;
            set
            {
                // Clamped first, so repeated Ctrl+wheel steps stop at the limits, and a value
                // already at the limit returns early without recomputing the extent.
                value = Math.Max(0.5, Math.Min(2.5, value));
                if (Math.Abs(value - _zoom) < 1e-6) return;
                _zoom = value;
                // The extent depends on the zoom, so it and the offset clamp must be refreshed
                // before the ScrollViewer is told to re-read the scroll values.
                Extent();
                ScrollOwner?.InvalidateScrollInfo();
                InvalidateVisual();
            }
        }

        SheetModel _sheet;
        /// <summary>
        /// Each array has Count+1 entries, starting at 0; entry i is the left or top edge of
        /// zero-based column or row i. Entry i+1 minus entry i is that column's or row's size.
        /// </summary>
        double[] _x, _y;        // cumulative edges, page px at zoom 1
        /// <summary>
        /// Scroll position in view pixels at the current zoom, always kept within 0 and extent
        /// minus viewport by ClampOffset.
        /// </summary>
        Vector _offset;
        Size _viewport, _extent;

        /// <summary>
        /// Keys are absolute sheet coordinates, the same as those passed to Select and InRange, not
        /// zero-based indices.
        /// </summary>
        Dictionary<(int Row, int Col), CellMark> _marks = new();
        public void SetMarks(Dictionary<(int Row, int Col), CellMark> marks)
        {
            _marks = marks ?? new();
            InvalidateVisual();
        }

        List<(int Row, int Col)> _highlight = new();
        public void SetHighlight(List<(int Row, int Col)> cells, bool reveal)
        {
            // A null list clears the highlight. The view scrolls only when asked and when none of
            // the highlighted cells is already on screen. It then brings the first cell by row,
            // then column, into view.
            _highlight = cells ?? new();
            if (reveal && _highlight.Count > 0 && _sheet != null && !_highlight.Any(Visible))
            {
                var c = _highlight.OrderBy(c => c.Row).ThenBy(c => c.Col).First();
                Reveal(c.Row, c.Col);
            }
            InvalidateVisual();
        }

        bool Visible((int Row, int Col) c)
        {
            // A cell is visible when some part of its rectangle, merge included, lies right of the
            // row header, below the column header and inside the viewport.
            if (!_sheet.InRange(c.Row, c.Col)) return false;
            var r = CellRect(c.Row, c.Col);
            return r.Right > HeaderW && r.Bottom > HeaderH && r.Left < _viewport.Width && r.Top < _viewport.Height;
        }
        (int Row, int Col)? _selected;
        (int Row, int Col)? _drop;

        public SheetModel Sheet
        {
            get => _sheet;
            set
            {
                // Re-extracting the same tab after a drop must not lose the user's place.
                bool same = _sheet != null && value != null && _sheet.Name == value.Name;
                // Layout rebuilds the edge arrays and clamps the kept offset to the new extent, so
                // a sheet with the same name but fewer rows cannot leave the view scrolled past
                // its end.
                _sheet = value;
                Layout();
                // A different sheet name resets the scroll position and clears the selection, so
                // an old cell is not carried over to another tab.
                if (!same) { _offset = default; _selected = null; }
                ScrollOwner?.InvalidateScrollInfo();
                InvalidateVisual();
            }
        }

        public event EventHandler<CellEventArgs> CellSelected;
        public event EventHandler<CellEventArgs> CellDropped;

        public (int Row, int Col)? Selected => _selected;

        public bool CanVerticallyScroll { get; set; } = true;
        public bool CanHorizontallyScroll { get; set; } = true;

        public SheetView()
        {
            // Accepting drops and keyboard focus are both needed: drag handlers fire only with
            // AllowDrop, and OnKeyDown only reaches a focused element.
            AllowDrop = true;
            Focusable = true;
            ClipToBounds = true;
            FocusVisualStyle = null;
        }

        // ---- selection / navigation --------------------------------------

        public void Select(int row, int col, bool reveal = true)
        {
            // When Owner returns a cell, its Row and Col replace the requested position. Clicking
            // or arrowing into any part of a merge therefore selects the merge's top-left host,
            // and CellSelected reports that host.
            if (_sheet == null) return;
            var host = _sheet.Owner(row, col);   // select the merge that covers it
            if (host != null) { row = host.Row; col = host.Col; }
            _selected = (row, col);
            if (reveal) Reveal(row, col);
            InvalidateVisual();
            CellSelected?.Invoke(this, new CellEventArgs(row, col, null));
        }

        public void Refresh() => InvalidateVisual();

        // ---- layout from the sheet's own ruler ---------------------------

        void Layout()
        {
            // Widths and heights are in points and are multiplied by PtToPx. For example, a 48 pt
            // column becomes 64 px, so widths 48 and 36 give the edges 0, 64 and 112.
            if (_sheet == null) { _x = _y = null; Extent(); return; }
            _x = new double[_sheet.ColCount + 1];
            for (int c = 0; c < _sheet.ColCount; c++) _x[c + 1] = _x[c] + _sheet.ColWidths[c] * PtToPx;
            _y = new double[_sheet.RowCount + 1];
            for (int r = 0; r < _sheet.RowCount; r++) _y[r + 1] = _y[r] + _sheet.RowHeights[r] * PtToPx;
            Extent();
        }

        void Extent()
        {
            // The extent is the page size at the current zoom plus the fixed headers. For example,
            // 112 px of columns at zoom 1.5 gives 168 + 40 = 208 px wide.
            _extent = _x == null ? default : new Size(_x[_x.Length - 1] * _zoom + HeaderW, _y[_y.Length - 1] * _zoom + HeaderH);
            ClampOffset();
        }

        /// <summary>
        /// Takes absolute sheet coordinates and subtracts FirstCol or FirstRow to index the edge
        /// arrays, then scales, adds the header and removes the scroll offset to give a view
        /// coordinate.
        /// </summary>
        double ColLeft(int col) => HeaderW + _x[col - _sheet.FirstCol] * _zoom - _offset.X;
        double RowTop(int row) => HeaderH + _y[row - _sheet.FirstRow] * _zoom - _offset.Y;

        Rect CellRect(int row, int col, bool merged = true)
        {
            // Without a merge, or with merged false, the rectangle ends at the cell's own far
            // edge. A host cell extends to the edge after its last spanned row and column, clamped
            // to LastRow and LastCol. For example, a cell at the first column with MergeAcross 2
            // ends at _x[3].
            int r2 = row, c2 = col;
            if (merged)
            {
                var c = _sheet.Cell(row, col);
                if (c != null)
                {
                    r2 = Math.Min(_sheet.LastRow, row + c.MergeDown);
                    c2 = Math.Min(_sheet.LastCol, col + c.MergeAcross);
                }
            }
            double x = ColLeft(col), y = RowTop(row);
            double x2 = HeaderW + _x[c2 - _sheet.FirstCol + 1] * _zoom - _offset.X;
            double y2 = HeaderH + _y[r2 - _sheet.FirstRow + 1] * _zoom - _offset.Y;
            // The zero floor keeps the width and height non-negative even when the computed far
            // edge lies left of or above the near edge.
            return new Rect(x, y, Math.Max(0, x2 - x), Math.Max(0, y2 - y));
        }

        public (int Row, int Col)? HitTest(Point p)
        {
            // Points over either header return null. Otherwise the point is converted back to
            // zoom-1 page coordinates by undoing the header, offset and zoom, so it can be
            // searched in the edge arrays.
            if (_sheet == null || p.X < HeaderW || p.Y < HeaderH) return null;
            double px = (p.X - HeaderW + _offset.X) / _zoom, py = (p.Y - HeaderH + _offset.Y) / _zoom;
            int ci = Find(_x, px), ri = Find(_y, py);
            if (ci < 0 || ri < 0) return null;
            int row = ri + _sheet.FirstRow, col = ci + _sheet.FirstCol;
            var c = _sheet.Owner(row, col);   // a dropped chip belongs to the merge host
            return c != null ? (c.Row, c.Col) : (row, col);
        }

        /// <summary>
        /// Binary search for the largest edge index not greater than v, capped at Length-2, giving
        /// the zero-based column or row under v. Points outside the page return -1. With edges 0,
        /// 48, 48, 96 and v = 50, lo moves to 1, then 2, so the zero-width second column is passed
        /// over and index 2 is returned.
        /// </summary>
        static int Find(double[] edges, double v)
        {
            if (v < 0 || v >= edges[edges.Length - 1]) return -1;
            int lo = 0, hi = edges.Length - 2;
            while (lo < hi)
            {
                int mid = (lo + hi + 1) / 2;
                if (edges[mid] <= v) lo = mid; else hi = mid - 1;
            }
            while (lo < edges.Length - 2 && edges[lo + 1] - edges[lo] <= 0) lo++;
            return lo;
        }

        void Reveal(int row, int col)
        {
            // Nothing scrolls while the viewport is smaller than 100 by 60, for example before the
            // first arrange.
            if (_sheet == null || !_sheet.InRange(row, col) || _viewport.Width < 100 || _viewport.Height < 60) return;
            // Only the cell's own rectangle is used, so revealing a large merge scrolls just far
            // enough for its top-left cell.
            var r = CellRect(row, col, merged: false);
            double w = _viewport.Width, h = _viewport.Height;
            // The offset moves by the distance the cell lies under the header or past the edge,
            // plus HeaderH extra room. A cell with its left edge at x = 10 therefore shifts the
            // view left by 30 + 20 = 50 px.
            if (r.Left < HeaderW) SetHorizontalOffset(_offset.X - (HeaderW - r.Left) - HeaderH);
            else if (r.Right > w) SetHorizontalOffset(_offset.X + (r.Right - w) + HeaderH);
            // The same rule applies vertically: the offset moves by the overlap with the column
            // header or the bottom edge, plus HeaderH of margin.
            if (r.Top < HeaderH) SetVerticalOffset(_offset.Y - (HeaderH - r.Top) - HeaderH);
            else if (r.Bottom > h) SetVerticalOffset(_offset.Y + (r.Bottom - h) + HeaderH);
        }

        // ---- render --------------------------------------------------------

        protected override void OnRender(DrawingContext dc)
        {
            // The white fill is drawn even with no sheet, so an empty view still paints a blank
            // surface.
            var ps = RenderSize;
            dc.DrawRectangle(Brushes.White, null, new Rect(ps));
            if (_sheet == null || _x == null) return;
            double dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;

            // visible window in page coordinates
            int c0 = Math.Max(0, Find0(_x, _offset.X / _zoom)), c1 = Find0(_x, (_offset.X + ps.Width) / _zoom);
            // Find0 clamps instead of returning -1, so c0..c1 and r0..r1 are zero-based indices of
            // the first and last columns and rows touching the viewport, even when the viewport
            // extends past the page.
            int r0 = Math.Max(0, Find0(_y, _offset.Y / _zoom)), r1 = Find0(_y, (_offset.Y + ps.Height) / _zoom);
            int firstCol = _sheet.FirstCol, firstRow = _sheet.FirstRow;

            // Clips all cell drawing to the area right of and below the headers, so scrolled cells
            // never paint over the headers. It is popped before DrawHeaders.
            dc.PushClip(new RectangleGeometry(new Rect(HeaderW, HeaderH, Math.Max(0, ps.Width - HeaderW), Math.Max(0, ps.Height - HeaderH))));
            // gridlines only — Excel shows no background to a cell with no fill
            for (int c = c0; c <= Math.Min(_sheet.ColCount, c1 + 1); c++)
            {
                // The loop runs to c1+1 so the far edge of the last visible column is drawn,
                // bounded by ColCount because _x has ColCount+1 entries.
                double x = Snap(HeaderW + _x[c] * _zoom - _offset.X);
                dc.DrawLine(GridPen, new Point(x, HeaderH), new Point(x, ps.Height));
            }
            for (int r = r0; r <= Math.Min(_sheet.RowCount, r1 + 1); r++)
            {
                double y = Snap(HeaderH + _y[r] * _zoom - _offset.Y);
                dc.DrawLine(GridPen, new Point(HeaderW, y), new Point(ps.Width, y));
            }

            // merges on top of the grid, each drawn once at its full area
            var shown = new HashSet<SheetCell>();
            // The HashSet records each merge host the first time any of its cells is met. A merge
            // spanning many visible cells is then painted and queued for text only once.
            var tops = new List<(SheetCell C, Rect R)>();
            for (int r = r0; r <= r1 && r < _sheet.RowCount; r++)
                for (int c = c0; c <= c1 && c < _sheet.ColCount; c++)
                {
                    // Owner maps each visible position to the cell that covers it; positions with
                    // no cell are skipped.
                    var cell = _sheet.Owner(r + firstRow, c + firstCol);
                    if (cell == null || !shown.Add(cell)) continue;
                    var rect = CellRect(cell.Row, cell.Col);
                    var fill = cell.Style.Fill;
                    // Merged cells get a white background even without a fill, which hides the
                    // gridlines running through the merged area.
                    if (fill != null || cell.MergeAcross > 0 || cell.MergeDown > 0)
                        dc.DrawRectangle(fill != null ? Brush(fill) : Brushes.White, null, Inflate(rect, 0));
                    tops.Add((cell, rect));
                }
            // text after every background has gone down, so a neighbour's fill never paints over it
            foreach (var (cell, rect) in tops) DrawText(dc, cell, rect, dpi, c1 + firstCol);
            // Borders are drawn after all text, so a long spilled string cannot cover a
            // neighbour's border line.
            foreach (var (cell, rect) in tops) DrawBorders(dc, cell.Style, rect);
            foreach (var (k, m) in _marks)
            {
                if (!_sheet.InRange(k.Row, k.Col)) continue;
                var r = CellRect(k.Row, k.Col);
                // Marks outside the viewport are skipped before drawing; the clip would hide them
                // anyway.
                if (r.Right < HeaderW || r.Bottom < HeaderH || r.Left > ps.Width || r.Top > ps.Height) continue;
                DrawMark(dc, r, m);
            }
            foreach (var c in _highlight)
            {
                if (!_sheet.InRange(c.Row, c.Col)) continue;
                // Highlights, the drop target and the selection are inset slightly so their thick
                // pens stay inside the cell instead of being half cut by the clip or by the
                // neighbour.
                dc.DrawRectangle(HiFill, HiPen, Inflate(CellRect(c.Row, c.Col), -1.25));
            }
            if (_drop is { } d && _sheet.InRange(d.Row, d.Col))
            {
                var rect = CellRect(d.Row, d.Col);
                dc.DrawRectangle(DropFill, DropPen, Inflate(rect, -1));
            }
            if (_selected is { } s && _sheet.InRange(s.Row, s.Col))
                dc.DrawRectangle(null, SelPen, Inflate(CellRect(s.Row, s.Col), -1));

            dc.Pop();
            // Headers are drawn after the clip is removed, so they sit over the body and cover
            // anything that scrolled under them.
            DrawHeaders(dc, ps, c0, c1, r0, r1, dpi);
        }

        /// <summary>
        /// Same search as Find, but out-of-range values clamp to the first or last index instead of
        /// -1. Rendering always gets a valid row or column window even when scrolled to the very
        /// end.
        /// </summary>
        static int Find0(double[] edges, double v)
        {
            if (v <= 0) return 0;
            if (v >= edges[edges.Length - 1]) return edges.Length - 2;
            int lo = 0, hi = edges.Length - 2;
            while (lo < hi)
            {
                int mid = (lo + hi + 1) / 2;
                if (edges[mid] <= v) lo = mid; else hi = mid - 1;
            }
            return lo;
        }

        void DrawText(DrawingContext dc, SheetCell cell, Rect rect, double dpi, int lastVisibleCol)
        {
            // Formatted text is preferred; the raw value is used only when the cell has a value
            // and no text.
            string text = cell.Text ?? (cell.HasValue ? cell.Raw : null);
            if (string.IsNullOrEmpty(text) || rect.Width < 2) return;
            var st = cell.Style;
            // Numbers, booleans and errors count as numeric, which keeps them from spilling and
            // gives them their default alignment.
            bool numeric = cell.Type == "Number" || cell.Type == "Boolean" || cell.Type == "Error";
            var ft = new FormattedText(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                                       Face(st), Math.Max(1, st.FontSize * PtToPx * _zoom),
                                       Brush(st.FontColor ?? "#000000"), dpi);
            var deco = new TextDecorationCollection();
            if (st.Underline) deco.Add(TextDecorations.Underline);
            if (st.Strike) deco.Add(TextDecorations.Strikethrough);
            if (deco.Count > 0) ft.SetTextDecorations(deco);

            // An explicit horizontal alignment wins. Otherwise numbers go right, errors and
            // booleans centre, and everything else goes left.
            string ha = st.HAlign ?? (numeric ? (cell.Type == "Error" || cell.Type == "Boolean" ? "Center" : "Right") : "Left");
            // The indent adds 9 px per level at zoom 1. For example, indent 1 gives 2 + 9 = 11 px
            // from the cell edge.
            double inset = 2 * _zoom + st.Indent * 9 * _zoom;
            var clip = rect;
            // Excel lets text spill across empty neighbours without printing into them.
            if (!st.Wrap && !numeric && ha == "Left" && cell.MergeAcross == 0 && ft.Width + inset > rect.Width)
            {
                // Only the clip widens, one neighbour column at a time. The walk stops at the
                // first neighbour holding a value, once the text fits, or one column past the last
                // visible one.
                double right = rect.Right;
                for (int c = cell.Col + 1; c <= Math.Min(_sheet.LastCol, lastVisibleCol + 1); c++)
                {
                    var n = _sheet.Owner(cell.Row, c);
                    if (n != null && n.HasValue) break;
                    right += _sheet.ColWidth(c) * PtToPx * _zoom;
                    if (right - rect.Left >= ft.Width + inset) break;
                }
                // The clip is extended to the right while the text's x position stays at the
                // cell's own left inset.
                clip = new Rect(rect.Left, rect.Top, right - rect.Left, rect.Height);
            }

            // Wrapping takes precedence, so a wrapped number is never replaced by hashes.
            if (st.Wrap)
            {
                // wrapped text stays inside the cell instead of running on
                ft.MaxTextWidth = Math.Max(1, rect.Width - 2 * inset);
                ft.TextAlignment = ha == "Center" ? System.Windows.TextAlignment.Center
                                 : ha == "Right" ? System.Windows.TextAlignment.Right
                                 : System.Windows.TextAlignment.Left;
            }
            else if (numeric && ft.Width > rect.Width - 2 * inset && cell.Type == "Number")
            {
                // a number too wide for its cell shows as hashes, as Excel does
                ft = new FormattedText(new string('#', Math.Max(1, (int)(rect.Width / (6 * _zoom)))),
                    CultureInfo.CurrentCulture, FlowDirection.LeftToRight, Face(st),
                    Math.Max(1, st.FontSize * PtToPx * _zoom), Brush(st.FontColor ?? "#000000"), dpi);
            }

            // CenterAcrossSelection is centred within the cell's own rectangle.
            double x = st.Wrap ? rect.Left + inset
                : (ha == "Center" || ha == "CenterAcrossSelection") ? rect.Left + (rect.Width - ft.Width) / 2
                : ha == "Right" ? rect.Right - inset - ft.Width
                : rect.Left + inset;
            // Text sits 1 px inside the top or bottom edge for Top and the default bottom
            // alignment.
            double y = st.VAlign switch
            {
                "Top" => rect.Top + 1,
                "Center" => rect.Top + (rect.Height - ft.Height) / 2,
                _ => rect.Bottom - ft.Height - 1,   // bottom is the default
            };
            // Pushing the text's own clip means non-spilling text never draws past its cell, even
            // when it is wider than the cell.
            dc.PushClip(new RectangleGeometry(clip));
            dc.DrawText(ft, new Point(x, y));
            dc.Pop();
        }

        void DrawBorders(DrawingContext dc, CellStyle st, Rect r)
        {
            // The four sides are drawn on the full rectangle, so a merge's border follows its
            // whole area.
            Line(dc, st.Top, r.TopLeft, r.TopRight);
            Line(dc, st.Bottom, r.BottomLeft, r.BottomRight);
            Line(dc, st.Left, r.TopLeft, r.BottomLeft);
            Line(dc, st.Right, r.TopRight, r.BottomRight);
        }

        void Line(DrawingContext dc, BorderLine b, Point a, Point c)
        {
            if (!b.IsSet) return;
            // Pen width scales with zoom and never drops below 1 px. A double border is drawn as
            // one 1.3 times thicker line, so a weight-2 double line at zoom 1 is 2.6 px.
            var pen = new Pen(Brush(b.Color), Math.Max(1, b.Weight * _zoom * (b.Double ? 1.3 : 1)));
            if (b.Dashed) pen.DashStyle = DashStyles.Dash;
            // Each end is snapped independently so horizontal and vertical border lines land on
            // the same pixel centres as the gridlines.
            dc.DrawLine(pen, new Point(Snap(a.X), Snap(a.Y)), new Point(Snap(c.X), Snap(c.Y)));
        }

        void DrawMark(DrawingContext dc, Rect r, CellMark m)
        {
            // The CellMark value is the index into MarkBrushes, so values must stay within its
            // five entries.
            var b = MarkBrushes[(int)m];
            if (b == null) return;
            // The clone gets 10% opacity for a light tint, while the original brush draws the
            // outline and the corner triangle at full strength.
            var fill = b.Clone(); fill.Opacity = 0.10; fill.Freeze();
            dc.DrawRectangle(fill, new Pen(b, 1.5), Inflate(r, -1.5));
            // The corner triangle is 9 px at zoom 1 but never more than half the cell's shorter
            // side. For example, a 20 by 15 cell gets t = 7.5.
            double t = Math.Min(9 * _zoom, Math.Min(r.Width, r.Height) / 2);
            var tri = new StreamGeometry();
            using (var ctx = tri.Open())
            {
                ctx.BeginFigure(new Point(r.Right - t - 1, r.Top + 1), isFilled: true, isClosed: true);
                ctx.LineTo(new Point(r.Right - 1, r.Top + 1), false, false);
                ctx.LineTo(new Point(r.Right - 1, r.Top + 1 + t), false, false);
            }
            tri.Freeze();
            dc.DrawGeometry(b, null, tri);
        }

        /// <summary>
        /// Draws the column header band clipped to the right of the corner, and the row header band
        /// clipped below it. Each band covers the same visible range as the body. The corner square
        /// is painted last to cover where the bands meet.
        /// </summary>
        void DrawHeaders(DrawingContext dc, Size size, int c0, int c1, int r0, int r1, double dpi)
        {
            int firstCol = _sheet.FirstCol, firstRow = _sheet.FirstRow;
            dc.DrawRectangle(HeaderBg, null, new Rect(0, 0, size.Width, HeaderH));
            dc.DrawRectangle(HeaderBg, null, new Rect(0, 0, HeaderW, size.Height));
            var sel = _selected;
            const double hsz = 11;

            dc.PushClip(new RectangleGeometry(new Rect(HeaderW, 0, Math.Max(0, size.Width - HeaderW), HeaderH)));
            for (int c = c0; c <= c1 && c < _sheet.ColCount; c++)
            {
                double x1 = HeaderW + _x[c] * _zoom - _offset.X, x2 = HeaderW + _x[c + 1] * _zoom - _offset.X;
                if (x2 - x1 <= 0) continue;
                // The header of the selected cell's column is tinted; the row header gets the same
                // tint below.
                if (sel is { } s1 && s1.Col == c + firstCol) dc.DrawRectangle(HeaderSel, null, new Rect(x1, 0, x2 - x1, HeaderH));
                var ft = new FormattedText(CellRef.Column(c + firstCol), CultureInfo.InvariantCulture,
                                   FlowDirection.LeftToRight, HeaderFace, hsz, HeaderText, dpi);
                // A column label is skipped when it would not fit inside the column's width.
                if (ft.Width < x2 - x1) dc.DrawText(ft, new Point((x1 + x2 - ft.Width) / 2, (HeaderH - ft.Height) / 2));
                dc.DrawLine(HeaderPen, new Point(Snap(x2), 0), new Point(Snap(x2), HeaderH));
            }
            dc.Pop();
            dc.PushClip(new RectangleGeometry(new Rect(0, HeaderH, HeaderW, Math.Max(0, size.Height - HeaderH))));
            for (int r = r0; r <= r1 && r < _sheet.RowCount; r++)
            {
                double y1 = HeaderH + _y[r] * _zoom - _offset.Y, y2 = HeaderH + _y[r + 1] * _zoom - _offset.Y;
                if (y2 - y1 <= 0) continue;
                if (sel is { } s2 && s2.Row == r + firstRow) dc.DrawRectangle(HeaderSel, null, new Rect(0, y1, HeaderW, y2 - y1));
                var ft = new FormattedText((r + firstRow).ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture,
                                   FlowDirection.LeftToRight, HeaderFace, hsz, HeaderText, dpi);
                // A row label is drawn when the row is taller than the label's height minus 4 px,
                // so labels stay visible in rows slightly shorter than the text.
                if (ft.Height < y2 - y1 + 4) dc.DrawText(ft, new Point((HeaderW - ft.Width) / 2, (y1 + y2 - ft.Height) / 2));
                dc.DrawLine(HeaderPen, new Point(0, Snap(y2)), new Point(HeaderW, Snap(y2)));
            }
            dc.Pop();
            dc.DrawRectangle(HeaderBg, null, new Rect(0, 0, HeaderW, HeaderH));   // corner over both headers
            dc.DrawLine(HeaderPen, new Point(0, Snap(HeaderH)), new Point(size.Width, Snap(HeaderH)));
            dc.DrawLine(HeaderPen, new Point(Snap(HeaderW), 0), new Point(Snap(HeaderW), size.Height));
        }

        // ---- style cache (each resource is built once and frozen) --------

        readonly Dictionary<string, Brush> _brushes = new();
        readonly Dictionary<(string, bool, bool), Typeface> _faces = new();

        Typeface Face(CellStyle st)
        {
            // Fonts are cached by name, bold and italic. A missing name defaults to Calibri, and
            // the family string adds Segoe UI as a fallback when the named font is not installed.
            var key = (st.FontName ?? "Calibri", st.Bold, st.Italic);
            if (!_faces.TryGetValue(key, out var tf))
                _faces[key] = tf = new Typeface(new FontFamily(key.Item1 + ", Segoe UI"),
                    st.Italic ? FontStyles.Italic : FontStyles.Normal,
                    st.Bold ? FontWeights.Bold : FontWeights.Normal, FontStretches.Normal);
            return tf;
        }

        Brush Brush(string hex)
        {
            if (!_brushes.TryGetValue(hex, out var b))
            {
                // A colour string that fails to parse as FormatException falls back to black. The
                // fallback is cached under the same key, so the parse is not retried for that
                // string.
                try { b = Frozen(new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex))); }
                catch (FormatException) { b = Brushes.Black; }
                _brushes[hex] = b;
            }
            return b;
        }

        /// <summary>
        /// A negative inset larger than half a side would leave a negative size; returning
        /// Rect.Empty instead makes the caller's DrawRectangle draw nothing.
        /// </summary>
        static Rect Inflate(Rect r, double d = 0) { r.Inflate(d, d); return r.Width < 0 || r.Height < 0 ? Rect.Empty : r; }
        /// <summary>
        /// Rounding then adding 0.5 puts the line on a pixel centre, for example 10.3 becomes 10.5,
        /// so a 1 px pen covers one device pixel at 96 DPI.
        /// </summary>
        static double Snap(double v) => Math.Round(v) + 0.5;   // hairlines on the pixel grid, not blurred over it
        static Brush Frozen(SolidColorBrush b) { b.Freeze(); return b; }
        static Pen FrozenPen(Brush b, double w) { var p = new Pen(b, w); p.Freeze(); return p; }

        // ---- input ---------------------------------------------------------

        protected override void OnMouseLeftButtonDown(System.Windows.Input.MouseButtonEventArgs e)
        {
            // Focus is taken first so later arrow keys reach OnKeyDown. Clicks select without
            // scrolling because the clicked cell is already on screen.
            base.OnMouseLeftButtonDown(e);
            Focus();
            var hit = HitTest(e.GetPosition(this));
            if (hit is { } h) Select(h.Row, h.Col, reveal: false);
        }

        protected override void OnMouseRightButtonDown(System.Windows.Input.MouseButtonEventArgs e)
        {
            base.OnMouseRightButtonDown(e);
            var hit = HitTest(e.GetPosition(this));
            if (hit is { } h) Select(h.Row, h.Col, reveal: false);
        }

        /// <summary>
        /// Arrow keys, Tab and Enter move the selection; any other key returns without marking the
        /// event handled.
        /// </summary>
        protected override void OnKeyDown(System.Windows.Input.KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (_sheet == null || _selected is not { } s) return;
            var (r, c) = s;
            var cell = _sheet.Cell(r, c);
            int dr = 0, dc = 0;
            switch (e.Key)
            {
                case System.Windows.Input.Key.Left: dc = -1; break;
                // Right and Tab step past the whole width of a merge. For example, a host at
                // column 3 with MergeAcross 2 moves to column 6. Left and Up move one step, and
                // Select then resolves any covered cell to its host.
                case System.Windows.Input.Key.Tab: case System.Windows.Input.Key.Right: dc = 1 + (cell?.MergeAcross ?? 0); break;
                case System.Windows.Input.Key.Up: dr = -1; break;
                case System.Windows.Input.Key.Down: case System.Windows.Input.Key.Enter: dr = 1 + (cell?.MergeDown ?? 0); break;
                default: return;
            }
            // The target is clamped to the sheet's first and last rows and columns, so moving past
            // an edge keeps the selection on the edge cell.
            int nr = Math.Max(_sheet.FirstRow, Math.Min(_sheet.LastRow, r + dr));
            int nc = Math.Max(_sheet.FirstCol, Math.Min(_sheet.LastCol, c + dc));
            Select(nr, nc, reveal: true);
            e.Handled = true;
        }

        protected override void OnMouseWheel(System.Windows.Input.MouseWheelEventArgs e)
        {
            base.OnMouseWheel(e);
            // Ctrl+wheel scales zoom by 1.1 per notch. Shift+wheel scrolls sideways by the raw
            // delta, 120 px per standard notch. A plain wheel scrolls vertically by 0.6 of the
            // delta, 72 px per notch.
            if (System.Windows.Input.Keyboard.Modifiers.HasFlag(System.Windows.Input.ModifierKeys.Control))
                Zoom *= e.Delta > 0 ? 1.1 : 1 / 1.1;
            else if (System.Windows.Input.Keyboard.Modifiers.HasFlag(System.Windows.Input.ModifierKeys.Shift))
                SetHorizontalOffset(_offset.X - e.Delta);
            else
                SetVerticalOffset(_offset.Y - e.Delta * 0.6);
            // Marking the wheel event handled stops the parent ScrollViewer from scrolling a
            // second time.
            e.Handled = true;
        }

        // ---- chip drop target --------------------------------------------

        protected override void OnDragOver(DragEventArgs e)
        {
            // Only SourceDrag data yields a hit and a Copy effect; other data is refused.
            base.OnDragOver(e);
            (int Row, int Col)? hit = null;
            if (e.Data.GetData(SourceDrag.Format) is SourceDrag) hit = HitTest(e.GetPosition(this));
            e.Effects = hit != null ? DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = true;
            // The drop target is repainted only when the cell under the pointer changes, not on
            // every drag-over event.
            if (!Equals(hit, _drop)) { _drop = hit; InvalidateVisual(); }
            AutoScroll(e.GetPosition(this));
        }

        protected override void OnDragLeave(DragEventArgs e)
        {
            base.OnDragLeave(e);
            _drop = null;
            InvalidateVisual();
        }

        protected override void OnDrop(DragEventArgs e)
        {
            // The drop highlight is cleared whether or not the drop is accepted.
            base.OnDrop(e);
            var drag = e.Data.GetData(SourceDrag.Format) as SourceDrag;
            var hit = HitTest(e.GetPosition(this));
            _drop = null;
            InvalidateVisual();
            if (drag == null || hit == null) return;
            Select(hit.Value.Row, hit.Value.Col, reveal: false);
            e.Handled = true;
            // Row and column are copied into locals so the deferred handler gets this drop's cell.
            var (r, c) = hit.Value;
            // Raised once the drag-drop operation has finished.
            Dispatcher.BeginInvoke(new Action(() => CellDropped?.Invoke(this, new CellEventArgs(r, c, drag))));
        }

        void AutoScroll(Point p)
        {
            // Dragging within 24 px of an edge scrolls 18 px per drag-over event. The top and left
            // zones start at the headers, so the headers themselves do not scroll.
            if (p.Y > _viewport.Height - 24) SetVerticalOffset(_offset.Y + 18);
            else if (p.Y < HeaderH + 24 && p.Y > HeaderH) SetVerticalOffset(_offset.Y - 18);
            if (p.X > _viewport.Width - 24) SetHorizontalOffset(_offset.X + 18);
            else if (p.X < HeaderW + 24 && p.X > HeaderW) SetHorizontalOffset(_offset.X - 18);
        }

        // ---- IScrollInfo ---------------------------------------------------

        protected override Size MeasureOverride(Size available)
        {
            // Under an unbounded measure, for example inside a plain StackPanel, the element asks
            // for 600 by 400 instead of an infinite size.
            var s = new Size(double.IsInfinity(available.Width) ? 600 : available.Width,
                             double.IsInfinity(available.Height) ? 400 : available.Height);
            // A changed viewport may lower the maximum offset, so the offset is clamped and the
            // ScrollViewer told to re-read it.
            if (s != _viewport) { _viewport = s; ClampOffset(); ScrollOwner?.InvalidateScrollInfo(); }
            return s;
        }

        protected override Size ArrangeOverride(Size final)
        {
            if (final != _viewport) { _viewport = final; ClampOffset(); ScrollOwner?.InvalidateScrollInfo(); }
            return final;
        }

        void ClampOffset()
        {
            // The maximum offset is extent minus viewport, never below zero. For example, an
            // extent of 1000 and a viewport of 600 limit X to 0..400.
            double mx = Math.Max(0, _extent.Width - _viewport.Width), my = Math.Max(0, _extent.Height - _viewport.Height);
            _offset = new Vector(Math.Max(0, Math.Min(mx, _offset.X)), Math.Max(0, Math.Min(my, _offset.Y)));
        }

        public double ExtentWidth => _extent.Width;
        public double ExtentHeight => _extent.Height;
        public double ViewportWidth => _viewport.Width;
        public double ViewportHeight => _viewport.Height;
        public double HorizontalOffset => _offset.X;
        public double VerticalOffset => _offset.Y;
        public ScrollViewer ScrollOwner { get; set; }

        /// <summary>
        /// Line steps use the header sizes: 20 px vertically and 40 px horizontally.
        /// </summary>
        public void LineUp() => SetVerticalOffset(_offset.Y - HeaderH);
        public void LineDown() => SetVerticalOffset(_offset.Y + HeaderH);
        public void LineLeft() => SetHorizontalOffset(_offset.X - HeaderW);
        public void LineRight() => SetHorizontalOffset(_offset.X + HeaderW);
        /// <summary>
        /// A vertical page keeps HeaderW (40 px) of overlap, and a horizontal page keeps 60 px, so
        /// some context stays on screen.
        /// </summary>
        public void PageUp() => SetVerticalOffset(_offset.Y - _viewport.Height + HeaderW);
        public void PageDown() => SetVerticalOffset(_offset.Y + _viewport.Height - HeaderW);
        public void PageLeft() => SetHorizontalOffset(_offset.X - _viewport.Width + 60);
        public void PageRight() => SetHorizontalOffset(_offset.X + _viewport.Width - 60);
        public void MouseWheelUp() => SetVerticalOffset(_offset.Y - 60);
        public void MouseWheelDown() => SetVerticalOffset(_offset.Y + 60);
        public void MouseWheelLeft() => SetHorizontalOffset(_offset.X - 60);
        public void MouseWheelRight() => SetHorizontalOffset(_offset.X + 60);

        public void SetHorizontalOffset(double offset)
        {
            // Any value can be passed in; ClampOffset pulls it into range before the ScrollViewer
            // and the render read it.
            _offset.X = offset;
            ClampOffset();
            ScrollOwner?.InvalidateScrollInfo();
            InvalidateVisual();
        }

        public void SetVerticalOffset(double offset)
        {
            _offset.Y = offset;
            ClampOffset();
            ScrollOwner?.InvalidateScrollInfo();
            InvalidateVisual();
        }

        /// <summary>
        /// Returns the rectangle without scrolling; bringing cells into view is done only by
        /// Reveal.
        /// </summary>
        public Rect MakeVisible(Visual visual, Rect rectangle) => rectangle;
    }
}
