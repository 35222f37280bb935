/*
 * Accumulates a drawing takeoff: per-layer totals of contour area, line length and hatch area,
 * plus a flat list of block occurrences with their properties. The Add methods take raw drawing
 * values and convert them to meters or square meters with UnitScale. Queries then resolve a
 * SourceKey either to a stored layer total or to the blocks whose name and property filter match.
 * PropsOf and GroupBy support narrowing a block source one property at a time, and NaturalComparer
 * orders the lists so numbered names sort numerically.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Vor.Core
{
    /// <summary>Итоги по слою.</summary>
    public sealed class LayerTotal
    {
        public string Layer { get; }
        public int Count { get; internal set; }
        public double Total { get; internal set; }
        /// <summary>Число объектов, отмеченных как подозрительные.</summary>
        public int Suspicious { get; internal set; }
        internal LayerTotal(string layer) { Layer = layer; }
    }

    public sealed class BlockItem
    {
        public string Name { get; }
        public IReadOnlyDictionary<string, string> Props { get; }
        /// <summary>
        /// A missing key and a null value both read as an empty string, so an empty filter value
        /// matches blocks that lack that property.
        /// </summary>
        public string Get(string key) => Props.TryGetValue(key, out var v) ? v ?? "" : "";

        /// <summary>
        /// Every filter pair must match exactly under ordinal comparison; an empty filter matches
        /// any block.
        /// </summary>
        public bool Matches(IReadOnlyList<KeyValuePair<string, string>> filter)
        {
            foreach (var f in filter)
                if (!string.Equals(Get(f.Key), f.Value, StringComparison.Ordinal)) return false;
            return true;
        }

        public object Tag { get; set; }
        /// <summary>Множитель количества (не меньше 1).</summary>
        public int Multiplicity { get; }
        public BlockItem(string name, IDictionary<string, string> props, int multiplicity = 1)
        {
            Name = name ?? "";
            Props = props == null ? new Dictionary<string, string>() : new Dictionary<string, string>(props, StringComparer.Ordinal);
            // A multiplicity of zero or less counts as 1.
            Multiplicity = Math.Max(1, multiplicity);
        }
    }

    /// <summary>Ведомость объектов. Суммы в метрах/м²/штуках.</summary>
    public sealed class Takeoff
    {
        /// <summary>
        /// Layer names match ignoring case, so Walls and WALLS accumulate into one total that keeps
        /// the first spelling seen.
        /// </summary>
        private readonly Dictionary<string, LayerTotal> _areas = new Dictionary<string, LayerTotal>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, LayerTotal> _lengths = new Dictionary<string, LayerTotal>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, LayerTotal> _hatches = new Dictionary<string, LayerTotal>(StringComparer.OrdinalIgnoreCase);
        private readonly List<BlockItem> _blocks = new List<BlockItem>();

        /// <summary>Коэффициент приведения координат чертежа к метрам (m=1, cm=0.01, mm=0.001).
        /// Площади множатся на квадрат.</summary>
        public Takeoff(double unitScale = 1.0) { UnitScale = unitScale > 0 ? unitScale : 1.0; }
        public double UnitScale { get; }

        /// <summary>
        /// Areas use the squared scale: with centimeters (0.01), a contour of 10000 square units
        /// adds 10000 × 0.0001 = 1 m², while a 250-unit length adds 2.5 m.
        /// </summary>
        public void AddArea(string layer, double area, bool suspicious = false) => Add(_areas, layer, area * UnitScale * UnitScale, suspicious);
        public void AddHatch(string layer, double area, bool suspicious = false) => Add(_hatches, layer, area * UnitScale * UnitScale, suspicious);
        public void AddLength(string layer, double length) => Add(_lengths, layer, length * UnitScale, false);
        public void AddBlock(BlockItem b) { if (b != null) _blocks.Add(b); }

        private static void Add(Dictionary<string, LayerTotal> d, string layer, double v, bool suspicious)
        {
            // A null layer is filed under 0. Each call counts the object even when its value is
            // NaN or infinite, but only finite values enter the total, and negative values add
            // their absolute value, so -5 adds 5.
            layer = layer ?? "0";
            if (!d.TryGetValue(layer, out var t)) d[layer] = t = new LayerTotal(layer);
            t.Count++;
            if (!double.IsNaN(v) && !double.IsInfinity(v)) t.Total += Math.Abs(v);
            if (suspicious) t.Suspicious++;
        }

        public IEnumerable<LayerTotal> Areas => Sorted(_areas);
        public IEnumerable<LayerTotal> Lengths => Sorted(_lengths);
        public IEnumerable<LayerTotal> Hatches => Sorted(_hatches);
        public IReadOnlyList<BlockItem> Blocks => _blocks;

        private static IEnumerable<LayerTotal> Sorted(Dictionary<string, LayerTotal> d) =>
            d.Values.OrderBy(t => t.Layer, NaturalComparer.Instance);
        /// <summary>
        /// Block names are grouped ignoring case, shown with the spelling of the first occurrence,
        /// and counted by summed multiplicity rather than by number of occurrences.
        /// </summary>
        public IEnumerable<(string Name, int Count)> BlockNames =>
            _blocks.GroupBy(b => b.Name, StringComparer.OrdinalIgnoreCase)
                   .Select(g => (g.First().Name, Count: g.Sum(b => b.Multiplicity)))
                   .OrderBy(x => x.Name, NaturalComparer.Instance);

        /// <summary>Блоки, подходящие под источник (имя + фильтр свойств).</summary>
        public IEnumerable<BlockItem> Matching(SourceKey key) =>
            _blocks.Where(b => string.Equals(b.Name, key.Name, StringComparison.OrdinalIgnoreCase) && b.Matches(key.Filter));

        /// <summary>
        /// Свойства подходящих вхождений без уже стоящих в фильтре.
        /// Сначала свойства на «@», за ними прочие, ключ «~» — последним.
        /// </summary>
        public IEnumerable<string> PropsOf(SourceKey key)
        {
            // Keys already in the filter are excluded, since narrowing by them again adds nothing.
            // Sorting puts @-prefixed keys first, then the rest, and the BlockProps.Layer key
            // last, each group in natural order.
            var used = new HashSet<string>(key.Filter.Select(p => p.Key));
            return Matching(key).SelectMany(b => b.Props.Keys).Distinct()
                    .Where(k => !used.Contains(k))
                    .OrderBy(k => k == BlockProps.Layer ? 2 : (k[0] == '@' ? 0 : 1)).ThenBy(k => k, NaturalComparer.Instance);
        }

        /// <summary>Пункты выбранного источника по значению одного свойства (для шага «уточнить»).</summary>
        public IEnumerable<(string Value, int Count)> GroupBy(SourceKey key, string prop) =>
            Matching(key).GroupBy(b => b.Get(prop), StringComparer.Ordinal)
                   .Select(g => (g.Key, Count: g.Sum(b => b.Multiplicity))).OrderBy(x => x.Key, NaturalComparer.Instance);

        public bool Has(SourceKey key)
        {
            switch (key.Kind)
            {
                case SourceKind.Area: return _areas.ContainsKey(key.Name);
                case SourceKind.Length: return _lengths.ContainsKey(key.Name);
                case SourceKind.Hatch: return _hatches.ContainsKey(key.Name);
                default: return Matching(key).Any();
            }
        }

        public double Value(SourceKey key)
        {
            switch (key.Kind)
            {
                case SourceKind.Area: return _areas.TryGetValue(key.Name, out var a) ? a.Total : 0;
                case SourceKind.Length: return _lengths.TryGetValue(key.Name, out var l) ? l.Total : 0;
                case SourceKind.Hatch: return _hatches.TryGetValue(key.Name, out var h) ? h.Total : 0;
                // Block sources have no stored total; the value is recomputed from the matching
                // occurrences on each call.
                default: return Matching(key).Sum(b => b.Multiplicity);
            }
        }

        /// <summary>
        /// For blocks the count is the summed multiplicity, the same as Value, rather than the
        /// number of occurrences.
        /// </summary>
        public int Count(SourceKey key) =>
            key.Kind == SourceKind.Area ? (_areas.TryGetValue(key.Name, out var a) ? a.Count : 0)
            : key.Kind == SourceKind.Length ? (_lengths.TryGetValue(key.Name, out var l) ? l.Count : 0)
            : key.Kind == SourceKind.Hatch ? (_hatches.TryGetValue(key.Name, out var h) ? h.Count : 0)
            : (int)Value(key);
    }

    /// <summary>Естественное сравнение имён: числа внутри строк сравниваются как числа.</summary>
    public sealed class NaturalComparer : IComparer<string>
    {
        public static readonly NaturalComparer Instance = new NaturalComparer();
        public int Compare(string a, string b)
        {
            a = a ?? ""; b = b ?? "";
            int i = 0, j = 0;
            while (i < a.Length && j < b.Length)
            {
                if (char.IsDigit(a[i]) && char.IsDigit(b[j]))
                {
                    // Runs of digits compare as numbers: leading zeros are stripped, a longer run
                    // is larger, and runs of equal length compare digit by digit, so a2 sorts
                    // before a10 and 007 ties with 7.
                    int si = i, sj = j;
                    while (i < a.Length && char.IsDigit(a[i])) i++;
                    while (j < b.Length && char.IsDigit(b[j])) j++;
                    var na = a.Substring(si, i - si).TrimStart('0');
                    var nb = b.Substring(sj, j - sj).TrimStart('0');
                    if (na.Length != nb.Length) return na.Length.CompareTo(nb.Length);
                    int c = string.Compare(na, nb, StringComparison.Ordinal);
                    if (c != 0) return c;
                }
                else
                {
                    // Other characters compare one at a time under the current culture, ignoring
                    // case.
                    int c = string.Compare(a[i].ToString(), b[j].ToString(), StringComparison.CurrentCultureIgnoreCase);
                    if (c != 0) return c;
                    i++; j++;
                }
            }
            // When one string runs out, the one with characters left sorts later, so a sorts
            // before a1.
            return (a.Length - i).CompareTo(b.Length - j);
        }
    }
}
