using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace Vor.Acad.Excel
{
    /// <summary>
    /// Дожимает Excel так, чтобы диалоги не «проваливались» в фон: любое окно процесса Excel,
    /// кроме главного окна и заставки, выводится поверх всего. Если Excel не отвечает дольше
    /// таймаута (после появления диалога — дольше таймаута диалога), процесс завершается.
    /// </summary>
    internal sealed class ExcelWatchdog : IDisposable
    {
        /// <summary>
        /// Static, so it is shared by all instances; written by the watchdog thread and read
        /// elsewhere. It becomes null on any tick with no dialog.
        /// </summary>
        public static volatile string? LastDialog;

        public bool TimedOut { get; private set; }
        public string? DialogTitle { get; private set; }

        /// <summary>
        /// Ignored when _onlyPid is nonzero.
        /// </summary>
        readonly HashSet<int> _before;
        readonly Thread _thread;
        readonly TimeSpan _timeout;
        readonly TimeSpan _dialogTimeout;
        readonly int _onlyPid;
        readonly Stopwatch _sw = Stopwatch.StartNew();
        /// <summary>
        /// When the first dialog appeared; zero until then.
        /// </summary>
        TimeSpan _dialogAt;
        /// <summary>
        /// Taken by Dispose and by the end of a tick, so nothing is set or killed after Dispose.
        /// </summary>
        readonly object _gate = new();
        /// <summary>
        /// Volatile so the loop sees Dispose without a lock.
        /// </summary>
        volatile bool _done;

        /// <param name="onlyPid"> != 0 — следить только за этим процессом Excel; иначе — за
        /// процессами Excel, которых не было до вызова. </param>
        public ExcelWatchdog(IEnumerable<int> excelPidsBefore, TimeSpan timeout, TimeSpan dialogTimeout, int onlyPid = 0)
        {
            _onlyPid = onlyPid;
            _before = new HashSet<int>(excelPidsBefore);
            _timeout = timeout;
            _dialogTimeout = dialogTimeout;
            // Background thread, so it never keeps the host process alive.
            _thread = new Thread(Loop) { IsBackground = true, Name = "PrilaRel Excel watchdog" };
            _thread.Start();
        }

        void Loop()
        {
            var shown = new HashSet<IntPtr>();
            while (!_done)
            {
                // A 400 ms poll, so a timeout can fire up to one poll late.
                Thread.Sleep(400);
                // Checked again after sleeping, so nothing is raised after Dispose.
                if (_done) break;

                List<int> pids;
                try
                {
                    // Only the Id is kept, and each Process is disposed at once.
                    pids = Process.GetProcessesByName("EXCEL")
                        .Select(p => { var id = p.Id; p.Dispose(); return id; })
                        .Where(id => _onlyPid != 0 ? id == _onlyPid : !_before.Contains(id))
                        .ToList();
                }
                catch (Exception) { continue; }

                string? active = null;
                foreach (var pid in pids)
                {
                    foreach (var w in TopWindows(pid))
                    {
                        // главное окно Excel (XLMAIN) и заставку не трогаем
                        if (w.cls == "XLMAIN" || w.cls == "MsoSplash") continue;
                        if (string.IsNullOrWhiteSpace(w.title)) continue;

                        // Logs each window handle only once, but it is still raised on every tick.
                        if (shown.Add(w.hwnd))
                        {
                            if (DialogTitle == null) _dialogAt = _sw.Elapsed;
                            DialogTitle = w.title;
                            ExcelLog.Write($"Excel показал окно «{w.title}» ({w.cls}) — выводим на передний план");
                        }
                        // With several dialogs, the last one enumerated wins.
                        active = w.title;

                        // скрытое окно диалога показываем
                        if (!IsWindowVisible(w.hwnd)) ShowWindow(w.hwnd, SW_SHOW);
                        // окно на передний план и поверх всех
                        SetWindowPos(w.hwnd, HWND_TOPMOST, 0, 0, 0, 0,
                                     SWP_NOMOVE | SWP_NOSIZE | SWP_SHOWWINDOW);
                        SetForegroundWindow(w.hwnd);
                    }
                }

                lock (_gate)
                {
                    // Dispose may have run during this tick.
                    if (_done) break;
                    LastDialog = active;

                    // DialogTitle is never reset, so after the first dialog the dialog limit applies
                    // for good. The plain limit counts from construction, the dialog limit from the
                    // first dialog.
                    var limit = DialogTitle != null ? _dialogTimeout : _timeout;
                    if (_sw.Elapsed - _dialogAt > limit)
                    {
                        TimedOut = true;
                        ExcelLog.Write($"Excel не ответил за {_sw.Elapsed.TotalSeconds:0} с — завершаем запущенный процесс Excel");
                        // Kills only the processes matched on this tick. Failures are ignored, because
                        // a process may already have exited. The loop then ends.
                        foreach (var pid in pids)
                            try { using var p = Process.GetProcessById(pid); p.Kill(); } catch (Exception) { }
                        break;
                    }
                }
            }
        }

        static readonly IntPtr HWND_TOPMOST = new IntPtr(-1);
        const int SW_SHOW = 5;
        const uint SWP_NOMOVE = 0x0002;
        const uint SWP_NOSIZE = 0x0001;
        const uint SWP_SHOWWINDOW = 0x0040;

        delegate bool EnumProc(IntPtr hwnd, IntPtr lParam);

        [DllImport("user32.dll")] static extern bool EnumWindows(EnumProc f, IntPtr lParam);
        [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr hwnd, out uint pid);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int GetWindowText(IntPtr hwnd, StringBuilder s, int n);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int GetClassName(IntPtr hwnd, StringBuilder s, int n);
        [DllImport("user32.dll")] static extern bool IsWindowVisible(IntPtr hwnd);
        [DllImport("user32.dll")] static extern bool ShowWindow(IntPtr hwnd, int cmd);
        [DllImport("user32.dll")] static extern bool SetForegroundWindow(IntPtr hwnd);
        [DllImport("user32.dll")] static extern bool SetWindowPos(IntPtr hwnd, IntPtr after,
                                                                  int x, int y, int cx, int cy, uint flags);

        static List<(IntPtr hwnd, string title, string cls)> TopWindows(int pid)
        {
            var res = new List<(IntPtr, string, string)>();
            EnumWindows((h, l) =>
            {
                GetWindowThreadProcessId(h, out var p);
                // Returning true continues enumeration; false would stop it.
                if (p != pid) return true;

                // Titles longer than 255 characters are cut off.
                var title = new StringBuilder(256);
                GetWindowText(h, title, title.Capacity);
                var cls = new StringBuilder(128);
                GetClassName(h, cls, cls.Capacity);

                if (!IsWindowVisible(h) && cls.ToString() != "#32770"
                    && cls.ToString() != "NUIDialog"
                    && !cls.ToString().StartsWith("bosa_sdm", StringComparison.Ordinal)) return true;
                // невидимые окна пропускаем, кроме диалоговых классов (#32770, NUIDialog, bosa_sdm*)

                res.Add((h, title.ToString(), cls.ToString()));
                return true;
            }, IntPtr.Zero);
            return res;
        }

        public void Dispose()
        {
            // Does not join the thread; the loop ends within one poll.
            lock (_gate)
            {
                _done = true;
                LastDialog = null;
            }
        }
    }
}
