/*
 * Converts between column numbers and letters, and between A1-style text and a sheet, row and
 * column. RefersTo produces the absolute, sheet-qualified form, which TryParse also accepts.
 */
using System;
using System.Globalization;
using System.Text;

namespace Vor.Core
{
    /// <summary>Ссылка на ячейку: «Итоги!$D$27» ↔ (лист, строка, колонка). Диапазоны не поддерживаются.</summary>
    public static class CellRef
    {
        public static string Column(int col)
        {
            var sb = new StringBuilder();
            // Works in bijective base 26: 28 gives remainder 1 ('B'), then 0 ('A'), so the result
            // is "AB". Zero or a negative number yields an empty string.
            while (col > 0) { int r = (col - 1) % 26; sb.Insert(0, (char)('A' + r)); col = (col - 1) / 26; }
            return sb.ToString();
        }

        public static string Address(int row, int col) => Column(col) + row.ToString(CultureInfo.InvariantCulture);

        /// <summary><c>sheet</c> — null, если в ссылке нет имени листа.</summary>
        public static bool TryParse(string text, out string sheet, out int row, out int col)
        {
            sheet = null; row = col = 0;
            if (string.IsNullOrWhiteSpace(text)) return false;
            var s = text.Trim();
            if (s.StartsWith("=")) s = s.Substring(1);
            // The split is at the last '!', so a sheet name that itself contains '!' stays whole.
            int bang = s.LastIndexOf('!');
            if (bang >= 0)
            {
                sheet = s.Substring(0, bang);
                // Surrounding quotes are removed and doubled quotes are turned back into one.
                if (sheet.Length >= 2 && sheet[0] == '\'' && sheet[sheet.Length - 1] == '\'') sheet = sheet.Substring(1, sheet.Length - 2).Replace("''", "'");
                s = s.Substring(bang + 1);
            }
            s = s.Replace("$", "");
            int i = 0;
            // < 128 — только латинские буквы.
            for (; i < s.Length && char.IsLetter(s[i]) && s[i] < 128; i++) col = col * 26 + (char.ToUpperInvariant(s[i]) - 'A' + 1);
            // Fails when there are no leading letters or nothing after them, as with "D" or "27".
            if (i == 0 || i == s.Length) return false;
            // NumberStyles.None rejects signs, spaces and decimals in the row part.
            if (!int.TryParse(s.Substring(i), NumberStyles.None, CultureInfo.InvariantCulture, out row)) return false;
            return row > 0 && col > 0;
        }

        /// <summary>Полная форма для вывода наружу: «='Итоги'!$D$27».</summary>
        public static string RefersTo(string sheet, int row, int col) => "=" + QuoteSheet(sheet) + "!$" + Column(col) + "$" + row.ToString(CultureInfo.InvariantCulture);

        public static string QuoteSheet(string sheet)
        {
            // Every name is quoted, even a plain one, and null becomes ''.
            return "'" + (sheet ?? "").Replace("'", "''") + "'";
        }
    }
}
