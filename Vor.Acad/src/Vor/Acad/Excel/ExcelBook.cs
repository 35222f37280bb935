using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using Vor.Core;

namespace Vor.Acad.Excel;

using Excel = Microsoft.Office.Interop.Excel;

/// <summary>
/// Работа с книгой Excel через COM.
///
/// Своя книга открывается в СВОЁМ скрытом экземпляре Excel без окна, предупреждений и событий.
/// Каждый вызов COM повторяется, пока Excel занят, но не дольше лимита, а сторож следит за
/// диалогами Excel, чтобы зависший вызов не держал AutoCAD.
///
/// Если книга УЖЕ открыта в Excel, подключаемся к ней через Running Object Table.
/// </summary>
public sealed class ExcelBook : IDisposable
{
    /// <summary>Поддерживаемые расширения книг Excel.</summary>
    public static readonly string[] Supported = { ".xlsx", ".xlsm", ".xlsb" };

    /// <summary>Заголовок подсказки ввода, которой плагин помечает «привязанные» ячейки.</summary>
    public const string NoticeTitle = "PrilaRel · из чертежа";

    /// <summary>Заведомо неверный пароль: книга с паролем не спрашивает его диалогом, а сразу даёт ошибку.</summary>
    private const string PasswordProbe = "\u0001PrilaRel\u0001";

    private Excel.Application? _app;
    private Excel.Workbook? _wb;
    /// <summary>Excel запущен и книга открыта плагином — закрываем их сами.</summary>
    private bool _ownApp, _ownBook;

    /// <summary>PID «своего» Excel — для сторожа и принудительного завершения.</summary>
    private uint _pid;

    /// <summary>Сторож «своего» Excel: следит за его диалогами, пока книга открыта плагином.</summary>
    private ExcelWatchdog? _monitor;

    private ExcelBook(string path) => Path = path;

    public string Path { get; }
    /// <summary>Книга открыта в пользовательском Excel — окно не скрываем и не закрываем.</summary>
    public bool InUserExcel { get; private set; }

    // ---- открытие / закрытие -------------------------------------------------

