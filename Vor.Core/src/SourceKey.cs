/*
 * Identifies one quantity source for a takeoff: a layer measured as contour area, length or hatch
 * area, or the occurrences of a named block narrowed by property filters. The constructor
 * normalizes the filter so that keys built from the same pairs in any order compare and hash
 * equal, which lets keys serve as dictionary keys. Serialize and Parse round-trip a key through a
 * pipe-separated string with backslash escaping. Title builds the display text and uses BlockProps
 * to shorten property names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Vor.Core
{
    public enum SourceKind { Area, Length, Hatch, Blocks }

    /// <summary>
    /// Что брать как количество: слой (площадь/длина/штриховки)
    /// или вхождения блока заданного имени. Хэшируется и сравнивается.
    /// </summary>
    public sealed class SourceKey : IEquatable<SourceKey>
    {
        public SourceKind Kind { get; }
        /// <summary>Имя слоя или имя блока.</summary>
        public string Name { get; }
        /// <summary>Для блоков: фильтр по свойствам (пусто = все вхождения блока).</summary>
        public IReadOnlyList<KeyValuePair<string, string>> Filter { get; }

        public SourceKey(SourceKind kind, string name,
            IEnumerable<KeyValuePair<string, string>> filter = null)
        {
            Kind = kind;
            Name = name ?? "";
            // Only block keys keep a filter; for other kinds it is dropped. Duplicate keys
            // collapse to the last value given, and pairs are sorted ordinally, so {b=1, a=2, b=3}
            // becomes [a=2, b=3]; Equals relies on this fixed order.
            Filter = kind == SourceKind.Blocks && filter != null
                ? filter.GroupBy(p => p.Key, StringComparer.Ordinal).Select(g => g.Last())
                        .OrderBy(p => p.Key, StringComparer.Ordinal).ToList()
                : Array.Empty<KeyValuePair<string, string>>();
        }

        public static SourceKey Area(string layer) => new SourceKey(SourceKind.Area, layer);
        public static SourceKey Length(string layer) => new SourceKey(SourceKind.Length, layer);
        public static SourceKey Hatch(string layer) => new SourceKey(SourceKind.Hatch, layer);

        public static SourceKey Block(string name, IEnumerable<KeyValuePair<string, string>> filter = null)
            => new SourceKey(SourceKind.Blocks, name, filter);

        /// <summary>Сузить блочный ключ ещё одним свойством (выбранная в нём группа).</summary>
        public SourceKey With(string prop, string value)
        {
            // Any existing pair for prop is replaced rather than duplicated, and the constructor
            // re-sorts the list; on a non-block key the result still has no filter.
            var f = Filter.Where(p => p.Key != prop).ToList();
            f.Add(new KeyValuePair<string, string>(prop, value ?? ""));
            return new SourceKey(Kind, Name, f);
        }

        /// <summary>Единица измерения количества источника.</summary>
        public string Unit =>
            Kind == SourceKind.Blocks ? "шт" :
            Kind == SourceKind.Length ? "м" : "м²";

        public string KindTitle =>
            Kind == SourceKind.Area ? "Площадь контуров" :
            Kind == SourceKind.Length ? "Длина" :
            Kind == SourceKind.Hatch ? "Площадь штриховок" : "Блоки";

        public string Title
        {
            get
            {
                var s = KindTitle + ": " + Name;
                if (Filter.Count > 0)
                    s += " (" + string.Join("; ", Filter.Select(
                        p => BlockProps.Short(p.Key) + " = " + (p.Value.Length == 0 ? "пусто" : p.Value))) + ")";
                return s;
            }
        }

        // ---- сериализация в строку ----

        public string Serialize()
        {
            var sb = new StringBuilder();
            // Writes the kind letter, the name, then key=value pairs, all separated by pipes; a
            // block Door filtered by W=900 gives B|Door|W=900, and a name a|b is written a\|b.
            sb.Append(KindChar(Kind)).Append('|').Append(Escape(Name));
            foreach (var p in Filter)
                sb.Append('|').Append(Escape(p.Key)).Append('=').Append(Escape(p.Value));
            return sb.ToString();
        }

        public static SourceKey Parse(string text)
        {
            if (string.IsNullOrEmpty(text)) return null;
            // Split keeps escape sequences inside each piece so escaped pipes do not break fields;
            // each piece is unescaped afterwards.
            var parts = Split(text, '|');
            // Malformed text yields null rather than an exception: empty input, a missing name
            // field, or a kind field that is not a single known letter.
            if (parts.Count < 2 || parts[0].Length != 1) return null;
            SourceKind kind;
            switch (parts[0][0])
            {
                case 'A': kind = SourceKind.Area; break;
                case 'L': kind = SourceKind.Length; break;
                case 'H': kind = SourceKind.Hatch; break;
                case 'B': kind = SourceKind.Blocks; break;
                default: return null;
            }
            var filter = new List<KeyValuePair<string, string>>();
            for (int i = 2; i < parts.Count; i++)
            {
                // Each pair splits only at its first unescaped '=', so a value may contain more; a
                // piece with no '=' makes the whole parse return null.
                var kv = Split(parts[i], '=', true);
                if (kv.Count != 2) return null;
                filter.Add(new KeyValuePair<string, string>(Unescape(kv[0]), Unescape(kv[1])));
            }
            return new SourceKey(kind, Unescape(parts[1]), filter);
        }

        private static char KindChar(SourceKind k) =>
            k == SourceKind.Area ? 'A' : k == SourceKind.Length ? 'L' : k == SourceKind.Hatch ? 'H' : 'B';

        private static string Escape(string s) => (s ?? "").Replace("\\", "\\\\").Replace("|", "\\|").Replace("=", "\\=");

        private static string Unescape(string s)
        {
            var sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                // A backslash takes the next character literally; a lone trailing backslash is
                // kept as is.
                if (s[i] == '\\' && i + 1 < s.Length) { sb.Append(s[i + 1]); i++; }
                else sb.Append(s[i]);
            }
            return sb.ToString();
        }

        /// <summary>Разбивка с учётом экранирования; для формата "тип|имя|k=v=v" (once — после первого разделителя всё целиком).</summary>
        private static List<string> Split(string s, char sep, bool once = false)
        {
            var res = new List<string>();
            var cur = new StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c == '\\' && i + 1 < s.Length) { cur.Append(c).Append(s[i + 1]); i++; continue; }
                // With once set, separators after the first count as ordinary characters, so at
                // most two pieces come back.
                if (c == sep && !(once && res.Count == 1)) { res.Add(cur.ToString()); cur.Clear(); continue; }
                cur.Append(c);
            }
            res.Add(cur.ToString());
            return res;
        }

        public bool Equals(SourceKey o)
        {
            if (o == null) return false;
            // The name is compared ignoring case, while filter keys and values compare ordinally,
            // position by position, which the sorted Filter makes independent of input order.
            if (Kind != o.Kind || !string.Equals(Name, o.Name, StringComparison.OrdinalIgnoreCase)) return false;
            if (Filter.Count != o.Filter.Count) return false;
            for (int i = 0; i < Filter.Count; i++)
                if (Filter[i].Key != o.Filter[i].Key || Filter[i].Value != o.Filter[i].Value) return false;
            return true;
        }

        public override bool Equals(object obj) => Equals(obj as SourceKey);

        public override int GetHashCode()
        {
            // The name is hashed case-insensitively to stay consistent with Equals; filter pairs
            // use ordinary string hashes, matching their ordinal comparison.
            int h = (int)Kind * 397 ^ StringComparer.OrdinalIgnoreCase.GetHashCode(Name);
            foreach (var p in Filter)
                h = (h * 31) ^ p.Key.GetHashCode() ^ p.Value.GetHashCode();
            return h;
        }

        public override string ToString() => Title;
    }
}
