/*
 * Keeps a text file in the temp directory with one "pid:startTicks" key for each Excel process
 * passed to Add, so that KillLeftovers can later end the ones that are still alive and hidden.
 * Every file read and write runs under one lock. Add and KillLeftovers also drop keys whose
 * process is gone or whose start time no longer matches. File errors are swallowed: a failed load
 * gives an empty list, and a failed save leaves the file as it was.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace Vor.Acad.Excel
{
    /// <summary>
    /// Учёт экземпляров Excel, которые запустил сам плагин. Ключ учёта — pid и время запуска
    /// процесса: pid может быть выдан повторно, а время запуска живого процесса не меняется.
    /// </summary>
    internal static class OwnExcels
    {
        private static readonly object Lock = new object();

        [DllImport("user32.dll")]
        private static extern bool IsWindowVisible(IntPtr hwnd);

        private static string FilePath => Path.Combine(Path.GetTempPath(), "PrilaRel", "vor-excel-pids.txt");

        public static void Add(uint pid)
        {
            if (pid == 0) return;
            // Dead keys are pruned before the new one is appended, and Distinct stops the same pid
            // and start time from being listed twice.
            lock (Lock) Save(Load().Where(Alive).Append(Key(pid)).Distinct());
        }

        public static void Remove(uint pid)
        {
            // Matching on the "pid:" prefix removes the entry whatever start time was recorded,
            // including a "pid:0" fallback key.
            lock (Lock) Save(Load().Where(k => !k.StartsWith(pid + ":", StringComparison.Ordinal)));
        }

        /// <summary>
        /// Завершает оставшиеся от плагина экземпляры Excel, но только скрытые: процесс с
        /// видимым главным окном не трогается. Экземпляр с pid except пропускается.
        /// </summary>
        public static int KillLeftovers(uint except = 0)
        {
            int n = 0;
            lock (Lock)
            {
                foreach (var key in Load())
                {
                    // The Alive check keeps a pid that was reused by an unrelated process from
                    // being killed.
                    if (!Alive(key) || key.StartsWith(except + ":", StringComparison.Ordinal)) continue;
                    try
                    {
                        using (var p = Process.GetProcessById(int.Parse(key.Split(':')[0])))
                        {
                            // A visible main window means someone is working in that Excel, so it
                            // is left running.
                            if (p.MainWindowHandle != IntPtr.Zero && IsWindowVisible(p.MainWindowHandle)) continue;
                            p.Kill();
                            // A failure to kill or wait falls into the empty catch and is not
                            // counted in n.
                            p.WaitForExit(3000);
                            n++;
                        }
                    }
                    catch (Exception) { }
                }
                // The file is reloaded and rewritten with live keys only, so killed processes drop
                // out.
                Save(Load().Where(Alive));
            }
            if (n > 0) ExcelLog.Write($"Завершены оставшиеся скрытые Excel плагина: {n}");
            return n;
        }

        private static string Key(uint pid)
        {
            try
            {
                using (var p = Process.GetProcessById((int)pid))
                    return pid + ":" + p.StartTime.Ticks;
            }
            catch (Exception) { return pid + ":0"; }
        }

        private static bool Alive(string key)
        {
            try
            {
                var parts = key.Split(':');
                using (var p = Process.GetProcessById(int.Parse(parts[0])))
                {
                    // Both the process name and the exact start ticks must match; any exception,
                    // such as an exited process or a malformed key, counts as not alive.
                    return p.ProcessName.Equals("EXCEL", StringComparison.OrdinalIgnoreCase)
                        && p.StartTime.Ticks.ToString() == parts[1];
                }
            }
            catch (Exception) { return false; }
        }

        private static string[] Load()
        {
            try
            {
                // Lines without ':' are skipped as not being keys.
                return File.Exists(FilePath) ? File.ReadAllLines(FilePath).Where(l => l.Contains(':')).ToArray() : new string[0];
            }
            catch (Exception) { return new string[0]; }
        }

        private static void Save(IEnumerable<string> keys)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                File.WriteAllLines(FilePath, keys.ToArray());
            }
            catch (Exception) { }
        }
    }
}
