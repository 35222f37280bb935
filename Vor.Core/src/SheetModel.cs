/*
 * Reads one SpreadsheetML 2003 worksheet into a sparse cell map plus per-row and per-column size
 * arrays. Parse first resolves named styles through their Parent chains, then sizes the grid and
 * applies the Column and Row sizes. Last, it creates a SheetCell for each Cell element, shifted by
 * firstRow and firstCol into document coordinates. A merged cell is stored only at its top-left
 * cell, and every other covered position points to it through a second map, which Owner consults
 * before Cell. Add and Set edit the cell map afterwards without touching merges or sizes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace Vor.Core
{
    /// <summary>Стиль оформления ячейки. null у цвета фона — «нет заливки».</summary>
    public sealed class CellStyle
    {
        public bool Bold, Italic, Underline, Strike, Wrap;
        public string FontName = "Calibri";
        public double FontSize = 11.0;
        /// <summary>Цвет текста — в #RRGGBB.</summary>
        public string FontColor;
        public string Fill;             // #RRGGBB или null
        public string HAlign;           // Left|Center|Right|… / null = General
        public string VAlign = "Bottom";
        public int Indent;
        public double Rotate;
        public string NumberFormat;
        public BorderLine Left, Top, Right, Bottom;
        /// <summary>
        /// This is a shallow copy, but every field is a value, a struct or an immutable string, so
        /// the copy can be changed without affecting the original. Parse relies on this to derive a
        /// style from a cached parent.
        /// </summary>
        public CellStyle Clone() => (CellStyle)MemberwiseClone();
    }

    public struct BorderLine
    {
        public double Weight;           // пт
        public string Color;            // #RRGGBB
        public bool Double, Dashed;
        public bool IsSet => Weight > 0;
    }

    /// <summary>Одна ячейка листа.</summary>
    public sealed class SheetCell
    {
        public int Row, Col;            // документные (Index= учтён)
        public CellStyle Style;
        public string Formula;
        public string Type;             // "Number" | "String" | null
        public string Raw;              // значение: число для Number, исходный текст для String
        public string Text;             // только для String
        /// <summary>
        /// The extra columns and rows the cell covers beyond itself; 0 and 0 mean no merge.
        /// </summary>
        public int MergeAcross, MergeDown;
        public bool HasValue => Type != null;
        public bool HasFormula => !string.IsNullOrEmpty(Formula);
        public bool IsNumber => Type == "Number";
    }

    /// <summary>
    /// Ячейки и геометрия листа Excel XML Spreadsheet (SpreadsheetML 2003):
    /// стили, ширины столбцов, высоты строк и объединения.
    /// </summary>
    public sealed class SheetModel
    {
        public string Name { get; set; }
        public bool Truncated { get; set; }
        public int FirstRow { get; private set; } = 1;
        public int FirstCol { get; private set; } = 1;
        public int RowCount { get; private set; }
        public int LastRow => FirstRow + RowCount - 1;
        public int LastCol => FirstCol + ColCount - 1;
        public int ColCount { get; private set; }
        public double[] ColWidths { get; private set; }
        public double[] RowHeights { get; private set; }
        /// <summary>
        /// Parse replaces this with the resolved "Default" style. Cells with unknown or absent
        /// style IDs, and cells created by Add, share this very instance.
        /// </summary>
        public CellStyle DefaultStyle { get; private set; } = new CellStyle();

        public IEnumerable<SheetCell> Cells => _cells.Values;

        // 20 бит на столбец (в Excel — до XFD), строка — в старших битах.
        static long Key(int r, int c) => ((long)r << 20) | (uint)c;

        /// <summary>
        /// Looks up the exact position only, so a position covered by another cell's merge returns
        /// null here.
        /// </summary>
        public SheetCell Cell(int row, int col)
        {
            SheetCell c; return _cells.TryGetValue(Key(row, col), out c) ? c : null;
        }

        /// <summary>Ячейка, закрывающая позицию: левая верхняя ячейка объединения или сама ячейка.</summary>
        public SheetCell Owner(int row, int col)
        {
            SheetCell o; return _mergedInto.TryGetValue(Key(row, col), out o) ? o : Cell(row, col);
        }

        public bool InRange(int row, int col)
            => row >= FirstRow && row <= LastRow && col >= FirstCol && col <= LastCol;

        /// <summary>
        /// Outside the grid the width is 0, the same value a hidden column gets.
        /// </summary>
        public double ColWidth(int col) => col < FirstCol || col > LastCol ? 0 : ColWidths[col - FirstCol];
        public double RowHeight(int row) => row < FirstRow || row > LastRow ? 0 : RowHeights[row - FirstRow];

        /// <summary>
        /// Unlike BindingSet.FromXml, this throws from XDocument.Parse on malformed XML. rows and
        /// cols are minimum grid sizes, and firstRow and firstCol are where the table's first cell
        /// lands.
        /// </summary>
        public static SheetModel Parse(string xml, int firstRow, int firstCol, int rows, int cols, double defaultColWidth = 48)
        {
            var doc = XDocument.Parse(xml);
            var m = new SheetModel { FirstRow = firstRow, FirstCol = firstCol };
            var root = doc.Root;

            var styleSrc = new Dictionary<string, XElement>(StringComparer.Ordinal);
            foreach (var s in root.Element(Ss + "Styles")?.Elements(Ss + "Style") ?? Enumerable.Empty<XElement>())
            {
                var id = (string)s.Attribute(Ss + "ID");
                if (id != null) styleSrc[id] = s;
            }
            var resolved = new Dictionary<string, CellStyle>(StringComparer.Ordinal);
            CellStyle Resolve(string id, int depth)
            {
                // The depth cap ends Parent cycles and long chains by falling back to
                // m.DefaultStyle. While "Default" itself is being resolved, that is still a bare
                // CellStyle.
                if (id == null || depth > 10) return m.DefaultStyle;
                CellStyle cached; if (resolved.TryGetValue(id, out cached)) return cached;
                XElement el; if (!styleSrc.TryGetValue(id, out el)) return m.DefaultStyle;
                var parent = (string)el.Attribute(Ss + "Parent");
                // A style without Parent inherits from Default, and Default starts from a fresh
                // CellStyle. For s21 with Parent s20, s20 is resolved first, then cloned, and then
                // s21's own elements are applied.
                var st = (id == "Default" ? new CellStyle() : Resolve(parent ?? "Default", depth + 1)).Clone();
                ApplyStyle(st, el);
                // Styles are cached per ID, so each one is built once and all cells sharing an ID
                // share the instance.
                resolved[id] = st;
                return st;
            }
            m.DefaultStyle = Resolve("Default", 0);

            var ws = root.Element(Ss + "Worksheet")?.Element(Ss + "Table");
            // A row height of 15 and the defaultColWidth argument apply when the Table gives no
            // defaults.
            double rowDef = Num(ws?.Attribute(Ss + "DefaultRowHeight"), 15), colDef = Num(ws?.Attribute(Ss + "DefaultColumnWidth"), defaultColWidth);
            int exRows = (int)Num(ws?.Attribute(Ss + "ExpandedRowCount"), 0), exCols = (int)Num(ws?.Attribute(Ss + "ExpandedColumnCount"), 0);
            // The grid is the larger of the requested size and ExpandedRowCount or
            // ExpandedColumnCount, and at least 1: rows 20 with ExpandedRowCount 35 give 35 rows.
            m.RowCount = Math.Max(1, Math.Max(rows, exRows));
            m.ColCount = Math.Max(1, Math.Max(cols, exCols));
            m.ColWidths = Enumerable.Repeat(colDef, m.ColCount).ToArray();
            m.RowHeights = Enumerable.Repeat(rowDef, m.RowCount).ToArray();
            if (ws == null) return m;

            int curCol = 0;
            foreach (var col in ws.Elements(Ss + "Column"))
            {
                // A column without Index follows the previous run, and Span counts extra columns.
                // So Index 3 with Span 2 covers columns 3 to 5, and the next unindexed Column is
                // 6.
                int idx = (int)Num(col.Attribute(Ss + "Index"), curCol + 1);
                int span = (int)Num(col.Attribute(Ss + "Span"), 0);
                bool hidden = (string)col.Attribute(Ss + "Hidden") == "1";
                var wa = col.Attribute(Ss + "Width");
                for (int i = idx; i <= idx + span; i++)
                {
                    if (i < 1 || i > m.ColCount) continue;
                    // Hidden wins over Width, and columns beyond ColCount are ignored.
                    if (hidden) m.ColWidths[i - 1] = 0;
                    else if (wa != null) m.ColWidths[i - 1] = Num(wa, colDef);
                }
                curCol = idx + span;
            }

            int curRow = 0;
            foreach (var row in ws.Elements(Ss + "Row"))
            {
                int ri = (int)Num(row.Attribute(Ss + "Index"), curRow + 1);
                int rs = (int)Num(row.Attribute(Ss + "Span"), 0);
                bool rh = (string)row.Attribute(Ss + "Hidden") == "1";
                var ha = row.Attribute(Ss + "Height");
                for (int i = ri; i <= ri + rs; i++)
                {
                    if (i < 1 || i > m.RowCount) continue;
                    if (rh) m.RowHeights[i - 1] = 0;
                    else if (ha != null) m.RowHeights[i - 1] = Num(ha, rowDef);
                }
                // This style is used for cells in this row that have no StyleID of their own.
                string rowStyleId = (string)row.Attribute(Ss + "StyleID");
                int c = 0;
                foreach (var cel in row.Elements(Ss + "Cell"))
                {
                    // An unindexed cell comes right after the previous cell and the columns its
                    // merge covers.
                    c = (int)Num(cel.Attribute(Ss + "Index"), c + 1);
                    var cell = new SheetCell
                    {
                        Row = firstRow + ri - 1, Col = firstCol + c - 1,
                        Style = Resolve((string)cel.Attribute(Ss + "StyleID") ?? rowStyleId ?? "Default", 0),
                        Formula = (string)cel.Attribute(Ss + "Formula"),
                        MergeAcross = (int)Num(cel.Attribute(Ss + "MergeAcross"), 0),
                        MergeDown = (int)Num(cel.Attribute(Ss + "MergeDown"), 0),
                    };
                    var data = cel.Element(Ss + "Data");
                    if (data != null)
                    {
                        // A Data element without Type is read as a String. Text is filled only for
                        // strings, and numbers keep their text in Raw.
                        cell.Type = (string)data.Attribute(Ss + "Type") ?? "String";
                        cell.Raw = data.Value;
                        cell.Text = cell.Type == "String" ? cell.Raw : null;
                    }
                    // A later Cell at the same position replaces the earlier one.
                    m._cells[Key(cell.Row, cell.Col)] = cell;
                    // Every covered position except the anchor maps to the anchor; where merges
                    // overlap, the later cell wins.
                    if (cell.MergeAcross > 0 || cell.MergeDown > 0)
                        for (int dr = 0; dr <= cell.MergeDown; dr++)
                            for (int dc = 0; dc <= cell.MergeAcross; dc++)
                                if (dr != 0 || dc != 0) m._mergedInto[Key(cell.Row + dr, cell.Col + dc)] = cell;
                    // Skips the columns this merge covers: MergeAcross 2 at column 1 puts the next
                    // unindexed cell at column 4.
                    c += cell.MergeAcross;
                }
                curRow = ri + rs;
            }
            return m;
        }

        /// <summary>Создать или вернуть ячейку; новая получает стиль листа по умолчанию.</summary>
        public SheetCell Add(int row, int col)
        {
            var c = Cell(row, col);
            if (c != null) return c;
            c = new SheetCell { Row = row, Col = col, Style = DefaultStyle };
            _cells[Key(row, col)] = c;
            return c;
        }

        /// <summary>Записать число с его отображаемым текстом; формула ячейки снимается.</summary>
        public SheetCell Set(int row, int col, double value, string text)
        {
            var c = Add(row, col);
            c.Type = "Number"; c.Raw = Inv.S(value); c.Text = text; c.Formula = null;
            return c;
        }

        // --- style cascade ---
        static CellStyle ApplyStyle(CellStyle st, XElement e)
        {
            // Only elements and attributes present in the XML override inherited values;
            // everything else keeps what the parent chain set.
            var a = e.Element(Ss + "Alignment");
            if (a != null)
            {
                st.HAlign = (string)a.Attribute(Ss + "Horizontal") ?? st.HAlign;
                st.VAlign = (string)a.Attribute(Ss + "Vertical") ?? st.VAlign;
                if (a.Attribute(Ss + "WrapText") != null) st.Wrap = (string)a.Attribute(Ss + "WrapText") == "1";
                st.Indent = (int)Num(a.Attribute(Ss + "Indent"), st.Indent);
                st.Rotate = Num(a.Attribute(Ss + "Rotate"), st.Rotate);
            }
            var f = e.Element(Ss + "Font");
            if (f != null)
            {
                st.FontName = (string)f.Attribute(Ss + "FontName") ?? st.FontName;
                st.FontSize = Num(f.Attribute(Ss + "Size"), st.FontSize);
                if (f.Attribute(Ss + "Bold") != null) st.Bold = (string)f.Attribute(Ss + "Bold") == "1";
                if (f.Attribute(Ss + "Italic") != null) st.Italic = (string)f.Attribute(Ss + "Italic") == "1";
                // Any Underline value other than "None" turns underlining on.
                if (f.Attribute(Ss + "Underline") != null) st.Underline = (string)f.Attribute(Ss + "Underline") != "None";
                if (f.Attribute(Ss + "StrikeThrough") != null) st.Strike = (string)f.Attribute(Ss + "StrikeThrough") == "1";
                st.FontColor = Color((string)f.Attribute(Ss + "Color")) ?? st.FontColor;
            }
            var it = e.Element(Ss + "Interior");
            if (it != null)
            {
                var patt = (string)it.Attribute(Ss + "Pattern");
                var col = Color((string)it.Attribute(Ss + "Color"));
                // Pattern "None" clears even an inherited fill. Otherwise a valid color replaces
                // the fill and an invalid one keeps it.
                st.Fill = patt == "None" ? null : (col ?? st.Fill);
            }
            var bs = e.Element(Ss + "Borders");
            if (bs != null)
                foreach (var b in bs.Elements(Ss + "Border"))
                {
                    var bl = Border(b);
                    // A listed side is replaced as a whole. Other positions are ignored, and
                    // unlisted sides keep their inherited line.
                    switch ((string)b.Attribute(Ss + "Position"))
                    {
                        case "Left":   st.Left = bl; break;
                        case "Top":    st.Top = bl; break;
                        case "Right":  st.Right = bl; break;
                        case "Bottom": st.Bottom = bl; break;
                    }
                }
            var nf = e.Element(Ss + "NumberFormat");
            if (nf?.Attribute(Ss + "Format") != null) st.NumberFormat = (string)nf.Attribute(Ss + "Format");
            return st;
        }

        static BorderLine Border(XElement b)
        {
            // A missing LineStyle counts as continuous, and "None" returns an unset line, which
            // overrides an inherited border.
            var ls = (string)b.Attribute(Ss + "LineStyle") ?? "Continuous";
            if (ls == "None") return default(BorderLine);
            double w = Num(b.Attribute(Ss + "Weight"), 1);
            // Double lines get a fixed 2.25. Other weights default to 1, and a value of 0 or below
            // becomes 0.5 so the line still counts as set. The color defaults to black.
            return new BorderLine
            {
                Weight = ls == "Double" ? 2.25 : (w <= 0 ? 0.5 : w),
                Color = Color((string)b.Attribute(Ss + "Color")) ?? "#000000",
                Double = ls == "Double",
                Dashed = ls.StartsWith("Dash") || ls == "Dot",
            };
        }

        // Принимается только #RRGGBB; иные формы — нет цвета.
        static string Color(string s)
        {
            if (string.IsNullOrEmpty(s) || s[0] != '#') return null;
            return s.Length == 7 ? s.ToUpperInvariant() : null;
        }

        static double Num(XAttribute a, double def)
        {
            // Parses with the invariant culture and Float style, and a missing or unparsable
            // attribute gives def. Callers that cast to int truncate, so "2.7" becomes 2.
            double v; return a != null && double.TryParse(a.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : def;
        }

        /// <summary>
        /// Elements and attributes are looked up only in this namespace, so attributes must carry
        /// its prefix to be read.
        /// </summary>
        static readonly XNamespace Ss = "urn:schemas-microsoft-com:office:spreadsheet";
        readonly Dictionary<long, SheetCell> _cells = new Dictionary<long, SheetCell>();
        /// <summary>
        /// Maps each covered non-anchor position to its anchor; Add and Set never update it.
        /// </summary>
        readonly Dictionary<long, SheetCell> _mergedInto = new Dictionary<long, SheetCell>();
    }
}