    public static ExcelBook Open(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            throw new ExcelException($"Файл не найден: {path}");
        // The full path is taken after the existence check so that the Running Object Table lookup
        // compares like with like.
        path = System.IO.Path.GetFullPath(path);

        string ext = System.IO.Path.GetExtension(path).ToLowerInvariant();
        // .xls gets its own message before the general extension check.
        if (ext == ".xls")
            throw new ExcelException(
                "Файлы .xls (Excel 97–2003) не поддерживаются: в них нельзя сохранить привязки. " +
                "Откройте файл в Excel и сохраните как «Книга Excel (*.xlsx)».");
        if (!Supported.Contains(ext))
            throw new ExcelException("Поддерживаются книги Excel: " + string.Join(", ", Supported) + ".");

        var book = new ExcelBook(path);
        var sw = Stopwatch.StartNew();
        ExcelLog.Write("Открытие " + path);
        ExcelWatchdog? dog = null;
        using var _ = new ComTimeout();
        try
        {
            // Скрытые экземпляры Excel, оставшиеся от прошлых сеансов, завершаем.
            OwnExcels.KillLeftovers();

            // Книга уже открыта в пользовательском Excel — подключаемся к ней.
            var running = FindRunning(path);
            if (running != null)
            {
                ExcelLog.Write("Книга уже открыта в Excel — подключение");
                book._wb = running;
                book._app = running.Application;
                book.InUserExcel = true;
                // The fields are set before this throw so that Dispose releases the references.
                // InUserExcel leaves the user's book and Excel open.
                if (running.ReadOnly)
                    throw new ExcelException("Книга открыта в Excel только для чтения. Закройте её в Excel и откройте заново.");
                return book;
            }

            // Запускаем СВОЙ скрытый Excel
            var type = Type.GetTypeFromProgID("Excel.Application")
                       ?? throw new ExcelException("Не найден Microsoft Excel. Для работы плагина нужен установленный Excel 2013 или новее.");

            // Сторож запускаем ДО старта: COM-активация сама может зависнуть на диалоге Excel —
            // такое ожидание сторож увидит и прервёт.
            var before = ExcelPids();
            // The watchdog covers only Open itself: 60 seconds for an unanswered start and 10
            // minutes while a dialog is shown. It is disposed in the finally block, and a separate
            // lifetime monitor takes over below.
            dog = new ExcelWatchdog(before, TimeSpan.FromSeconds(60), TimeSpan.FromMinutes(10));
            try
            {
                book._app = (Excel.Application)Activator.CreateInstance(type)!;
            }
            catch (COMException ex)
            {
                // Excel залип при старте (диалог восстановления/входа) — показываем его словами
                throw new ExcelException(Hung(dog)
                    ?? "Не удалось запустить Microsoft Excel: " + ex.Message, ex);
            }
            ExcelLog.Write($"Excel запущен ({sw.ElapsedMilliseconds} мс)");
            book._ownApp = true;

            // PID «своего» Excel: новый процесс EXCEL или владелец его окна
            var spawned = ExcelPids().Except(before).ToList();
            // Exactly one new EXCEL process means it is ours. With none or several, for example
            // another Excel starting at the same time, the owner of the application window is used
            // instead. If both fail, _pid stays 0, so there is no monitor, no kill and no exit
            // check.
            if (spawned.Count == 1) book._pid = (uint)spawned[0];
            else
            {
                try { GetWindowThreadProcessId(new IntPtr(Call(() => book._app!.Hwnd)), out book._pid); }
                catch (Exception) { /* без PID — без сторожа */ }
            }
            OwnExcels.Add(book._pid);
            var app = book._app;
            try
            {
                // Скрытый режим: без окна, предупреждений, запроса обновления связей и событий.
                WhileBusy(dog, () =>
                {
                    app!.Visible = false;
                    app.DisplayAlerts = false;
                    app.AskToUpdateLinks = false;
                    app.EnableEvents = false;
                    return 0;
                });
                // Макросы в своём экземпляре отключены (msoAutomationSecurityForceDisable).
                try { ((dynamic)app!).AutomationSecurity = 3; } catch (Exception) { }
            }
            catch (COMException ex) { throw new ExcelException(Hung(dog) ?? Busy(dog) ?? "Excel не отвечает: " + ex.Message, ex); }

            try
            {
                // The deliberately wrong password makes a protected workbook fail at once with an
                // error instead of opening a password prompt in a hidden window. UpdateLinks 0
                // keeps external links from being refreshed on open.
                book._wb = WhileBusy(dog, () => app!.Workbooks.Open(path,
                    0,              // UpdateLinks: 0 — не обновлять ссылки
                    false,          // ReadOnly
                    Type.Missing,   // Format
                    Password: PasswordProbe,
                    WriteResPassword: PasswordProbe,
                    IgnoreReadOnlyRecommended: true,
                    Notify: false,
                    AddToMru: false));
            }
            catch (COMException ex)
            {
                ExcelLog.Write($"Excel не открыл файл: {ex.HResult:X8} {ex.Message}");
                // Watchdog outcomes are checked before the password test, because the COM error
                // after a timeout or a dialog says nothing useful by itself.
                var hung = Hung(dog) ?? Busy(dog);
                if (hung != null) throw new ExcelException(hung, ex);
                if (IsPasswordError(ex))
                    throw new ExcelException("Книга защищена паролем. Откройте её в Excel (с паролем), " +
                        "затем откройте в плагине — плагин подключится к открытой книге.", ex);
                throw new ExcelException("Excel не открыл файл: " + ex.Message, ex);
            }
            ExcelLog.Write($"Книга открыта ({sw.ElapsedMilliseconds} мс)");
            book._ownBook = true;
            // This watchdog has unlimited limits and is bound to our PID. It lives until Show or
            // Dispose.
            if (book._pid != 0) book._monitor = new ExcelWatchdog([], TimeSpan.MaxValue, TimeSpan.MaxValue, (int)book._pid);

            // Файл открылся только для чтения — сохранить в него данные нельзя.
            if (Call(() => book._wb!.ReadOnly))
                throw new ExcelException("Файл занят (открыт другим пользователем или программой) или защищён от записи — " +
                                     "сохранить в него данные нельзя. Закройте его и повторите.");

            return book;
        }
        catch
        {
            // _ownApp and _ownBook are set only after each step succeeds, so Dispose closes just
            // what this call opened. A book attached in the user's Excel is released but never
            // closed.
            book.Dispose();
            throw;
        }
        finally
        {
            dog?.Dispose();
        }
    }

    // ---- помощники надёжности ------------------------------------------------

    // Excel занят (редактирование ячейки, открытый диалог) — вызов стоит повторить.
    private static bool IsBusy(COMException ex) => ex.HResult is unchecked((int)0x80010001) // RPC_E_CALL_REJECTED
        or unchecked((int)0x8001010A)  // RPC_E_SERVERCALL_RETRYLATER
        or unchecked((int)0x800AC472); // VBA_E_IGNORE

