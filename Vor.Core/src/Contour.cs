using System;
using System.Collections.Generic;

namespace Vor.Core
{
    /// <summary>
    /// Контур (полигон): проверка самопересечения и перевод единиц чертежа в метры.
    /// Пересечения соседних сторон с общей вершиной не считаются.
    /// </summary>
    public static class Contour
    {
        // Ориентации через векторное произведение, без синусов и углов.
        public static bool SelfIntersects(IList<(double x, double y)> pts, int limit = 2000)
        {
            int n = pts.Count;
            // With fewer than 4 points no two sides are non-adjacent. Above the limit the result
            // is false without any check.
            if (n < 4 || n > limit) return false;               // O(n²): большие контуры не проверяются
            double m = 0; foreach (var p in pts) m = Math.Max(m, Math.Max(Math.Abs(p.x), Math.Abs(p.y)));
            // The tolerance scales with the largest coordinate: coordinates near 1e6 give eps
            // 1e-6, and it is never below 1e-9.
            double eps = Math.Max(1e-9, m * 1e-12);
            for (int i = 0; i < n; i++)
            {
                var a = pts[i]; var b = pts[(i + 1) % n];
                // Starting at i + 2 skips side i+1, which shares vertex b with side i.
                for (int j = i + 2; j < n; j++)
                {
                    if (i == 0 && j == n - 1) continue;           // первая и замыкающая стороны соседние
                    var c = pts[j]; var d = pts[(j + 1) % n];
                    if (Cross(a, b, c, d, eps)) return true;
                }
            }
            return false;
        }

        static bool Cross((double x, double y) a, (double x, double y) b, (double x, double y) c, (double x, double y) d, double eps)
        {
            // A quick bounding-box rejection, widened by eps, runs before the orientation tests.
            if (Math.Max(a.x, b.x) < Math.Min(c.x, d.x) - eps || Math.Max(c.x, d.x) < Math.Min(a.x, b.x) - eps
             || Math.Max(a.y, b.y) < Math.Min(c.y, d.y) - eps || Math.Max(c.y, d.y) < Math.Min(a.y, b.y) - eps) return false;
            double d1 = Orient(c, d, a), d2 = Orient(c, d, b), d3 = Orient(a, b, c), d4 = Orient(a, b, d);
            // Each segment must strictly separate the other's ends. Touching at a point or
            // overlapping collinear sides within eps does not count.
            return ((d1 > eps && d2 < -eps) || (d1 < -eps && d2 > eps)) && ((d3 > eps && d4 < -eps) || (d3 < -eps && d4 > eps));
        }

        static double Orient((double x, double y) p, (double x, double y) q, (double x, double y) r)
            => (q.x - p.x) * (r.y - p.y) - (q.y - p.y) * (r.x - p.x);

        /// <summary>Единица чертежа ($INSUNITS) — в метры; неизвестные — коэффициент 1.</summary>
        public static double UnitScale(int insunits)
        {
            // Unknown codes, including 0 (unitless), keep a scale of 1.
            switch (insunits)
            {
                case 1: return 0.0254;      // дюймы
                case 2: return 0.3048;      // футы
                case 4: return 0.001;       // мм
                case 5: return 0.01;        // см
                case 6: return 1.0;         // метры
                case 7: return 1000.0;      // километры
                case 14: return 0.1;        // дециметры
                default: return 1.0;
            }
        }
    }
}
