/*
 * Backs a WPF panel that gathers drawing quantities and binds Excel cells to them. Quantities are
 * areas, lengths and hatches by layer, plus block counts. Collection runs through the
 * host-supplied Collect delegate: Recollect hands its result to SetData, which rebuilds the lists
 * and, when a workbook is open, re-resolves every cell binding against the new data through
 * RefreshBindings. Workbook actions run inside Guard, which turns Excel errors into messages and
 * drops a workbook whose Excel instance has died. Writes check LicenseDenied first and finish with
 * AfterWrite. The view is driven through events such as SheetChanged, MarksChanged,
 * HighlightChanged and SelectCellRequested.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;
using Obbeto.Civil.Infrastructure;
using Vor.Acad.Excel;
using Vor.Core;

namespace Vor.Acad.UI;

/// <summary>Модель панели «ВОР в Excel»: слева площади, длины, штриховки по слоям и блоки чертежа; справа лист
/// открытой книги и таблица привязок. Перетаскивание строки в ячейку и есть привязка.</summary>
public sealed class VorViewModel : ObservableObject
{
    /// <summary>
    /// Shared culture for all displayed numbers and for parsing the factor, so a comma is the
    /// decimal separator.
    /// </summary>
    internal static readonly System.Globalization.CultureInfo Ru = System.Globalization.CultureInfo.GetCultureInfo("ru-RU");

    /// <summary>
    /// Clamps the digit count to 0..6 before building the N format, so 9 becomes N6 and -1 becomes
    /// N0; for example Num(1234.5, 2) gives 1234,50 with the ru-RU group separator between the
    /// thousands.
    /// </summary>
    internal static string Num(double v, int digits) => v.ToString("N" + Math.Max(0, Math.Min(6, digits)), Ru);

    /// <summary>
    /// Takeoff shown before the first collection; SetData falls back to the same new Takeoff(1)
    /// when given null.
    /// </summary>
    private Takeoff _t = new(1);
    /// <summary>
    /// Selected tab: 0 areas, 1 lengths, 2 hatches, 3 blocks, as read by the Cat* properties,
    /// IsBlocks and EmptyText.
    /// </summary>
    private int _category;
    private string _filter = "";
    public object? LicenseView { get; set; }
    public string Version => "v" + typeof(VorViewModel).Assembly.GetName().Version!.ToString(3);
    /// <summary>Имя текущего чертежа; передаётся открытой книге.</summary>
    private string _drawingName = "";
    public string DrawingName
    {
        get => _drawingName;
        // Null becomes an empty name, and the open workbook is told only when the value really
        // changed.
        set { if (Set(ref _drawingName, value ?? "") && _book != null) _book.DrawingName = _drawingName; }
    }
    private bool _nested = true; // блоками считаются и блоки внутри блоков
    private bool _selectionScope;
    /// <summary>
    /// Feeds the closedInLengths argument of Collect; starts off.
    /// </summary>
    private bool _closedInLengths = false;
    private bool _visibleOnly;
    private bool _busy;
    private string? _status;
    /// <summary>Сбор геометрии: (selectionScope, nested, closedInLengths, visibleOnly, unitScale) → данные.</summary>
    public Func<bool, bool, bool, bool, double, Takeoff>? Collect { get; set; }
    /// <summary>Диалог выбора файла книги.</summary>
    public Func<string?>? PickFile { get; set; }
    /// <summary>Книга и лист, открытые в прошлый раз.</summary>
    public string? RememberedBook { get; set; }
    /// <summary>
    /// Used by OpenFile only when the picked file is the remembered workbook.
    /// </summary>
    public string? RememberedSheet { get; set; }
    /// <summary>Книга и лист запомнены: следующий сеанс откроется на них.</summary>
    public event Action<string, string>? BookRemembered;
    /// <summary>
    /// Asks the host to start a selection in the drawing; the answer comes back through
    /// SetSelection or PickCancelled.
    /// </summary>
    public event Action? PickRequested;
    /// <summary>
    /// Passes the source key and whether only suspicious objects of a layer should be shown.
    /// </summary>
    public event Action<SourceKey, bool>? ShowRequested;

    /// <summary>Вопрос пользователю; по умолчанию — окно сообщения.</summary>
    public Func<string, MessageBoxButton, MessageBoxImage, MessageBoxResult, MessageBoxResult> Prompt { get; set; } =
        (text, b, i, def) => MessageBox.Show(text, "ВОР в Excel", b, i, def);

    /// <summary>Причина отказа по лицензии; null — запись разрешена.</summary>
    public Func<string?> LicenseDenied { get; set; } = () => null;

    /// <summary>
    /// Each scale is metres per unit (0.001 for millimetres, 0.3048 for feet); index 3, metres, is
    /// the default unit.
    /// </summary>
    public static readonly List<UnitChoice> UnitChoices = new()
    {
        new("миллиметры", 0.001), new("сантиметры", 0.01), new("дециметры", 0.1), new("метры", 1.0),
        new("километры", 1000.0), new("дюймы", 0.0254), new("футы", 0.3048),
    };

    /// <summary>
    /// These four collections are cleared and refilled by SetData on every collection.
    /// </summary>
    public ObservableCollection<LayerRow> AreaRows { get; } = new();
    public ObservableCollection<LayerRow> LengthRows { get; } = new();
    public ObservableCollection<LayerRow> HatchRows { get; } = new();
    public ObservableCollection<BlockNode> BlockNodes { get; } = new();

    /// <summary>Состояние раскрытия узлов дерева блоков; переживает пересборку дерева.</summary>
    private readonly Dictionary<string, string> _groupState = new();

    /// <summary>
    /// The CanExecute predicates read _busy, _book, SelectedBound and FactorValue, so the code
    /// calls CommandManager.InvalidateRequerySuggested wherever those change (Busy, FactorText,
    /// SelectCell, RaiseBook).
    /// </summary>
    public VorViewModel()
    {
        OpenFileCommand = new RelayCommand(OpenFile, () => !_busy);
        // Save, update and show need an open workbook; their handlers dereference _book without a
        // check and rely on this predicate and on Guard.
        SaveCommand = new RelayCommand(() => Guard(Save), () => _book != null && !_busy);
        UpdateCommand = new RelayCommand(() => Guard(UpdateAll), () => _book != null && !_busy);
        ShowExcelCommand = new RelayCommand(() => Guard(ShowInExcel), () => _book != null && !_busy);
        RecollectCommand = new RelayCommand(() => Recollect(), () => !_busy);
        PickCommand = new RelayCommand(() => PickRequested?.Invoke(), null);
        AllDrawingCommand = new RelayCommand(() => SelectionScope = false, null);
        UnbindCommand = new RelayCommand(() => Guard(Unbind), () => SelectedBound != null);
        // Apply is enabled only when FactorText parses to a nonzero number.
        ApplyCommand = new RelayCommand(() => Guard(ApplyEdit), () => SelectedBound != null && FactorValue.HasValue);
        WriteCellCommand = new RelayCommand(() => Guard(WriteSelected),
            () => SelectedBound != null && SelectedBound.State != BindingState.Lost);
        // Parameters are cast with as, so a parameter of another type arrives as null and the
        // handlers ignore it.
        RemoveSourceCommand = new RelayCommand(p => Guard(() => RemoveSource(p as SourceRow)), null);
        GoToCommand = new RelayCommand(p => GoTo(p as BindingRow), null);
        GoToSourceCommand = new RelayCommand(p => GoToSource(p as SourceItem), null);
        ShowInDrawingCommand = new RelayCommand(p => Show(p, false), null);
        ShowSuspiciousCommand = new RelayCommand(p => Show(p, true), null);
        // Removes the first notice equal to the parameter string, then re-raises HasNotices so the
        // notice area can hide.
        CloseNoticeCommand = new RelayCommand(p =>
        {
            if (p is string s) Notices.Remove(s);
            OnPropertyChanged(nameof(HasNotices));
        }, null);
    }

    /// <summary>
    /// Setting the same category raises nothing; a change re-raises every property that depends on
    /// the tab.
    /// </summary>
    public int Category
    {
        get => _category;
        set
        {
            if (!Set(ref _category, value)) return;
            foreach (var p in new[] { nameof(CatAreas), nameof(CatLengths), nameof(CatHatches), nameof(CatBlocks) }) OnPropertyChanged(p);
            OnPropertyChanged(nameof(IsBlocks));
            OnPropertyChanged(nameof(IsLayers));
            OnPropertyChanged(nameof(LayerList));
            OnPropertyChanged(nameof(EmptyText));
            OnPropertyChanged(nameof(ListEmpty));
        }
    }

    public bool CatAreas
    {
        get => _category == 0;
        // Radio-button style: only true switches the tab, and false is ignored, so unchecking one
        // button never clears the category.
        set { if (value) Category = 0; }
    }

    public bool CatLengths
    {
        get => _category == 1;
        set { if (value) Category = 1; }
    }

    public bool CatHatches
    {
        get => _category == 2;
        set { if (value) Category = 2; }
    }

    public bool CatBlocks
    {
        get => _category == 3;
        set { if (value) Category = 3; }
    }

    public bool IsBlocks => _category == 3;
    public bool IsLayers => _category != 3;

    /// <summary>
    /// Each header re-counts its enumerable on every read; SetData re-raises all four after new
    /// data arrives.
    /// </summary>
    public string AreasTab => $"Площади · {_t.Areas.Count()}";
    public string LengthsTab => $"Длины · {_t.Lengths.Count()}";
    public string HatchesTab => $"Штриховки · {_t.Hatches.Count()}";
    public string BlocksTab => $"Блоки · {_t.BlockNames.Count()}";

    /// <summary>Список текущей вкладки слоёв с учётом фильтра по имени.</summary>
    public IEnumerable<LayerRow> LayerList
    {
        get
        {
            // Any category other than 0 or 1 shows the hatch rows; for 3 the view shows BlockList
            // instead, since IsLayers is false.
            var rows = _category == 0 ? AreaRows : _category == 1 ? LengthRows : HatchRows;
            // Case-insensitive substring match on the trimmed filter: " wall " matches
            // "Walls_Ext". An empty filter returns the live collection, while a non-empty one
            // returns a snapshot list that is refreshed only when LayerList is raised again.
            return string.IsNullOrWhiteSpace(_filter) ? rows : rows.Where(r => r.Name.IndexOf(_filter.Trim(), StringComparison.OrdinalIgnoreCase) >= 0).ToList();
        }
    }

    /// <summary>
    /// Only top-level block nodes are matched, by Title; their children are not searched.
    /// </summary>
    public IEnumerable<BlockNode> BlockList => string.IsNullOrWhiteSpace(_filter)
        ? BlockNodes
        : BlockNodes.Where(b => b.Title.IndexOf(_filter.Trim(), StringComparison.OrdinalIgnoreCase) >= 0).ToList();

    /// <summary>Текущий список вкладки (слои или дерево блоков) с учётом фильтра пуст.</summary>
    public bool ListEmpty => IsBlocks ? !BlockList.Any() : !LayerList.Any();

    /// <summary>
    /// The default arm covers category 3 and any other value.
    /// </summary>
    public string EmptyText => _category switch
    {
        0 => "Нет замкнутых контуров (полилиний, кругов, эллипсов, сплайнов, областей).",
        1 => "Нет отрезков, дуг, незамкнутых полилиний и сплайнов.",
        2 => "Нет штриховок.",
        _ => "Нет блоков.",
    };

    public string Filter
    {
        get => _filter;
        // Filtering changes both lists and their emptiness, so all three are raised together.
        set { if (Set(ref _filter, value ?? "")) { OnPropertyChanged(nameof(LayerList)); OnPropertyChanged(nameof(BlockList)); OnPropertyChanged(nameof(ListEmpty)); } }
    }

    /// <summary>
    /// Turning the scope on does not set the field: it asks the host for a selection and schedules
    /// a re-raise, so the toggle snaps back to the still-false value until SetSelection sets it.
    /// Turning it off switches at once and recollects the whole model space.
    /// </summary>
    public bool SelectionScope
    {
        get => _selectionScope;
        set
        {
            if (value == _selectionScope) return;
            if (value) { PickRequested?.Invoke(); RaiseScopeLater(); }
            else { _selectionScope = false; RaiseScope(); Recollect(); }
        }
    }

    /// <summary>
    /// Mirror of SelectionScope for the second radio button; false is ignored.
    /// </summary>
    public bool AllScope
    {
        get => !_selectionScope;
        set { if (value) SelectionScope = false; }
    }

    /// <summary>
    /// Three properties depend on the scope flag; raising them together keeps both toggles and the
    /// caption in step.
    /// </summary>
    private void RaiseScope()
    {
        OnPropertyChanged(nameof(SelectionScope));
        OnPropertyChanged(nameof(AllScope));
        OnPropertyChanged(nameof(ScopeText));
    }

    /// <summary>Переключатели перекрашиваются уже после завершения выбора в чертеже.</summary>
    private void RaiseScopeLater() =>
        System.Windows.Threading.Dispatcher.CurrentDispatcher.BeginInvoke(new Action(RaiseScope),
            System.Windows.Threading.DispatcherPriority.Background);

    /// <summary>
    /// Only displayed in ScopeText; nothing else reads it.
    /// </summary>
    private int _selectionCount;

    /// <summary>Чертёж дал выбор: область сбора переключается на выбранные объекты.</summary>
    public void SetSelection(int count)
    {
        // Raises the scope immediately and again at background priority, so the toggles repaint
        // after the pick finishes; Recollect then gathers with selectionScope true.
        _selectionCount = count; _selectionScope = true; RaiseScope(); RaiseScopeLater(); Recollect();
    }

    /// <summary>Диалог выбора в чертеже закрыт без выбора: переключатель возвращается в прежнее положение.</summary>
    public void PickCancelled() => RaiseScopeLater();

    /// <summary>
    /// The count uses N0 with the current culture, not Ru.
    /// </summary>
    public string ScopeText => _selectionScope ? $"Выбрано объектов: {_selectionCount:N0}" : "Всё пространство модели";

    public List<UnitChoice> Units => UnitChoices;

    /// <summary>
    /// Default is metres, UnitChoices[3].
    /// </summary>
    private UnitChoice _unit = UnitChoices[3];

    public UnitChoice Unit
    {
        get => _unit;
        // Null is ignored; a new unit recollects, because the unit scale is passed to Collect.
        set { if (value != null && Set(ref _unit, value)) Recollect(); }
    }

    /// <summary>Выбрать условную единицу по единице чертежа.</summary>
    public void SetUnitByScale(double scale)
    {
        // Picks the choice whose scale ratio to the drawing scale is closest to 1 on a log scale.
        // For scale 0.3, feet give |ln(0.3048/0.3)| ≈ 0.016 and decimetres ≈ 1.10, so feet win.
        // For scale 0 every term is infinite and the stable sort keeps millimetres. The field is
        // set directly, so no recollection happens.
        _unit = UnitChoices.OrderBy(u => Math.Abs(Math.Log(u.Scale / scale))).First();
        OnPropertyChanged(nameof(Unit));
    }

    /// <summary>
    /// Each collection option recollects only when its value actually changes.
    /// </summary>
    public bool Nested { get => _nested; set { if (Set(ref _nested, value)) Recollect(); } }
    public bool ClosedInLengths { get => _closedInLengths; set { if (Set(ref _closedInLengths, value)) Recollect(); } }
    public bool VisibleOnly { get => _visibleOnly; set { if (Set(ref _visibleOnly, value)) Recollect(); } }

    /// <summary>Собранная геометрия: площади, длины, штриховки и блоки с размещениями.</summary>
    public Takeoff Data => _t;

    /// <summary>
    /// Does nothing until the host sets Collect; if collection throws, the error goes to Status and
    /// the previous data stays on screen.
    /// </summary>
    public void Recollect()
    {
        if (Collect == null) return;
        Takeoff t;
        try { t = Collect(_selectionScope, _nested, _closedInLengths, _visibleOnly, _unit.Scale); }
        catch (Exception ex) { Status = "Не удалось собрать данные чертежа: " + ex.Message; return; }
        SetData(t);
    }

    public void SetData(Takeoff t)
    {
        // Replaces the data wholesale; every row and node is rebuilt from it.
        _t = t ?? new Takeoff(1);
        Fill(AreaRows, _t.Areas, SourceKey.Area);
        Fill(LengthRows, _t.Lengths, SourceKey.Length);
        Fill(HatchRows, _t.Hatches, SourceKey.Hatch);
        BlockNodes.Clear();
        // Every node shares _groupState and gets ApplyUsage as a callback, so rebuilt trees keep
        // their expansion and can mark their own cells.
        foreach (var (name, count) in _t.BlockNames)
            BlockNodes.Add(new BlockNode(_t, SourceKey.Block(name), name, count, _groupState, ApplyUsage));
        foreach (var p in new[] { nameof(LayerList), nameof(BlockList), nameof(AreasTab), nameof(LengthsTab), nameof(HatchesTab), nameof(BlocksTab), nameof(Data), nameof(ListEmpty) }) OnPropertyChanged(p);
        // With a workbook, RefreshBindings resolves bindings against the new data and applies
        // usage itself. Without one, usage is computed from the empty binding list.
        if (_book != null) RefreshBindings();
        else ApplyUsageAll();
    }

    /// <summary>
    /// The key factory, such as SourceKey.Area, turns each layer name into the source key stored in
    /// the row.
    /// </summary>
    private static void Fill(ObservableCollection<LayerRow> rows, IEnumerable<LayerTotal> totals, Func<string, SourceKey> key)
    {
        rows.Clear();
        foreach (var t in totals) rows.Add(new LayerRow(key(t.Layer), t));
    }

    /// <summary>Показать в чертеже объекты строки; suspicious — только сомнительные объекты слоя.</summary>
    private void Show(object? p, bool suspicious)
    {
        // Only layer rows can request suspicious objects; block nodes and source rows always pass
        // false, and other parameter types are ignored.
        if (p is LayerRow row) { ShowRequested?.Invoke(row.Key, suspicious); return; }
        if (p is BlockNode node) { ShowRequested?.Invoke(node.Key, false); return; }
        if (p is SourceRow source) ShowRequested?.Invoke(source.Key, false);
    }

    // --- книга Excel ---

    private BoundBook? _book;
    /// <summary>
    /// Resolved bindings of the whole workbook, all sheets and Lost cells included; it is replaced
    /// on every RefreshBindings and emptied by CloseBook.
    /// </summary>
    private List<BoundCell> _bound = new();

    /// <summary>Кнопка «Открыть книгу»: выбор файла, закрытие текущей и дальше — как при открытии сохранённой.</summary>
    private void OpenFile()
    {
        // A cancelled dialog returns null or empty and nothing happens.
        var path = PickFile?.Invoke();
        if (string.IsNullOrEmpty(path)) return;
        // Paths are compared after GetFullPath and ignoring case, so a differently written path to
        // the remembered workbook still reopens on the remembered sheet; any other file opens on
        // its active or first sheet.
        var remembered = RememberedBook != null
            && string.Equals(System.IO.Path.GetFullPath(path), System.IO.Path.GetFullPath(RememberedBook),
                StringComparison.OrdinalIgnoreCase);
        OpenBook(path, remembered ? RememberedSheet : null);
    }

    public string FileName => _book != null ? System.IO.Path.GetFileName(_book.Path) : "Книга не открыта";
    public string? FilePath => _book?.Path;
    /// <summary>Книга открыта в Excel пользователя: значения записываются прямо в неё.</summary>
    public bool InUserExcel => _book?.Excel.InUserExcel ?? false;
    public bool HasBook => _book != null;
    public bool NoBook => _book == null;

    private List<string> _sheets = new();
    public List<string> Sheets
    {
        get => _sheets;
        // Notifies only when a different list instance is assigned.
        private set => Set(ref _sheets, value);
    }

    private string? _sheetName;
    public string? SheetName
    {
        get => _sheetName;
        set
        {
            // Null or the current name is ignored. The field is set and raised before loading, and
            // GoTo and GoToSource rely on this setter to switch and load sheets. Load errors are
            // shown by Guard.
            if (value == null || value == _sheetName) return;
            _sheetName = value;
            OnPropertyChanged(nameof(SheetName));
            Guard(LoadSheet);
        }
    }

    private SheetModel? _sheet;
    public SheetModel? Sheet => _sheet;
    /// <summary>
    /// Truncated reflects the 5000-row and 200-column limits passed to LoadSheet.
    /// </summary>
    public string? SheetNote => _sheet?.Truncated == true
        ? "Лист большой — в окне показаны первые 5000 строк и 200 столбцов." : null;

    public bool Busy
    {
        get => _busy;
        // Commands read _busy in CanExecute, so a change forces them to be re-queried.
        private set { if (Set(ref _busy, value)) CommandManager.InvalidateRequerySuggested(); }
    }

    public string? Status
    {
        get => _status;
        set => Set(ref _status, value);
    }

    public ObservableCollection<string> Notices { get; } = new();
    public bool HasNotices => Notices.Count > 0;

    public ObservableCollection<BindingRow> Bindings { get; } = new();
    public string BindingsTitle => $"Привязки книги · {_bound.Count}";
    /// <summary>
    /// Counts Outdated, Edited, Formula and any other state except Ok and Lost, which gives the
    /// number shown on the update button.
    /// </summary>
    public int OutdatedCount => _bound.Count(b => b.State != BindingState.Ok && b.State != BindingState.Lost);
    public string UpdateText => OutdatedCount > 0 ? $"Обновить из чертежа ({OutdatedCount})" : "Обновить из чертежа";

    public ICommand OpenFileCommand { get; }
    public ICommand SaveCommand { get; }
    public ICommand UpdateCommand { get; }
    public ICommand ShowExcelCommand { get; }
    public ICommand RecollectCommand { get; }
    public ICommand PickCommand { get; }
    public ICommand AllDrawingCommand { get; }
    public ICommand UnbindCommand { get; }
    public ICommand ApplyCommand { get; }
    public ICommand WriteCellCommand { get; }
    public ICommand RemoveSourceCommand { get; }
    public ICommand GoToCommand { get; }
    public ICommand GoToSourceCommand { get; }
    public ICommand ShowInDrawingCommand { get; }
    public ICommand ShowSuspiciousCommand { get; }
    public ICommand CloseNoticeCommand { get; }

    /// <summary>Открытие книги: выбранной пользователем или запомненной.</summary>
    /// <param name="path">Путь к .xlsx.</param>
    /// <param name="sheet">Лист, который показать сразу; если его нет — активный лист книги или первый.</param>
    /// <returns>Открыта ли книга.</returns>
    public bool OpenBook(string path, string? sheet)
    {
        if (!ConfirmClose()) return false;
        CloseBook();
        Busy = true; Status = "Открытие книги в Excel…";
        try
        {
            _book = BoundBook.Open(path, _drawingName);
            var sheets = _book.Excel.SheetNames();
            Sheets = sheets;
            // Choice order: the requested sheet, then Excel's active sheet if listed, then the
            // first. A workbook without sheets gives null, and LoadSheet then does nothing.
            _sheetName = sheets.Contains(sheet) ? sheet
                : sheets.Contains(_book.Excel.ActiveSheetName()) ? _book.Excel.ActiveSheetName()
                : sheets.FirstOrDefault();
            OnPropertyChanged(nameof(SheetName));
            RaiseBook();
            // LoadSheet runs RefreshBindings, so _bound is filled before the notices and the
            // status line count it.
            LoadSheet();
            // Notices are rebuilt for the new workbook: the user-Excel hint, the other-drawings
            // warning, then the edited and lost lists.
            Notices.Clear();
            if (_book.Excel.InUserExcel)
                Notices.Add("Книга уже открыта в Excel — значения записываются прямо в неё. Сохранить можно здесь или в Excel.");
            // Lists drawings other than the current one that values in the workbook were written
            // from; the warning names them all.
            var others = _book.OtherDrawings();
            if (others.Count > 0)
                Notices.Add($"Значения в книге записаны из чертежа «{string.Join("», «", others)}». Сейчас открыт «{_drawingName}» — " +
                            "при обновлении значения возьмутся из текущего чертежа.");
            AddStateNotices();
            OnPropertyChanged(nameof(HasNotices));
            BookRemembered?.Invoke(_book.Path, _sheetName!);
            Status = _bound.Count > 0 ? $"Книга открыта: привязок {_bound.Count}." : "Книга открыта. Перетащите строку слева в ячейку листа.";
            return true;
        }
        catch (ExcelException ex) { CloseBook(); Ask(ex.Message, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning); Status = ex.Message; return false; }
        catch (Exception ex) { CloseBook(); var msg = "Не удалось открыть книгу: " + ex.Message; Ask(msg, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error); Status = msg; return false; }
        finally { Busy = false; }
    }

    /// <summary>
    /// These prefixes let UpdateAll find and replace the state notices without touching the others.
    /// </summary>
    private const string EditedNotice = "Изменены в Excel вручную: ", LostNotice = "Удалены в Excel ячейки с привязками: ";

    /// <summary>Что изменилось в привязанных ячейках: вручную (можно заменить числом) и удалённые насовсем.</summary>
    private void AddStateNotices()
    {
        // Cells holding a typed formula count as edited as well.
        var edited = _bound.Where(b => b.State == BindingState.Edited || b.State == BindingState.Formula).ToList();
        if (edited.Count > 0)
            Notices.Add(EditedNotice + List(edited) +
                        ". При обновлении из чертежа плагин спросит, заменять ли их.");
        var lost = _bound.Where(b => b.State == BindingState.Lost).ToList();
        if (lost.Count > 0)
            Notices.Add(LostNotice + List(lost) +
                        ". Их можно убрать из списка привязок.");
    }

    private static string List(IEnumerable<BoundCell> cells)
    {
        // A missing sheet shows as "?". At most 8 addresses are listed, so 11 cells give 8
        // addresses plus " и ещё 3".
        var parts = cells.Select(c => $"{c.Sheet ?? "?"}!{c.Address}").ToList();
        return string.Join(", ", parts.Take(8)) + (parts.Count > 8 ? $" и ещё {parts.Count - 8}" : "");
    }

    /// <summary>Лист перезагружен или книга закрыта: представлению пора перерисовать таблицу.</summary>
    public event Action? SheetChanged;

    /// <summary>
    /// Exceptions are not caught here and reach Guard or OpenBook's handlers. Busy is always reset.
    /// </summary>
    private void LoadSheet()
    {
        if (_book == null || _sheetName == null) return;
        Busy = true;
        try
        {
            _sheet = _book.Excel.LoadSheet(_sheetName, 30, 6, 5000, 200);
            // The selection is cleared before RefreshBindings, whose final SelectCell(_cell) would
            // otherwise show a cell from the previous sheet.
            _cell = null;
            OnPropertyChanged(nameof(Sheet));
            OnPropertyChanged(nameof(SheetNote));
            SheetChanged?.Invoke();
            RefreshBindings();
            SelectCell(null);
            // Every sheet switch is reported so the next session reopens on it.
            BookRemembered?.Invoke(_book.Path, _sheetName);
        }
        finally { Busy = false; }
    }

    /// <summary>Просьба к представлению выделить ячейку листа (строка, столбец).</summary>
    public event Action<int, int>? SelectCellRequested;

    /// <summary>Книга открыта в Excel пользователя: перечитать список листов и текущий лист, сохранив выбранную ячейку.</summary>
    public void SyncFromExcel()
    {
        // Runs only for a workbook shared with the user's Excel and never while busy. The chosen
        // cell survives only if its sheet still exists.
        if (_book == null || !_book.Excel.InUserExcel || _busy) return;
        var sel = _cell;
        Guard(() => {
            var sheets = _book!.Excel.SheetNames();
            Sheets = sheets;
            if (!sheets.Contains(_sheetName))
            {
                _sheetName = sheets.FirstOrDefault();
                OnPropertyChanged(nameof(SheetName));
                sel = null;                                                   // старый адрес на новом листе врал бы
            }
            LoadSheet();
            // LoadSheet clears the selection, so the view is asked to select the old cell again.
            if (sel is (int r, int c)) SelectCellRequested?.Invoke(r, c);
        });
    }

    /// <summary>Отмечает у строки источника ячейки, в которые он записан, а у блока — и ячейки с его суженными
    /// условием вариантами.</summary>
    private void ApplyUsage(SourceItem item)
    {
        // Lost cells are skipped; own holds cells whose source list contains this exact key.
        var live = _bound.Where(b => b.State != BindingState.Lost).ToList();
        var own = live.Where(b => b.Binding.Sources.Contains(item.Key)).ToList();
        List<BoundCell>? beyond = null;
        // For blocks, beyond also lists cells bound to a narrowed variant of the same block. A
        // cell on a block with a filter condition is marked under the unfiltered block's node but
        // not in its own list.
        if (item.Key.Kind == SourceKind.Blocks)
            beyond = live.Where(b => !own.Contains(b)
                && b.Binding.Sources.Any(k => IsNarrower(k, item.Key))).ToList();
        item.SetUsage(own, beyond, _sheetName);
    }

    /// <summary>k — объём того же блока, суженный дополнительными условиями.</summary>
    private static bool IsNarrower(SourceKey k, SourceKey key) =>
        k.Kind == SourceKind.Blocks
        && string.Equals(k.Name, key.Name, StringComparison.OrdinalIgnoreCase)
        && k.Filter.Count > key.Filter.Count
        && key.Filter.All(p => k.Filter.Contains(p));

    /// <summary>Пересчитывает отметки ячеек у всех строк слоёв и узлов дерева блоков.</summary>
    private void ApplyUsageAll()
    {
        // Recurses into children, so nested nodes of any depth are marked.
        void Walk(IEnumerable<BlockNode> nodes)
        {
            foreach (var b in nodes) { ApplyUsage(b); Walk(b.Children); }
        }
        // Layer rows of all three tabs are marked, not only the visible one.
        foreach (var row in AreaRows.Concat(LengthRows).Concat(HatchRows)) ApplyUsage(row);
        Walk(BlockNodes);
    }

    /// <summary>Строки, выбранные мышью в списке, — их ячейки подсвечиваются на листе.</summary>
    private List<SourceItem> _picked = new();
    public void SetPickedSources(IEnumerable<SourceItem>? items)
    {
        // Null input and null items are dropped; true tells the view the highlight came from the
        // list selection.
        _picked = (items ?? Enumerable.Empty<SourceItem>()).Where(i => i != null).ToList();
        HighlightChanged?.Invoke(true);
    }

    /// <summary>Подсветка ячеек выбранных строк: ячейки на текущем листе и адреса ячеек на других листах.</summary>
    public (List<(int row, int col)> cells, List<string> other) Highlight()
    {
        // Lost cells are dropped and duplicates removed. Cells on the current sheet become
        // coordinates; others become Sheet!Address text.
        var cells = _picked.SelectMany(p => p.HighlightCells).Where(c => c.State != BindingState.Lost).Distinct().ToList();
        var here = cells.Where(c => c.Sheet == _sheetName).Select(c => (c.Row, c.Col)).Distinct().ToList();
        var other = cells.Where(c => c.Sheet != _sheetName).Select(c => c.Sheet + "!" + c.Address).Distinct().ToList();
        return (here, other);
    }

    /// <summary>Подсветка изменилась; true — из-за выбора строк в списке.</summary>
    public event Action<bool>? HighlightChanged;

    /// <summary>Переход к следующей ячейке, куда записан источник; при необходимости переключается лист.</summary>
    private void GoToSource(SourceItem? item)
    {
        // NextCell of the item chooses the cell; if there is none, nothing happens. A cell on
        // another sheet loads that sheet first through SheetName.
        var cell = item?.NextCell();
        if (cell == null) return;
        if (cell.Sheet != _sheetName) SheetName = cell.Sheet;
        SelectCellRequested?.Invoke(cell.Row, cell.Col);
    }

    /// <summary>
    /// If Resolve throws an ExcelException, only Status changes and the previous bindings and list
    /// stay as they were.
    /// </summary>
    private void RefreshBindings()
    {
        if (_book == null) return;
        try { _bound = _book.Resolve(_t); }
        catch (ExcelException ex) { Status = ex.Message; return; }
        Bindings.Clear();
        // The current sheet comes first, then the others by name, each ordered by column and then
        // by row.
        foreach (var b in _bound.OrderBy(b => b.Sheet == _sheetName ? 0 : 1)
                     .ThenBy(b => b.Sheet).ThenBy(b => b.Col).ThenBy(b => b.Row))
            Bindings.Add(new BindingRow(b));
        OnPropertyChanged(nameof(BindingsTitle));
        OnPropertyChanged(nameof(OutdatedCount));
        OnPropertyChanged(nameof(UpdateText));
        OnPropertyChanged(nameof(HasBindings));
        // Order matters: usage marks, sheet marks and the highlight all read the new _bound.
        // SelectCell then rebuilds the cell card from the new BoundCell objects.
        ApplyUsageAll();
        MarksChanged?.Invoke();
        HighlightChanged?.Invoke(false);
        SelectCell(_cell);
    }

    public bool HasBindings => _bound.Count > 0;

    /// <summary>Отметки ячеек листа изменились.</summary>
    public event Action? MarksChanged;

    /// <summary>Метка ячейки: с числом из чертежа, не обновлённая или изменённая вручную.</summary>
    internal static CellMark MarkOf(BoundCell c) => c.State switch
    {
        BindingState.Ok when c.Missing.Count > 0 => CellMark.Outdated,  // часть объектов исчезла из модели
        BindingState.Ok => CellMark.Ok,
        BindingState.Outdated => CellMark.Outdated,
        BindingState.Edited => CellMark.Edited,
        _ => CellMark.Problem,
    };

    /// <summary>Все метки листа, по одной на ячейку.</summary>
    public Dictionary<(int row, int col), CellMark> Marks() =>
        _bound.Where(b => b.State != BindingState.Lost && b.Sheet == _sheetName)
              .GroupBy(b => (b.Row, b.Col))
              .ToDictionary(g => g.Key, g => MarkOf(g.First()));

    /// <summary>
    /// Only non-lost cells of the current sheet are searched; the first match wins.
    /// </summary>
    private BoundCell? BoundAt(int row, int col) =>
        _bound.FirstOrDefault(b => b.State != BindingState.Lost && b.Sheet == _sheetName && b.Row == row && b.Col == col);

    /// <summary>Строка перетащена в ячейку: число и источники записываются в неё вместе с привязкой.</summary>
    public void Drop(int row, int col, IList<SourceKey> keys)
    {
        // A drop without a workbook or keys is ignored. The rest runs inside Guard, so Excel
        // errors become messages.
        if (_book == null || keys == null || keys.Count == 0) return;
        Guard(() =>
        {
            // The license check happens before any prompt or write.
            var refused = LicenseDenied();
            if (refused != null) { Ask(refused, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information); return; }
            var address = CellRef.Address(row, col);
            var title = string.Join(" + ", keys.Select(k => k.Title));
            // An existing binding offers Yes to add the new sources to its sum, No to replace
            // them, and Cancel to abort.
            var existing = BoundAt(row, col);
            var add = false;
            if (existing != null)
            {
                var choice = Ask($"Ячейка {address} уже заполняется из чертежа:\n{existing.Binding.Describe()}.\n\n" +
                                 $"«Да» — прибавить «{title}» к этой сумме.\n«Нет» — заменить на «{title}».",
                    MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
                if (choice == System.Windows.MessageBoxResult.Cancel) return;
                add = choice == System.Windows.MessageBoxResult.Yes;
            }
            else
            {
                // An unbound cell is checked in Excel: a protected cell aborts, a formula needs
                // confirmation with No as the default, and any other non-empty value asks before
                // being replaced.
                var info = _book!.Excel.Cell(_sheetName!, row, col);
                if (info.Locked)
                {
                    Ask($"Ячейка {address} защищена: лист защищён в Excel. Снимите защиту листа и повторите.",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                if (info.HasFormula)
                {
                    if (Ask($"В ячейке {address} формула {info.Formula}.\n\nОна будет заменена числом из чертежа — " +
                            "расчёт по этой формуле пропадёт. Продолжить?", MessageBoxButton.YesNo, MessageBoxImage.Warning,
                            System.Windows.MessageBoxResult.No)
                        != System.Windows.MessageBoxResult.Yes) return;
                }
                else if (!info.IsEmpty)
                {
                    if (Ask($"В ячейке {address} есть значение «{info.Text}». Заменить его значением из чертежа?",
                            MessageBoxButton.YesNo, MessageBoxImage.Question) != System.Windows.MessageBoxResult.Yes) return;
                }
            }

            // Binding writes the value together with the binding; existing is null for a new cell,
            // and add decides between sum and replacement.
            var b = _book!.Bind(_sheetName!, row, col, keys, add, _t, existing);
            AfterWrite();
            // A binding with no last value shows 0.
            Status = $"{address} ← {b.Describe()} = {Num(b.LastValue ?? 0, b.Digits)} {b.Unit}";
            // Sources absent from the current drawing are listed after the value.
            var missing = b.Missing(_t).ToList();
            if (missing.Count > 0)
                Status += ". Нет в чертеже: " + string.Join(", ", missing.Select(m => m.Title));
            // The view is asked to select the dropped cell, which refreshes its card.
            SelectCellRequested?.Invoke(row, col);
        });
    }

    /// <summary>Вопрос пользователю через <see cref="Prompt"/>.</summary>
    private System.Windows.MessageBoxResult Ask(string text, System.Windows.MessageBoxButton b, System.Windows.MessageBoxImage i,
                                                System.Windows.MessageBoxResult def = System.Windows.MessageBoxResult.None)
    {
        // All questions go through the replaceable Prompt delegate rather than directly to
        // MessageBox.
        return Prompt(text, b, i, def);
    }

    /// <summary>
    /// Recalculation comes before refreshing the sheet so formula cells show new results. Bindings
    /// are re-resolved afterwards so cell states reflect the written values, and Dirty is re-raised
    /// for the save button.
    /// </summary>
    private void AfterWrite()
    {
        _book!.Excel.Recalculate();
        if (_sheet != null) _book.Excel.Refresh(_sheet);
        SheetChanged?.Invoke();
        RefreshBindings();
        OnPropertyChanged(nameof(Dirty));
    }

    /// <summary>
    /// Bindings are refreshed first, so the grouping works on states from the current drawing.
    /// </summary>
    private void UpdateAll()
    {
        var refused = LicenseDenied();
        if (refused != null) { Ask(refused, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information); return; }
        RefreshBindings();
        // outdated also holds Ok cells with missing sources, while toWrite starts with Outdated
        // cells only.
        var outdated = _bound.Where(b => b.State == BindingState.Outdated || (b.State == BindingState.Ok && b.Missing.Count > 0)).ToList();
        var edited = _bound.Where(b => b.State == BindingState.Edited || b.State == BindingState.Formula).ToList();
        var lost = _bound.Where(b => b.State == BindingState.Lost).ToList();
        var toWrite = _bound.Where(b => b.State == BindingState.Outdated).ToList();

        // Edited and formula cells are written only after Yes; Cancel stops before anything is
        // written.
        if (edited.Count > 0)
        {
            var r = Ask("Эти ячейки изменены в Excel вручную (или в них вписана формула):\n" + List(edited) +
                        ".\n\n«Да» — заменить их значениями из чертежа.\n«Нет» — оставить как есть, обновить остальные.",
                MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
            if (r == System.Windows.MessageBoxResult.Cancel) return;
            if (r == System.Windows.MessageBoxResult.Yes) toWrite.AddRange(edited);
        }

        // Warns about cells that would be written without some sources. Up to 6 missing titles are
        // named, and declining removes those cells from toWrite.
        var withMissing = toWrite.Concat(outdated).Distinct().Where(b => b.Missing.Count > 0).ToList();
        if (withMissing.Count > 0)
        {
            var absent = string.Join("; ", withMissing
                .SelectMany(b => b.Missing).Distinct().Select(k => k.Title).Take(6));
            var go = Ask("В текущем чертеже нет: " + absent + ".\nВ ячейках " + List(withMissing) +
                        " будет записано значение без них (0, если других источников нет). Продолжить?",
                MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (go != System.Windows.MessageBoxResult.Yes) toWrite.RemoveAll(b => b.Missing.Count > 0);
        }

        // n is the count returned by Update; 0 produces the all-current message.
        var n = _book!.Update(toWrite, _t);
        AfterWrite();
        Status = n == 0 ? "Все значения в книге уже соответствуют чертежу." :
                 $"Обновлено ячеек: {n}. Сохраните книгу, чтобы записать изменения в файл.";

        // Lost bindings are offered for removal after the write, and a second RefreshBindings
        // follows the removal.
        if (lost.Count > 0 && Ask("Ячейки с привязками удалены в Excel: " + List(lost) + ".\nУбрать эти привязки?",
                MessageBoxButton.YesNo, MessageBoxImage.Question) == System.Windows.MessageBoxResult.Yes)
        {
            foreach (var b in lost) _book.Unbind(b);
            RefreshBindings();
        }
        // старое состояние изменений уже неактуально
        foreach (var old in Notices.Where(n => n.StartsWith(EditedNotice, StringComparison.Ordinal)
                                               || n.StartsWith(LostNotice, StringComparison.Ordinal)).ToList()) Notices.Remove(old);
        // The state notices are rebuilt from the bindings as they stand after the update.
        AddStateNotices();
        OnPropertyChanged(nameof(HasNotices));
    }

    /// <summary>
    /// False without a workbook.
    /// </summary>
    public bool Dirty => _book?.Excel.Dirty ?? false;

    /// <summary>
    /// Saving is license-checked like every write; the workbook is remembered with its current
    /// sheet.
    /// </summary>
    private void Save()
    {
        var refused = LicenseDenied();
        if (refused != null) { Ask(refused, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information); return; }
        _book!.Excel.Save();
        BookRemembered?.Invoke(_book.Path, _sheetName!);
        Status = "Книга сохранена: " + _book.Path;
        OnPropertyChanged(nameof(Dirty));
    }

    private void ShowInExcel()
    {
        // InUserExcel is re-raised after Show, and the status text says edits now go to that Excel
        // window.
        _book!.Excel.Show(_sheetName);
        OnPropertyChanged(nameof(InUserExcel));
        Status = "Книга открыта в Excel. Изменения из окна плагина записываются в неё же; сохранить можно здесь или в Excel.";
    }

    /// <summary>Закрытие книги. Несохранённые значения спрашиваем только если книга открыта самим плагином: книга
    /// в Excel пользователя записывает всё на лету.</summary>
    public bool ConfirmClose()
    {
        // No question is asked when there is no workbook, its Excel is gone, nothing is unsaved,
        // or it lives in the user's Excel. Cancel, a license refusal or a failed save return false
        // and keep the workbook open; No returns true without saving.
        if (_book == null || !_book.Excel.Alive || !_book.Excel.Dirty || _book.Excel.InUserExcel) return true;
        var r = Ask($"Сохранить изменения в книге «{System.IO.Path.GetFileName(_book.Path)}»?",
            MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
        if (r == System.Windows.MessageBoxResult.Cancel) return false;
        if (r == System.Windows.MessageBoxResult.Yes)
        {
            var refused = LicenseDenied();
            if (refused != null) { Ask(refused, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information); return false; }
            try { _book.Excel.Save(); }
            catch (ExcelException ex) { Ask(ex.Message, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error); return false; }
        }
        return true;
    }

    /// <summary>Закрывает открытую книгу и сбрасывает всё, что от неё зависело. После этого панель пуста.</summary>
    public void CloseBook()
    {
        // The field is cleared before Dispose, so anything raised later sees no workbook.
        var old = _book;
        _book = null;
        old?.Dispose();
        _sheet = null;
        _bound = new List<BoundCell>();
        Bindings.Clear();
        Sheets = new List<string>();
        _sheetName = null;
        _cell = null;
        OnPropertyChanged(nameof(SheetName));
        OnPropertyChanged(nameof(Sheet));
        OnPropertyChanged(nameof(SheetNote));
        Notices.Clear();
        OnPropertyChanged(nameof(HasNotices));
        // With _bound empty, all usage marks are cleared.
        ApplyUsageAll();
        SheetChanged?.Invoke();
        MarksChanged?.Invoke();
        RaiseBook();
        SelectCell(null);
    }

    /// <summary>Книга открыта или закрыта: обновить всё, что от неё зависит.</summary>
    private void RaiseBook()
    {
        // Commands depending on _book are re-queried after the notifications.
        foreach (var p in new[] { nameof(HasBook), nameof(NoBook), nameof(FileName), nameof(FilePath), nameof(InUserExcel),
            nameof(BindingsTitle), nameof(UpdateText), nameof(HasBindings), nameof(Dirty) })
            OnPropertyChanged(p);
        System.Windows.Input.CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>Действие над книгой: ошибка Excel показывается сообщением, а не роняет плагин. Книгу, закрытую в
    /// Excel, панель закрывает и у себя.</summary>
    private void Guard(System.Action a)
    {
        // A workbook whose Excel has died is closed and reported instead of running the action.
        // Only ExcelException and COMException are caught, and other exceptions propagate.
        if (_book != null && !_book.Excel.Alive)
        {
            CloseBook();
            Ask("Книга закрыта в Excel. Откройте её снова кнопкой «Открыть книгу».",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            return;
        }
        try { a(); }
        catch (ExcelException ex)
        {
            Status = ex.Message;
            Ask(ex.Message, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
        }
        catch (System.Runtime.InteropServices.COMException ex)
        {
            Status = "Ошибка Excel: " + ex.Message;
            Ask("Ошибка Excel: " + ex.Message, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
        }
    }

    private void GoTo(BindingRow? r)
    {
        // Lost cells have no place on a sheet, so they are ignored.
        if (r == null || r.Cell.State == BindingState.Lost) return;
        if (r.Cell.Sheet != _sheetName) SheetName = r.Cell.Sheet;
        SelectCellRequested?.Invoke(r.Cell.Row, r.Cell.Col);
    }

    // --- ячейка и её привязка ---

    private (int row, int col)? _cell;

    /// <summary>Выбрана ячейка листа (или выбор снят): показать её привязку и источники.</summary>
    public void SelectCell((int row, int col)? cell)
    {
        // The cell card is rebuilt from the cell's binding on the current sheet. For an unbound
        // cell, the factor and digit fields keep their previous values.
        _cell = cell;
        var b = cell is (int r, int c) ? BoundAt(r, c) : null;
        SelectedBound = b;
        SelectedSources.Clear();
        if (b != null)
        {
            // Each source row carries its current value and whether the drawing lacks it.
            foreach (var k in b.Binding.Sources) SelectedSources.Add(new SourceRow(k, _t.Value(k), !_t.Has(k)));
            // The factor is shown with at most 6 decimals in Ru, so 1.5 becomes "1,5".
            _factorText = b.Binding.Factor.ToString("0.######", Ru);
            _digits = b.Binding.Digits;
        }
        foreach (var p in new[] { nameof(SelectedBound), nameof(HasSelectedBound), nameof(CellTitle), nameof(CellText), nameof(CellHint),
                                  nameof(FactorText), nameof(Digits), nameof(SelectedState), nameof(SelectedValue) })
            OnPropertyChanged(p);
        CommandManager.InvalidateRequerySuggested();
    }

    public BoundCell? SelectedBound { get; private set; }
    public bool HasSelectedBound => SelectedBound != null;
    public ObservableCollection<SourceRow> SelectedSources { get; } = new();

    /// <summary>Заголовок карточки ячейки: её адрес или «Ячейка не выбрана».</summary>
    public string CellTitle => _cell is (int r, int c) ? "Ячейка " + CellRef.Address(r, c) : "Ячейка не выбрана";

    /// <summary>Текущее значение выбранной ячейки листа: подпись, формула (если ячейка ведёт счёт) или «пусто».</summary>
    public string? CellText
    {
        get
        {
            if (_cell is not (int r, int c) || _sheet == null) return null;
            var cell = _sheet.Owner(r, c);                           // объединённую ячейку читают через её владельца
            if (cell == null || !cell.HasValue) return "пусто";
            return (cell.HasFormula ? "формула · " : "") + (cell.Text ?? cell.Raw);
        }
    }

    /// <summary>
    /// The hint is shown only for unbound or unselected cells.
    /// </summary>
    public string? CellHint => SelectedBound == null
        ? (_cell != null ? "Перетащите сюда строку из списка слева — ячейка будет заполняться из чертежа."
                         : "Щёлкните ячейку на листе, чтобы увидеть её привязку.") : null;

    public string? SelectedState => SelectedBound?.StateText;
    public string? SelectedValue => SelectedBound != null
        ? "Из чертежа: " + Num(SelectedBound.Computed, SelectedBound.Binding.Digits) + " " + SelectedBound.Binding.Unit : null;

    private string _factorText = "1";
    public string FactorText
    {
        get => _factorText;
        // Factor edits re-query Apply, whose predicate depends on FactorValue.
        set { if (Set(ref _factorText, value)) CommandManager.InvalidateRequerySuggested(); }
    }

    /// <summary>
    /// Dots become commas so "1.5" and "1,5" both parse as 1.5 under ru-RU. Zero, NaN and
    /// unparseable text give null, which disables Apply.
    /// </summary>
    public double? FactorValue =>
        double.TryParse((_factorText ?? "").Replace('.', ','), System.Globalization.NumberStyles.Float, Ru, out var f) && f != 0 && !double.IsNaN(f) ? f : null;

    private int _digits = 2;
    public int Digits { get => _digits; set => Set(ref _digits, value); }
    /// <summary>
    /// Choices offered are 0 to 4, within the 0..6 range Num allows.
    /// </summary>
    public List<int> DigitChoices { get; } = new() { 0, 1, 2, 3, 4 };

    /// <summary>Записать в привязку выбранной ячейки новый множитель и число знаков.</summary>
    private void ApplyEdit()
    {
        var refused = LicenseDenied();
        if (refused != null) { Ask(refused, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information); return; }
        var cell = SelectedBound!;
        _book!.Edit(cell, FactorValue ?? 1, _digits, cell.Binding.Sources.ToList(), _t);
        AfterWrite();
        Status = $"{cell.Address}: {cell.Binding.Describe()} = {Num(cell.Binding.LastValue ?? 0, cell.Binding.Digits)} {cell.Binding.Unit}";
    }

    /// <summary>Записать в выбранную ячейку значение из чертежа.</summary>
    private void WriteSelected()
    {
        // Only a Formula cell asks before being overwritten; an Edited cell is written without a
        // question.
        var refused = LicenseDenied();
        if (refused != null) { Ask(refused, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information); return; }
        var cell = SelectedBound!;
        if (cell.State == BindingState.Formula
            && Ask($"В ячейке {cell.Address} формула. Заменить её значением из чертежа?",
                MessageBoxButton.YesNo, MessageBoxImage.Warning) != System.Windows.MessageBoxResult.Yes) return;
        _book!.Update(new[] { cell }, _t);
        AfterWrite();
        Status = cell.Address + " обновлена.";
    }

    /// <summary>Убрать источник из привязки выбранной ячейки; без источников ячейка отвязывается.</summary>
    private void RemoveSource(SourceRow? s)
    {
        // Every source equal to the removed key is dropped. If none remain, the cell is unbound
        // instead, after the same confirmation Unbind asks.
        var cell = SelectedBound;
        if (cell == null || s == null) return;
        var refused = LicenseDenied();
        if (refused != null) { Ask(refused, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information); return; }
        var keys = cell.Binding.Sources.Where(k => !k.Equals(s.Key)).ToList();
        if (keys.Count == 0) { Unbind(); return; }
        _book!.Edit(cell, cell.Binding.Factor, cell.Binding.Digits, keys, _t);
        AfterWrite();
    }

    /// <summary>
    /// The number stays in the cell; only the binding is removed, and bindings and Dirty are
    /// refreshed without recalculation.
    /// </summary>
    private void Unbind()
    {
        var cell = SelectedBound;
        if (cell == null) return;
        if (Ask($"Отвязать ячейку {cell.Address} от чертежа? Число в ячейке останется, но обновляться из чертежа больше не будет.",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != System.Windows.MessageBoxResult.Yes) return;
        _book!.Unbind(cell);
        RefreshBindings();
        OnPropertyChanged(nameof(Dirty));
        Status = "Ячейка " + cell.Address + " отвязана.";
    }
}