    /// <summary>
    /// Unlike Call, this waits according to the watchdog and rethrows the raw COMException, so the
    /// caller can turn it into the Hung or Busy message. The wait is 30 seconds, or 10 minutes
    /// while Excel shows a dialog. It polls every 300 ms.
    /// </summary>
    private static T WhileBusy<T>(ExcelWatchdog dog, Func<T> f)
    {
        var sw = Stopwatch.StartNew();
        bool logged = false;
        while (true)
        {
            try { return f(); }
            catch (COMException ex) when (IsBusy(ex))
            {
                // Сторож уже закрыл Excel — ждать больше нет смысла.
                if (dog.TimedOut) throw;
                // Открыт диалог — ждём ответа пользователя до десяти минут, иначе полминуты.
                var limit = dog.DialogTitle != null ? TimeSpan.FromMinutes(10) : TimeSpan.FromSeconds(30);
                // Elapsed time counts from the first attempt. When a dialog appears, the same
                // clock simply gets the longer limit.
                if (sw.Elapsed > limit) throw;
                if (!logged && dog.DialogTitle != null)
                {
                    ExcelLog.Write("Ждём ответа в окне Excel «" + dog.DialogTitle + "»");
                    logged = true;
                }
                Thread.Sleep(300);
            }
        }
    }

