/*
 * Binding ties a list of source keys to one spreadsheet cell. Compute sums the Takeoff value of
 * every source, multiplies the sum by Factor and rounds it to Digits, while LastValue and
 * IsSameValue tell whether the cell still holds what was last written. BindingSet keeps a sheet's
 * bindings and hands out unused ids built from NamePrefix. It also round-trips the bindings
 * through an XML string, and ToXml writes the same attributes that FromXml reads back, so a new
 * persisted field needs a change in both.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Vor.Core
{
    /// <summary>
    /// Одно соответствие источники → ячейка: значение — сумма источников с коэффициентом.
    /// LastValue — последнее записанное значение, по нему обнаруживается ручная правка.
    /// </summary>
    public sealed class Binding
    {
        /// <summary>
        /// NewId appends 1, 2, 3… to this prefix and takes the first number not in use.
        /// </summary>
        public const string NamePrefix = "PrilaRel_VOR_";
        /// <summary>Блоки считаются штуками — без знаков после запятой, остальное — два знака.</summary>
        public static int DefaultDigits(IEnumerable<SourceKey> sources)
            => sources.All(s => s.Kind == SourceKind.Blocks) ? 0 : 2;

        /// <summary>
        /// Find and NewId match ids ignoring case, and FromXml drops bindings whose id is missing
        /// or empty.
        /// </summary>
        public string Id { get; set; }
        /// <summary>
        /// FromXml adds a parsed key only when Contains does not already find it, and it discards a
        /// binding that ends up with no sources.
        /// </summary>
        public List<SourceKey> Sources { get; } = new List<SourceKey>();
        /// <summary>Коэффициент, на который умножается сумма источников.</summary>
        public double Factor { get; set; } = 1.0;
        /// <summary>
        /// Round clamps this to 0..10, and FromXml falls back to 2 when the attribute is absent or
        /// not an integer.
        /// </summary>
        public int Digits { get; set; } = 2;
        /// <summary>
        /// Null means nothing was recorded, and IsSameValue then returns false. Otherwise equality
        /// allows a relative gap of 1e-9 × max(1, |cell|), so 1000 matches 1000.0000005.
        /// </summary>
        public double? LastValue { get; set; }
        /// <summary>
        /// Stored in the "s" pattern, which keeps whole seconds only, and read back with the
        /// invariant culture.
        /// </summary>
        public DateTime? Updated { get; set; }
        /// <summary>
        /// Drawing, Sheet and Address are written only when non-empty, so an empty string comes
        /// back from FromXml as null.
        /// </summary>
        public string Drawing { get; set; }
        public string Sheet { get; set; }
        public string Address { get; set; }

        /// <summary>Итог = Σ(источники) × Factor, округлённый до Digits.</summary>
        public double Compute(Takeoff t)
            => Round(Sources.Sum(s => t.Value(s)) * Factor, Digits);

        /// <summary>
        /// Digits below 0 become 0 and above 10 become 10, and midpoints round away from zero:
        /// Round(2.5, -1) uses 0 digits and gives 3, not the 2 of banker's rounding.
        /// </summary>
        public static double Round(double v, int digits)
            => Math.Round(v, Math.Max(0, Math.Min(10, digits)), MidpointRounding.AwayFromZero);

        /// <summary>
        /// Yields the sources that t.Has rejects; the sequence is lazy and is evaluated again each
        /// time it is enumerated.
        /// </summary>
        public IEnumerable<SourceKey> Missing(Takeoff t)
            => Sources.Where(s => !t.Has(s));

        /// <summary>Единица привязки — когда все источники одной размерности (иначе пусто).</summary>
        public string Unit
        {
            get
            {
                // Duplicate units collapse, so sources that share one unit give that unit; two
                // different units, or no sources at all, give the empty string.
                var u = Sources.Select(s => s.Unit).Distinct().ToList();
                return u.Count == 1 ? u[0] : "";
            }
        }

        /// <summary>Человекочитаемая формула привязки.</summary>
        public string Describe()
        {
            var s = string.Join(" + ", Sources.Select(x => x.Title));
            // A factor within 1e-12 of one is left out. Otherwise it is printed with a decimal
            // comma and up to six decimals, so 0.5 gives "A + B × 0,5".
            if (Math.Abs(Factor - 1.0) > 1e-12) s += " × " + Factor.ToString("0.######", CultureInfo.GetCultureInfo("ru-RU"));
            return s;
        }

        /// <summary>Записанное последний раз значение не изменилось — значит, человек его не правил.</summary>
        public bool IsSameValue(double cellValue)
            => LastValue.HasValue && Math.Abs(cellValue - LastValue.Value) <= 1e-9 * Math.Max(1, Math.Abs(cellValue));
    }

    /// <summary>Набор привязок листа и его XML-представление.</summary>
    public sealed class BindingSet
    {
        public const string Namespace = "urn:prilarel:vor:1";
        static readonly System.Xml.Linq.XNamespace Ns = Namespace;

        public List<Binding> Items { get; } = new List<Binding>();

        /// <summary>
        /// Returns the first match ignoring case, or null when none matches.
        /// </summary>
        public Binding Find(string id) => Items.FirstOrDefault(b => string.Equals(b.Id, id, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Ids already in Items plus any extra taken names are excluded, so with PrilaRel_VOR_1 and
        /// PrilaRel_VOR_3 in use it returns PrilaRel_VOR_2. The id is not reserved, so two calls
        /// without adding a binding return the same value.
        /// </summary>
        public string NewId(IEnumerable<string> taken = null)
        {
            var set = new HashSet<string>(Items.Select(b => b.Id), StringComparer.OrdinalIgnoreCase);
            if (taken != null) set.UnionWith(taken);
            for (int i = 1; ; i++)
            {
                var cand = Binding.NamePrefix + i.ToString(CultureInfo.InvariantCulture);
                if (!set.Contains(cand)) return cand;
            }
        }

        public string ToXml()
        {
            var root = new System.Xml.Linq.XElement(Ns + "vor", new System.Xml.Linq.XAttribute("version", 1));
            foreach (var b in Items)
            {
                var x = new System.Xml.Linq.XElement(Ns + "b",
                    new System.Xml.Linq.XAttribute("id", b.Id),
                    new System.Xml.Linq.XAttribute("factor", Inv.S(b.Factor)),
                    new System.Xml.Linq.XAttribute("digits", b.Digits));
                if (b.LastValue.HasValue) x.Add(new System.Xml.Linq.XAttribute("last", Inv.S(b.LastValue.Value)));
                if (b.Updated.HasValue) x.Add(new System.Xml.Linq.XAttribute("updated", b.Updated.Value.ToString("s", CultureInfo.InvariantCulture)));
                if (!string.IsNullOrEmpty(b.Drawing)) x.Add(new System.Xml.Linq.XAttribute("drawing", b.Drawing));
                if (!string.IsNullOrEmpty(b.Sheet)) x.Add(new System.Xml.Linq.XAttribute("sheet", b.Sheet));
                if (!string.IsNullOrEmpty(b.Address)) x.Add(new System.Xml.Linq.XAttribute("addr", b.Address));
                // Each source becomes its own child element holding the SourceKey.Serialize text,
                // which FromXml hands to SourceKey.Parse.
                foreach (var s in b.Sources) x.Add(new System.Xml.Linq.XElement(Ns + "s", s.Serialize()));
                root.Add(x);
            }
            return new System.Xml.Linq.XDocument(new System.Xml.Linq.XDeclaration("1.0", "utf-8", null), root).ToString(System.Xml.Linq.SaveOptions.DisableFormatting);
        }

        /// <summary>Неразобранный источник пропускается, привязка без источников — тоже. Битый XML — пустой набор.</summary>
        public static BindingSet FromXml(string xml)
        {
            var set = new BindingSet();
            // Blank text and a root other than vor in Namespace also end in an empty set.
            if (string.IsNullOrWhiteSpace(xml)) return set;
            System.Xml.Linq.XDocument doc;
            try { doc = System.Xml.Linq.XDocument.Parse(xml); }
            catch (System.Xml.XmlException) { return set; }
            if (doc.Root == null || doc.Root.Name != Ns + "vor") return set;
            foreach (var e in doc.Root.Elements(Ns + "b"))
            {
                var id = (string)e.Attribute("id");
                if (string.IsNullOrEmpty(id)) continue;
                var b = new Binding
                {
                    Id = id,
                    Factor = Inv.D((string)e.Attribute("factor"), 1),
                    Digits = int.TryParse((string)e.Attribute("digits"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var d) ? d : 2,
                    Drawing = (string)e.Attribute("drawing"), Sheet = (string)e.Attribute("sheet"),
                    Address = (string)e.Attribute("addr"),
                };
                var last = (string)e.Attribute("last");
                // A NaN result leaves LastValue null, as if no value had been recorded.
                if (last != null) { b.LastValue = Inv.D(last, double.NaN); if (double.IsNaN(b.LastValue.Value)) b.LastValue = null; }
                // A missing attribute makes TryParse fail, which leaves Updated null.
                if (DateTime.TryParse((string)e.Attribute("updated"), CultureInfo.InvariantCulture, DateTimeStyles.None, out var t)) b.Updated = t;
                foreach (var s in e.Elements(Ns + "s"))
                {
                    var k = SourceKey.Parse(s.Value);
                    if (k != null && !b.Sources.Contains(k)) b.Sources.Add(k);
                }
                if (b.Sources.Count > 0) set.Items.Add(b);
            }
            return set;
        }
    }
}
