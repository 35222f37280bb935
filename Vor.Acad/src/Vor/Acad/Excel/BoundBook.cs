using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Vor.Core;

namespace Vor.Acad.Excel
{
    /// <summary>
    /// Привязочная книга — одна открытая книга Excel вместе с набором привязок.
    /// </summary>
    public sealed class BoundBook : IDisposable
    {
        public ExcelBook Excel { get; }

        /// <summary>Набор её привязок. Может быть пуст.</summary>
        public BindingSet Set { get; private set; }

        /// <summary>
        /// Имя чертежа, из которого записываются значения в привязанные ячейки.
        /// </summary>
        public string DrawingName { get; set; }

        public string Path => Excel.Path;

        private BoundBook(ExcelBook excel) { Excel = excel; }

        public static BoundBook Open(string path, string drawingName)
        {
            var excel = ExcelBook.Open(path);
            var book = new BoundBook(excel) { DrawingName = drawingName };
            // An unreadable or missing bindings record gives an empty set, so the book still
            // opens.
            try { book.Set = BindingSet.FromXml(excel.LoadBindingsXml()); }
            catch (Exception) { book.Set = new BindingSet(); }
            return book;
        }

        /// <summary>
        /// Имена других чертежей, у которых в книге есть привязки.
        /// </summary>
        public List<string> OtherDrawings()
        {
            // Leaves out bindings with no drawing name and those of the current drawing. Names
            // compare case-insensitively.
            return Set.Items.Select(b => b.Drawing)
                .Where(d => !string.IsNullOrEmpty(d) && !string.Equals(d, DrawingName, StringComparison.OrdinalIgnoreCase))
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        // ---------- разрешение привязок относительно текущего взятия ----------

        public List<BoundCell> Resolve(Takeoff t)
        {
            var anchors = Excel.AnchorNames();
            var result = new List<BoundCell>();
            foreach (var b in Set.Items)
            {
                var bc = new BoundCell { Binding = b, Computed = b.Compute(t), Missing = b.Missing(t).ToList() };
                // The workbook name for the binding Id is the only link to its cell. Without it,
                // or without a sheet in the address, the binding is Lost and keeps its stored
                // sheet but no row or column.
                if (!anchors.TryGetValue(b.Id, out var addr) || !CellRef.TryParse(addr, out var sheet, out var row, out var col) || sheet == null)
                {
                    bc.State = BindingState.Lost;
                    bc.Sheet = b.Sheet;
                    result.Add(bc);
                    continue;
                }
                bc.Sheet = sheet; bc.Row = row; bc.Col = col;
                ExcelBook.CellInfo cell;
                try { cell = Excel.Cell(sheet, row, col); }
                catch (ExcelException) { bc.State = BindingState.Lost; result.Add(bc); continue; }
                bc.CellValue = cell.Value;
                bc.State = StateOf(b, cell, bc.Computed);
                result.Add(bc);
            }
            return result;
        }

        /// <summary>
        /// Состояние ячейки: Formula — в ячейке формула; не число или число, разошедшееся
        /// с записанным плагином, — Edited (или Outdated, если плагин ещё ничего не записывал);
        /// иначе Ok, если значение совпадает с вычисленным из взятия, и Outdated, если нет.
        /// </summary>
        private static BindingState StateOf(Binding b, ExcelBook.CellInfo cell, double computed)
        {
            // The order matters: a formula wins over any value, and a manual edit is detected
            // before the value is compared with the takeoff.
            if (cell.HasFormula) return BindingState.Formula;
            if (!(cell.Value is double v)) return b.LastValue.HasValue ? BindingState.Edited : BindingState.Outdated;
            if (b.LastValue.HasValue && !b.IsSameValue(v)) return BindingState.Edited;
            // The tolerance is relative with a floor of 1: for 1000 the allowed gap is 1e-6, and
            // for 0.5 it is 1e-9.
            return Math.Abs(v - computed) <= 1e-9 * Math.Max(1, Math.Abs(v)) ? BindingState.Ok : BindingState.Outdated;
        }

        // ---------- привязка, обновление, отвязка ----------

        /// <summary>
        /// Привязывает выделение к ячейке. Если у ячейки уже была привязка (existing не null) —
        /// при add она расширяется. Точность по умолчанию берётся по ключам набора, если
        /// привязка новая или заменяется. Значение сразу записывается в ячейку, набор сохраняется.
        /// </summary>
        public Binding Bind(string sheet, int row, int col, IList<SourceKey> sources, bool add, Takeoff t, BoundCell existing)
        {
            var b = existing?.Binding;
            if (b == null)
            {
                // Existing names are passed so the new Id does not collide with a name already in
                // the workbook.
                b = new Binding { Id = Set.NewId(Excel.AnchorNames().Keys) };
                Set.Items.Add(b);
            }
            if (!add) b.Sources.Clear();
            // With add, keys accumulate without duplicates; otherwise the list is replaced.
            foreach (var k in sources) if (!b.Sources.Contains(k)) b.Sources.Add(k);
            // Extending an existing binding keeps the precision already chosen for it.
            if (existing == null || !add) b.Digits = Binding.DefaultDigits(b.Sources);
            Excel.SetAnchor(b.Id, sheet, row, col);
            WriteOne(b, sheet, row, col, t);
            SaveSet();
            return b;
        }

        private void WriteOne(Binding b, string sheet, int row, int col, Takeoff t)
        {
            double v = b.Compute(t);
            Excel.Write(sheet, row, col, v);
            // The remembered value lets StateOf tell a later manual change (Edited) from a stale
            // value (Outdated).
            b.LastValue = v;
            b.Updated = DateTime.Now;
            // Records this drawing as the writer; OtherDrawings relies on this.
            b.Drawing = DrawingName;
            b.Sheet = sheet;
            b.Address = CellRef.Address(row, col);
            Excel.SetNotice(sheet, row, col, Notice(b));
        }

        /// <summary>
        /// Текст примечания к ячейке: из какого чертежа записано значение и что оно значит.
        /// </summary>
        public string Notice(Binding b) =>
            $"Значение записывает плагин «ВОР в Excel» из чертежа «{DrawingName}»: {b.Describe()}, {b.Unit}. " +
            "При обновлении из чертежа ручное изменение будет заменено. Отвязать ячейку можно в окне плагина.";

        /// <summary>Обновить записанные плагином ячейки из заданного взятия; потерянные не трогать.</summary>
        public int Update(IEnumerable<BoundCell> cells, Takeoff t)
        {
            int n = 0;
            foreach (var c in cells)
            {
                // A lost binding has no row or column to write to.
                if (c.State == BindingState.Lost) continue;
                WriteOne(c.Binding, c.Sheet, c.Row, c.Col, t);
                n++;
            }
            // Nothing is recalculated or saved when no cell was written.
            if (n > 0) { Excel.Recalculate(); SaveSet(); }
            return n;
        }

        /// <summary>Отвязать: служебное имя удаляется, примечание снимается. Значение в ячейке остаётся.</summary>
        public void Unbind(BoundCell c)
        {
            Set.Items.Remove(c.Binding);
            Excel.DeleteAnchor(c.Binding.Id);
            // A lost binding has no known cell, so there is no notice to clear.
            if (c.State != BindingState.Lost) Excel.ClearNotice(c.Sheet, c.Row, c.Col);
            SaveSet();
        }

        /// <summary>Сменить привязку ячейки на другие ключи с заданными коэффициентом и точностью; без ключей — отвязать.</summary>
        public void Edit(BoundCell c, double factor, int digits, IEnumerable<SourceKey> sources, Takeoff t)
        {
            var src = sources.ToList();
            if (src.Count == 0) { Unbind(c); return; }
            c.Binding.Factor = factor; c.Binding.Digits = digits;
            c.Binding.Sources.Clear();
            c.Binding.Sources.AddRange(src);
            // A lost binding still gets its new keys, factor and precision saved, but no cell is
            // written.
            if (c.State != BindingState.Lost) WriteOne(c.Binding, c.Sheet, c.Row, c.Col, t);
            Excel.Recalculate();
            SaveSet();
        }

        /// <summary>
        /// Сохранить набор привязок в книге; пустой набор сохраняется как отсутствие привязок.
        /// </summary>
        public void SaveSet() => Excel.SaveBindingsXml(Set.Items.Count > 0 ? Set.ToXml() : null);

        public void Dispose() => Excel.Dispose();

        /// <summary>
        /// Digits are clamped to 0..10. For example, 1234.5 with 2 digits gives "1 234,50", with a
        /// space as the group separator.
        /// </summary>
        public static string Format(double v, int digits) => v.ToString("N" + Math.Max(0, Math.Min(10, digits)), CultureInfo.GetCultureInfo("ru-RU"));
    }
}