    /// <summary>Ошибка открытия вызвана паролем книги.</summary>
    private static bool IsPasswordError(COMException ex)
    {
        var m = ex.Message;
        // Detection goes by the error text only, so it works only for Russian or English Excel
        // messages. In any other UI language a protected book gets the generic error.
        return m.Contains("парол", StringComparison.OrdinalIgnoreCase)
            || m.Contains("password", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Человеческое объяснение занятости по открытому окну Excel — или null.</summary>
    private static string? Busy(ExcelWatchdog? dog)
        => dog?.DialogTitle is { } title
            ? "Excel ждёт ответа в окне «" + title + "». Ответьте на вопрос в этом окне " +
              "(или откройте Excel и закройте его), затем повторите открытие книги."
            : null;

    private static string? Hung(ExcelWatchdog? dog)
    {
        // A message appears only when the watchdog actually timed out and shut Excel down.
        if (dog is null || !dog.TimedOut) return null;
        return dog.DialogTitle is null
            ? "Excel не ответил за минуту и был закрыт. Попробуйте открыть книгу в Excel: " +
              "если Excel запускается с вопросом (безопасный режим, восстановление, вход в Office) — " +
              "ответьте на него и повторите открытие в плагине."
            : "Excel ждал ответа в окне «" + dog.DialogTitle + "» и был закрыт по истечении времени. " +
              "Откройте книгу в Excel, ответьте на вопрос, затем откройте её в плагине — плагин подключится к открытой книге.";
    }

    // ---- листы ---------------------------------------------------------------

    public List<string> SheetNames()
    {
        using var _ = new ComTimeout();
        var names = new List<string>();
        foreach (Excel.Worksheet ws in Call(() => _wb!.Worksheets))
        {
            // Hidden and very hidden sheets are left out.
            if (ws.Visible == Excel.XlSheetVisibility.xlSheetVisible) names.Add(ws.Name);
            Release(ws);
        }
        return names;
    }

    public string? ActiveSheetName()
    {
        using var _ = new ComTimeout();
        // When the active sheet is a chart, the cast gives null.
        try { return (_wb!.ActiveSheet as Excel.Worksheet)?.Name; }
        catch (COMException) { return null; }
    }

    private Excel.Worksheet Sheet(string name)
    {
        try { return (Excel.Worksheet)Call(() => _wb!.Worksheets[name]); }
        catch (COMException) { throw new ExcelException($"В книге нет листа «{name}» — возможно, он переименован или удалён в Excel."); }
    }

    /// <summary>Чтение одного листа. Диапазон — занятая область, но не выше разумного потолка
    /// (UsedRange иногда «задран» форматированием далеко вниз).</summary>
    public SheetModel LoadSheet(string name, int extraRows = 30, int extraCols = 6,
                                int maxRows = 5000, int maxCols = 200)
    {
        using var _ = new ComTimeout();
        var ws = Sheet(name);
        // Большая занятая область уточняется по последним непустым ячейкам.
        int usedRow = 1, usedCol = 1;
        var used = Call(() => ws.UsedRange);
        usedRow = used.Row + used.Rows.Count - 1;
        usedCol = used.Column + used.Columns.Count - 1;
        // Only a range larger than 200 rows or 30 columns is refined by searching. Math.Min can
        // only shrink it, and a 0 from LastDataIndex (nothing found or error) keeps the UsedRange
        // value.
        if (usedRow > 200 || usedCol > 30)
        {
            int dataRow = LastDataIndex(ws, Excel.XlSearchOrder.xlByRows);
            int dataCol = LastDataIndex(ws, Excel.XlSearchOrder.xlByColumns);
            ExcelLog.Write($"Лист «{name}»: занятая область до {CellRef.Address(usedRow, usedCol)}, " +
                           $"данные до {CellRef.Address(Math.Max(dataRow, 1), Math.Max(dataCol, 1))}");
            if (dataRow > 0) usedRow = Math.Min(usedRow, dataRow);
            if (dataCol > 0) usedCol = Math.Min(usedCol, dataCol);
        }
        // Example: data to row 12 gives 12+30 = 42 rows. Data to row 5 gives max(35, 40) = 40. The
        // result never exceeds maxRows. Columns: data to C (3) gives max(9, 10) = 10.
        int lastRow = Math.Min(maxRows, Math.Max(usedRow + extraRows, 40));
        int cols = Math.Min(maxCols, Math.Max(usedCol + extraCols, 10));
        // Truncated reflects only data beyond the caps. Spare rows and columns cut by a cap are
        // not flagged.
        bool truncated = usedRow > maxRows || usedCol > maxCols;
        var range = ws.Range[(Excel.Range)ws.Cells[1, 1], (Excel.Range)ws.Cells[lastRow, cols]];

        // Значения, формулы и форматы — одним вызовом, в виде XML-таблицы.
        string? xml = Call(() => (string?)range.get_Value(Excel.XlRangeValueDataType.xlRangeValueXMLSpreadsheet));
        // The width of the first column past the range is passed to Parse as the default column
        // width.
        double srcDefWidth = Call(() => (double)ws.Columns[cols + 1].Width);
        var model = SheetModel.Parse(xml, 1, 1, lastRow, cols, srcDefWidth);
        model.Name = name;
        model.Truncated = truncated;
        // Ширины столбцов; скрытые столбцы — нулевой ширины
        for (int c = 1; c <= cols; c++)
        {
            var column = (Excel.Range)ws.Columns[c];
            // Hidden is compared with "is true" because it is not a plain bool for a range that is
            // partly hidden.
            model.ColWidths[c - 1] = column.Hidden is true ? 0 : (double)column.Width;
            Release(column);
        }
        // Отображаемый текст — только для ячеек, где он нужен
        FillTexts(ws, model, model.Cells.Where(c => c.HasValue &&
                                                   (c.Type != "String" || c.HasFormula)));
        Release(range); Release(used); Release(ws);
        return model;
    }

    /// <summary>Индекс (строка или столбец) последней непустой ячейки листа — дёшево, через Find с конца.</summary>
    private static int LastDataIndex(Excel.Worksheet ws, Excel.XlSearchOrder order)
    {
        try
        {
            var cells = ws.Cells;
            var f = Call(() => cells.Find("*", Type.Missing, Excel.XlFindLookIn.xlFormulas,
                Excel.XlLookAt.xlPart, order, Excel.XlSearchDirection.xlPrevious, false, Type.Missing, Type.Missing));
            // An empty sheet makes Find return null, which gives 0.
            int idx = f == null ? 0 : order == Excel.XlSearchOrder.xlByRows ? f.Row : f.Column;
            Release(f); Release(cells);
            return idx;
        }
        catch (Exception) { return 0; }
    }

    /// <summary>Дописывает отображаемый текст (формат применяется на листе).</summary>
    private void FillTexts(Excel.Worksheet ws, SheetModel m, IEnumerable<SheetCell> cells)
    {
        foreach (var c in cells.ToList())
        {
            var range = (Excel.Range)ws.Cells[c.Row, c.Col];
            try { c.Text = Call(() => (string?)range.Text); }
            catch (COMException) { c.Text = c.Raw; }
            // Узкий столбец: Excel показывает вместо числа решётки
            if (c.Text is { Length: > 0 } && c.Text.Trim('#').Length == 0 && c.IsNumber)
                c.Text = FormatFallback(c.Raw);
            Release(range);
        }
    }

    /// <summary>Запасное форматирование числа (до двух знаков, с запятой, как в ru-RU).</summary>
    private static string FormatFallback(string raw)
    {
        if (!double.TryParse(raw, System.Globalization.NumberStyles.Float,
                             System.Globalization.CultureInfo.InvariantCulture, out var v))
            return raw;
        // Example: raw "1234.567" becomes "1234,57", and "2.5" becomes "2,5". A raw value that
        // does not parse is returned unchanged.
        return v.ToString("0.##", System.Globalization.CultureInfo.GetCultureInfo("ru-RU"));
    }

    /// <summary>Повторное чтение значений и формул листа — без форматов и размеров, намного быстрее.
    /// Возвращает изменившиеся ячейки.</summary>
    public List<SheetCell> Refresh(SheetModel m)
    {
        using var _ = new ComTimeout();
        var ws = Sheet(m.Name);
        var range = ws.Range[(Excel.Range)ws.Cells[m.FirstRow, m.FirstCol], (Excel.Range)ws.Cells[m.LastRow, m.LastCol]];
        // Один вызов COM вместо тысяч отдельных Value2: получаем двухмерный массив значений.
        if (Call<object>(() => range.Value2) is not object[,] values) return new();

        // The array from Excel is 1-based. The bounds are read rather than assumed.
        int r0 = values.GetLowerBound(0), c0 = values.GetLowerBound(1);
        int rows = values.GetLength(0), cols = values.GetLength(1);
        var changed = new List<SheetCell>();
        for (int r = 0; r < rows; r++)
            for (int c = 0; c < cols; c++)
            {
                var v = values[r0 + r, c0 + c];
                int row = m.FirstRow + r, col = m.FirstCol + c;
                var cell = m.Cell(row, col);
                if (cell == null)
                {
                    // Empty cells missing from the model are skipped. The model grows only for
                    // cells that gained a value.
                    if (v == null) continue;
                    cell = m.Add(row, col);
                }
                // The comparison with cell.Raw is textual. Doubles use the round-trip "R"
                // invariant form, and booleans become "1" or "0".
                string raw = v switch
                {
                    double d => Inv(d),
                    bool b => b ? "1" : "0",
                    null => null,
                    _ => v.ToString()!,
                };
                if (raw == cell.Raw) continue;
                cell.Raw = raw;
                // Value2 returns cell errors as integers, so anything that is not a double, string
                // or bool is typed "Error".
                cell.Type = v == null ? null : v is double ? "Number" : v is string ? "String" : v is bool ? "Boolean" : "Error";
                // The formula flag is still the old one here; FillTexts below overwrites the text
                // of a string that a formula gives.
                if (cell.Type == "String") cell.Text = raw; // текст — без лишнего вызова COM
                changed.Add(cell);
            }
        // HasFormula — только по изменившимся ячейкам
        foreach (var cell in changed)
        {
            var r = (Excel.Range)ws.Cells[cell.Row, cell.Col];
            // Value2 does not say whether a cell holds a formula, so this is checked only for
            // changed cells. Only the marker "=" is stored, not the formula text.
            try { cell.Formula = Call(() => r.HasFormula is bool b && b) ? "=" : null; }
            catch (Exception) { }
            Release(r);
        }
        FillTexts(ws, m, changed.Where(c => c.HasValue && (c.Type != "String" || c.HasFormula)));
        // Ячейки, ставшие ПУСТЫМИ, теряют и отображаемый текст
        foreach (var cell in changed.Where(c => !c.HasValue)) cell.Text = null;
        Release(range); Release(ws);
        return changed;
    }

    /// <summary>Содержимое одной ячейки листа.</summary>
    public CellInfo Cell(string sheet, int row, int col)
    {
        using var _ = new ComTimeout();
        var ws = Sheet(sheet);
        var r = (Excel.Range)ws.Cells[row, col];
        var info = new CellInfo();
        Call(() =>
        {
            info.Value = r.Value2;
            info.Text = (string?)r.Text;
            info.Formula = (r.HasFormula is bool b && b) ? r.Formula as string : null;
            var merge = r.MergeArea;
            // InMerge is true only for the covered cells of a merge, not for its top-left cell.
            info.InMerge = (r.MergeCells as bool? ?? false) && (merge.Row != row || merge.Column != col);
            // A locked cell matters only while the sheet's contents are protected.
            info.Locked = ws.ProtectContents && r.Locked is bool lck && lck;
            Release(merge);
            return 0;
        });
        Release(r);
        Release(ws);
        return info;
    }

    public sealed class CellInfo
    {
        public object? Value;
        public string? Text;
        public string? Formula;
        public bool InMerge;
        /// <summary>Ячейка закрыта защитой листа — запись откажется.</summary>
        public bool Locked;
        public bool HasFormula => !string.IsNullOrEmpty(Formula);
        public bool IsEmpty => Value == null && !HasFormula;
    }

    [DllImport("ole32.dll")]
    private static extern int GetRunningObjectTable(int reserved, out System.Runtime.InteropServices.ComTypes.IRunningObjectTable rot);
    [DllImport("ole32.dll")]
    private static extern int CreateBindCtx(int reserved, out System.Runtime.InteropServices.ComTypes.IBindCtx ctx);
    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint hwnd, out uint pid);

    // ---- чтение/запись ячеек -------------------------------------------------

    /// <summary>Записывает значение в одну ячейку.</summary>
    public void Write(string sheet, int row, int col, double value)
    {
        using var _ = new ComTimeout();
        var ws = Sheet(sheet);
        var r = (Excel.Range)ws.Cells[row, col];
        try { Call(() => { r.Value2 = value; return 0; }); }
        catch (COMException ex) { throw new ExcelException($"Excel не записал значение в {CellRef.Address(row, col)}: {ex.Message}", ex); }
        finally { Release(r); Release(ws); }
    }

    /// <summary>Пересчитывает книгу, если автоматический пересчёт в Excel выключен.</summary>
    public void Recalculate()
    {
        using var _ = new ComTimeout();
        try
        {
            // Calculate runs only when Excel is set to manual or semi-automatic recalculation.
            if (_app!.Calculation != Excel.XlCalculation.xlCalculationAutomatic)
                Call(() => { _app.Calculate(); return 0; });
        }
        catch (COMException) { /* книга останется как есть */ }
    }

    /// <summary>Имена-якоря привязок в книге. Ключ: имя Excel → RefersTo.</summary>
    public Dictionary<string, string> AnchorNames()
    {
        using var _ = new ComTimeout();
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (Excel.Name n in Call(() => _wb!.Names))
        {
            try
            {
                string name = n.Name;
                if (name.StartsWith(Binding.NamePrefix, StringComparison.OrdinalIgnoreCase))
                    map[name] = (string)n.RefersTo;
            }
            catch (COMException) { /* недоступное имя пропускаем */ }
            Release(n);
        }
        return map;
    }

    /// <summary>Создаёт (или пересоздаёт) скрытое имя-якорь на ячейку.</summary>
    public void SetAnchor(string id, string sheet, int row, int col)
    {
        using var _ = new ComTimeout();
        // The old name is removed first. DeleteAnchor ignores an id that does not exist.
        DeleteAnchor(id);
        Call(() => _wb!.Names.Add(id, RefersTo: CellRef.RefersTo(sheet, row, col), Visible: false));
    }

    public void DeleteAnchor(string id)
    {
        using var _ = new ComTimeout();
        try { var n = (Excel.Name)Call(() => _wb!.Names.Item(id)); n.Delete(); Release(n); }
        catch (COMException) { /* имени не было */ }
    }

    /// <summary>Ставит на ячейку подсказку ввода плагина. Чужую проверку данных не трогает
    /// и тогда возвращает false.</summary>
    public bool SetNotice(string sheet, int row, int col, string message)
    {
        using var timeout = new ComTimeout();
        var ws = Sheet(sheet);
        var range = (Excel.Range)ws.Cells[row, col];
        try
        {
            var v = range.Validation;
            bool has = false; string? title = null;
            // Reading Type throws when the cell has no validation, and that is how existence is
            // tested here.
            try { _ = v.Type; has = true; title = v.InputTitle as string; } catch (COMException) { }
            // Validation set by the user or any other tool keeps its rules, and the caller gets
            // false.
            if (has && !string.Equals(title, NoticeTitle, StringComparison.Ordinal)) return false;  // чужое — не трогаем
            if (has) v.Delete();
            v.Add(Excel.XlDVType.xlValidateInputOnly, Type.Missing);
            v.IgnoreBlank = true;
            v.InputTitle = NoticeTitle;
            // Example: a 300-character message is cut to 249 characters plus "…", 250 in all.
            v.InputMessage = message.Length <= 250 ? message : message[..249] + "…";
            v.ShowInput = true;
            v.ShowError = false;
            Release(v);
            return true;
        }
        catch (COMException) { return false; }
        finally { Release(range); Release(ws); }
    }

    /// <summary>Снимает подсказку, если она наша (проверки пользователя — никогда).</summary>
    public void ClearNotice(string sheet, int row, int col)
    {
        using var _ = new ComTimeout();
        try
        {
            var ws = Sheet(sheet);
            var range = (Excel.Range)ws.Cells[row, col];
            var v = range.Validation;
            try { if (v.InputTitle is string t && t == NoticeTitle) v.Delete(); }
            catch (COMException) { /* нечего снимать */ }
            Release(v); Release(range); Release(ws);
        }
        catch (Exception ex) when (ex is COMException or ExcelException) { }
    }

    /// <summary>XML привязок из пользовательской XML-части книги — или null.</summary>
    public string? LoadBindingsXml()
    {
        using var _ = new ComTimeout();
        // Only the first part in the plugin's namespace is read. No part gives null.
        dynamic parts = Call<object>(() => ((dynamic)_wb!).CustomXMLParts.SelectByNamespace(BindingSet.Namespace));
        try
        {
            return Call<string?>(() => parts.Count > 0 ? (string?)parts[1].XML : null);
        }
        finally { Release(parts); }
    }

    public void SaveBindingsXml(string? xml)
    {
        using var _ = new ComTimeout();
        Call(() =>
        {
            dynamic parts = ((dynamic)_wb!).CustomXMLParts;
            dynamic byNs = parts.SelectByNamespace(BindingSet.Namespace);
            // The loop runs backward because the 1-based collection shrinks on each Delete. Every
            // part in the namespace goes, and a null or empty xml only removes them.
            for (int i = byNs.Count; i >= 1; i--) byNs[i].Delete();
            if (!string.IsNullOrEmpty(xml)) parts.Add(xml);
            Release(byNs); Release(parts);
            return 0;
        });
    }

    /// <summary>Есть несохранённые изменения.</summary>
    public bool Dirty
    {
        // A COM error reports the book as clean.
        get { using var _ = new ComTimeout(); try { return !_wb!.Saved; } catch (COMException) { return false; } }
    }

    // ---- конец работы: сохранить / показать ----------------------------------

    /// <summary>Сохраняет книгу.</summary>
    public void Save()
    {
        using var _ = new ComTimeout();
        try { Call(() => { _wb!.Save(); return 0; }); }
        catch (COMException ex) { throw new ExcelException("Excel не сохранил книгу: " + ex.Message, ex); }
    }

    /// <summary>Показывает книгу пользователю: Excel становится видимым и переходит под его управление.</summary>
    public void Show(string? sheet = null)
    {
        using var _ = new ComTimeout();
        Call(() =>
        {
            _app!.Visible = true;
            _app.UserControl = true;
            _app.DisplayAlerts = true;
            _app.EnableEvents = true;
            // Макросы — по настройкам безопасности Excel (msoAutomationSecurityByUI)
            try { ((dynamic)_app).AutomationSecurity = 2; } catch (Exception) { }
            if (sheet != null) { var ws = Sheet(sheet); ws.Activate(); Release(ws); }
            _wb!.Activate();
            return 0;
        });
        // Показали — Excel теперь пользовательский; сторож больше не нужен
        _ownApp = false; _ownBook = false; InUserExcel = true;
        _monitor?.Dispose(); _monitor = null;
        OwnExcels.Remove(_pid);
    }

    public bool Alive
    { get { using var timeout = new ComTimeout(); try { _ = _wb!.FullName; return true; } catch (Exception) { return false; } } }

    // ---- освобождение --------------------------------------------------------

    public void Dispose()
    {
        using var _ = new ComTimeout();
        // Закрываем свою книгу без сохранения; не ответил — Excel считается зависшим
        bool timedOut = false;
        try
        {
            // Closing gets only 2 seconds. Any failure here counts as a hung Excel, which later
            // leads to killing the process.
            if (_wb != null && _ownBook)
                Call(() => { ((Excel._Workbook)_wb).Close(false); return 0; }, 2000);
        }
        catch (Exception) { timedOut = true; }

        // Выходим из своего Excel, только если в нём не осталось книг (или он завис)
        bool quit = false;
        if (_app != null && _ownApp)
        {
            int n = 0;
            if (!timedOut)
            {
                try { n = Call(() => _app.Workbooks.Count); }
                catch (Exception) { timedOut = true; }
            }
            // Quit only when no other workbooks are left in our instance, or skip straight to the
            // kill when Excel is hung.
            if (n == 0 || timedOut)
            {
                quit = true;
                if (!timedOut)
                {
                    try { Call(() => { _app.Quit(); return 0; }); }
                    catch (Exception) { timedOut = true; }
                }
            }
        }

        _monitor?.Dispose(); _monitor = null;
        // A kill happens only for our own instance with a known PID. Otherwise the hung process is
        // left alone.
        if (timedOut && _ownApp && _pid != 0)
        {
            ExcelLog.Write("Скрытый Excel занят и не закрыл книгу — процесс завершается");
            try { using var p = Process.GetProcessById((int)_pid); p.Kill(); } catch (Exception) { }
        }

        // The RCWs are dropped and collected twice, with finalizers run in between, so no COM
        // reference keeps the Excel process alive after Quit.
        Release(_wb); Release(_app);
        _wb = null; _app = null;
        GC.Collect(); GC.WaitForPendingFinalizers(); GC.Collect();

        // После Quit процесс уходит не сразу — его дожимает фоновая задача
        if (quit && !timedOut)
        {
            uint pid = _pid;
            // This runs in the background so Dispose does not block for up to 15 seconds while the
            // process exits.
            Task.Run(() => { EnsureExited(pid); OwnExcels.Remove(pid); });
        }
        // After a timeout the process was killed or its PID is unknown, so it is no longer tracked
        // as ours.
        if (timedOut) OwnExcels.Remove(_pid);
    }

    /// <summary>Если Excel после Quit не ушёл за 15 с — завершить процесс.</summary>
    private static void EnsureExited(uint pid)
    {
        if (pid == 0) return;
        try
        {
            using var p = Process.GetProcessById((int)pid);
            if (!p.WaitForExit(15000))
            {
                ExcelLog.Write("Скрытый Excel не завершился за 15 с — завершаем принудительно");
                p.Kill();
            }
        }
        catch (Exception) { /* процесс уже ушёл */ }
    }

    private static string Inv(double d) => d.ToString("R", CultureInfo.InvariantCulture);

    private static void Release(object? o)
    {
        try
        {
            if (o != null && Marshal.IsComObject(o)) Marshal.ReleaseComObject(o);
        }
        catch (Exception) { }
    }

    /// <summary>Вызов COM с повтором, пока Excel занят, но не дольше лимита.</summary>
    private static T Call<T>(Func<T> f, int limitMs = 8000)
    {
        using var _ = new ComTimeout();
        var sw = Stopwatch.StartNew();
        while (true)
        {
            try { return f(); }
            catch (COMException ex) when (IsBusy(ex))
            {
                // The default limit is 8 seconds of retries, 150 ms apart. After that the busy
                // error becomes an ExcelException that names the dialog the watchdog last saw, if
                // there was one.
                if (sw.ElapsedMilliseconds > limitMs)
                {
                    ExcelLog.Write($"Excel занят дольше {limitMs / 1000d:0.#} с: {ex.HResult:X8}");
                    var dialog = ExcelWatchdog.LastDialog;
                    throw new ExcelException(dialog != null
                        ? "Excel ждёт ответа в окне «" + dialog + "» — ответьте на вопрос в этом окне и повторите."
                        : "Excel занят: закончите редактирование ячейки или закройте диалоговое окно в Excel и повторите.", ex);
                }
                Thread.Sleep(150);
            }
        }
    }

    /// <summary>PID всех запущенных процессов Excel.</summary>
    private static List<int> ExcelPids()
    {
        var processes = Process.GetProcessesByName("EXCEL");
        var ids = processes.Select(p => p.Id).ToList();
        foreach (var p in processes) p.Dispose();
        return ids;
    }

    /// <summary>Книга с этим путём, уже открытая в каком-либо Excel (по Running Object Table), — или null.</summary>
    private static Excel.Workbook? FindRunning(string path)
    {
        System.Runtime.InteropServices.ComTypes.IRunningObjectTable? rot = null;
        System.Runtime.InteropServices.ComTypes.IEnumMoniker? monikers = null;
        try
        {
            if (GetRunningObjectTable(0, out rot) != 0 || rot == null) return null;
            rot.EnumRunning(out monikers);
            var one = new System.Runtime.InteropServices.ComTypes.IMoniker[1];
            while (monikers.Next(1, one, IntPtr.Zero) == 0)
            {
                try
                {
                    CreateBindCtx(0, out var ctx);
                    one[0].GetDisplayName(ctx, null!, out var name);
                    Marshal.ReleaseComObject(ctx);
                    // The display name of the file moniker is compared with the path made full by
                    // GetFullPath, ignoring case.
                    if (!string.Equals(name, path, StringComparison.OrdinalIgnoreCase)) continue;
                    rot.GetObject(one[0], out var obj);
                    // A match that is not a Workbook is released, and the search goes on.
                    if (obj is Excel.Workbook wb) return wb;
                    Release(obj);
                }
                catch (Exception) { }
                finally { Release(one[0]); }
            }
            return null;
        }
        catch (Exception) { return null; }
        finally
        {
            Release(monikers);
            Release(rot);
        }
    }
}
