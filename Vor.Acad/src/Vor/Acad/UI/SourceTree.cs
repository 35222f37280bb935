using System.Collections.ObjectModel;
using System.Windows;
using Obbeto.Civil.Infrastructure;
using Vor.Acad.Excel;
using Vor.Core;

namespace Vor.Acad.UI;

/// <summary>
/// Кусочки данных чертежа в панели фильтров.
///
/// <see cref="SourceItem"/> — то, что можно перетаскивать в ячейку VOR; оно
/// знает про свои ячейки и умеет показать их при клике.
/// <see cref="LayerRow"/>/<see cref="BlockNode"/>/<see cref="BindingRow"/> —
/// строки таблиц панели.
/// <see cref="PropChoice"/> — один вариант разбивки блока.
/// </summary>

public abstract class SourceItem : ObservableObject
{
    List<BoundCell> _cells = new();
    List<BoundCell> _partial = new();
    string? _sheet;
    int _next;

    protected SourceItem(SourceKey key) { Key = key; }

    public SourceKey Key { get; }

    /// <summary>Ячейки, в которых это уже стоит (как они заданы в VOR). Пустой,
    /// если такого куска чертежа в книге нет совсем.</summary>
    public IReadOnlyList<BoundCell> Cells => _cells;

    /// <summary>То, чем подсвечивают на листе: прямые связи, а если их нет —
    /// данные по разбивке этого блока.</summary>
    public IReadOnlyList<BoundCell> HighlightCells => _cells.Count > 0 ? _cells : _partial;

    /// <summary>Такие данные уже есть в книге — чтобы не тащить их ещё раз.</summary>
    public bool IsBound => _cells.Count > 0;

    /// <summary>В книге есть этот блок, но его группы задают разбивки, которых
    /// в книге нет (иначе было бы <see cref="IsBound"/>).</summary>
    public bool IsPartlyBound => _cells.Count == 0 && _partial.Count > 0;

    public bool HasUsage => _cells.Count > 0 || _partial.Count > 0;

    /// <summary>Подсказка на строке: где это уже стоит. <c>null</c> — книги нет
    /// или таких данных в ней нет.</summary>
    public string? UsageText
    {
        get
        {
            if (_cells.Count > 0) return "→ " + Addresses(_cells);
            if (_partial.Count > 0) return "по разбивке → " + Addresses(_partial);
            return null;
        }
    }

    /// <summary>Подробнее для всплывающей подсказки: каждый адрес и словами —
    /// что там задано. <c>null</c>, если данных в книге нет.</summary>
    public string? UsageTooltip
    {
        get
        {
            var cells = _cells.Count > 0 ? _cells : _partial;
            if (cells.Count == 0) return null;
            var head = _cells.Count > 0
                ? "Данные уже в книге:"
                : "В книге есть данные по разбивке этого блока:";
            var lines = cells.Select(c => c.Sheet + "!" + c.Address + " — " + c.Binding.Describe());
            return head + "\n" + string.Join("\n", lines) + "\nЩёлкните, чтобы перейти к ячейке"
                 + (cells.Count > 1 ? " (повторный щелчок — к следующей)." : ".");
        }
    }

    string Addresses(List<BoundCell> cells)
    {
        // Cells on the current sheet show only their address. Cells on other sheets are prefixed
        // with the sheet name.
        var a = cells.Select(c => c.Sheet == _sheet ? c.Address : c.Sheet + "!" + c.Address)
                     .Distinct().ToList();
        // Only the first four distinct addresses are shown. For six addresses this gives "A1, A2,
        // A3, A4 и ещё 2".
        return string.Join(", ", a.Take(4)) + (a.Count > 4 ? $" и ещё {a.Count - 4}" : "");
    }

    internal void SetUsage(List<BoundCell> own, List<BoundCell> partial, string? sheet)
    {
        // A null list becomes an empty one, so the Count checks elsewhere never meet null.
        _cells = own ?? new();
        _partial = partial ?? new();
        _sheet = sheet;
        // New usage data can change the list, so the cycle starts again from its first cell.
        _next = 0;
        // Every derived property reads the two lists. All of them must be raised, or the bindings
        // keep showing the old usage.
        foreach (var p in new[] { nameof(IsBound), nameof(IsPartlyBound), nameof(HasUsage),
                                  nameof(UsageText), nameof(UsageTooltip), nameof(Cells) })
            OnPropertyChanged(p);
    }

    /// <summary>Следующая ячейка для перехода: сначала те, что на текущем листе, дальше
    /// по кругу. Порядок стабилен, поэтому повторные щелчки листают по одной ячейке.</summary>
    internal BoundCell? NextCell()
    {
        // The list is re-sorted on every call. The key false sorts before true, so cells on the
        // current sheet come first. The sheet, row and column tie-breaks keep the order the same
        // between clicks.
        var list = (_cells.Count > 0 ? _cells : _partial)
                   .OrderBy(c => c.Sheet != _sheet).ThenBy(c => c.Sheet)
                   .ThenBy(c => c.Row).ThenBy(c => c.Col).ToList();
        if (list.Count == 0) return null;
        // The index keeps growing and wraps with the modulo, so with 3 cells the clicks go 0, 1,
        // 2, 0. It restarts only when SetUsage runs again.
        var c = list[_next % list.Count];
        _next++;
        return c;
    }
}

/// <summary>Строка сводки по слою.</summary>
public sealed class LayerRow : SourceItem
{
    public LayerRow(SourceKey key, LayerTotal t) : base(key)
    {
        Name = t.Layer;
        Count = t.Count;
        Total = t.Total;
        Suspicious = t.Suspicious;
    }

    public string Name { get; }
    public int Count { get; }
    public double Total { get; }

    /// <summary>Число сомнительных контуров или штриховок: самопересечения и ошибки
    /// вычисления площади.</summary>
    public int Suspicious { get; }

    public bool HasWarning => Suspicious > 0;

    public string CountText => Count.ToString("N0", VorViewModel.Ru) + " об.";
    public string TotalText => VorViewModel.Num(Total, 2) + " " + Key.Unit;

    public string WarningText => Key.Kind == SourceKind.Hatch
        ? $"Штриховок, площадь которых AutoCAD не смог вычислить: {Suspicious}. Они посчитаны как 0 — проверьте их (правая кнопка → «Показать сомнительные»)."
        : $"Контуров с самопересечением или ошибкой площади: {Suspicious}. Площадь таких контуров может быть неверной — проверьте их (правая кнопка → «Показать сомнительные»).";
}

/// <summary>Один из вариантов разбивки блока (по какому атрибуту делить).</summary>
public sealed class PropChoice
{
    public PropChoice(string? key) { Key = key; }
    public string? Key { get; }
    public string Name => Key == null ? "Не разбивать" : BlockProps.Label(Key);
    public override string ToString() => Name;
}

/// <summary>Уровень выбора блоков: весь блок или разбивка по его атрибуту.
/// Разбивку можно делать дальше — уровень за уровнем.</summary>
public sealed class BlockNode : SourceItem
{
    readonly Takeoff _t;
    readonly Dictionary<string, string> _groupState;
    readonly Action<SourceItem>? _usage;
    PropChoice? _groupBy;
    bool _expanded;
    List<PropChoice>? _props;

    internal BlockNode(Takeoff t, SourceKey key, string title, int count,
                       Dictionary<string, string> groupState, Action<SourceItem>? usage) : base(key)
    {
        _t = t;
        Title = title;
        Count = count;
        _groupState = groupState;
        _usage = usage;
        // The callback runs before Children exists and before a saved split is rebuilt. Child
        // nodes made in Rebuild run it for themselves.
        usage?.Invoke(this);
        Children = new ObservableCollection<BlockNode>();

        // Раскрываем разбивку, которую пользователь уже задавал.
        if (groupState.TryGetValue(key.Serialize(), out var prop))
        {
            var pc = Props.FirstOrDefault(p => p.Key == prop);
            if (pc != null)
            {
                _groupBy = pc;
                Rebuild();
                // The field is set directly because nothing is bound yet. The setter would raise a
                // change that no one receives.
                _expanded = true;   // без OnPropertyChanged: UI ещё не подключен
            }
        }
    }

    public string Title { get; }
    public int Count { get; }
    public string CountText => Count.ToString("N0", VorViewModel.Ru) + " шт";

    public bool IsGroup => Key.Filter.Count > 0;

    /// <summary>Разбивать есть смысл, только если есть хоть один атрибут для разбивки.</summary>
    public bool CanGroup => Props.Count > 1;
    public bool IsGrouped => _groupBy != null;

    public string Tooltip => Key.Title + " — " + CountText + ". Перетащите в ячейку листа.";

    /// <summary>Параметры только этого блока или этой разбивки.</summary>
    public List<PropChoice> Props => _props ??= new List<PropChoice> { new(null) }
        .Concat(_t.PropsOf(Key).Select(k => new PropChoice(k))).ToList();

    public PropChoice GroupBy
    {
        // When there is no split, the "no split" entry is reported, so the selector always has a
        // value.
        get => _groupBy ?? Props[0];
        set
        {
            // Choices are compared by attribute key, not by instance. Re-selecting the same
            // attribute therefore does not rebuild the children.
            if (value?.Key == _groupBy?.Key) return;
            // A choice with a null key is stored as null, so IsGrouped stays false.
            _groupBy = value?.Key == null ? null : value;
            // The dictionary is shared by the whole tree and keyed by the serialized key. Nodes
            // rebuilt later read their split back from it.
            if (_groupBy == null) _groupState.Remove(Key.Serialize());
            else _groupState[Key.Serialize()] = _groupBy.Key!;
            // Children are rebuilt before expanding, so the node opens with its new rows.
            Rebuild();
            IsExpanded = _groupBy != null;
            OnPropertyChanged(nameof(GroupBy));
            OnPropertyChanged(nameof(IsGrouped));
        }
    }

    public bool IsExpanded
    {
        get => _expanded;
        set => Set(ref _expanded, value);
    }

    public ObservableCollection<BlockNode> Children { get; }

    void Rebuild()
    {
        Children.Clear();
        if (_groupBy == null) return;
        // Each child narrows the key by one attribute value and gets the same shared state. This
        // lets nested splits restore level by level.
        foreach (var (val, sum) in _t.GroupBy(Key, _groupBy.Key!))
            Children.Add(new BlockNode(_t, Key.With(_groupBy.Key!, val),
                                       BlockProps.Short(_groupBy.Key!) + " = " + (val.Length == 0 ? "(пусто)" : val),
                                       sum, _groupState, _usage));
    }
}

public sealed class BindingRow
{
    public BindingRow(BoundCell c) { Cell = c; }
    public BoundCell Cell { get; }
    /// <summary>
    /// Null sheet names are shown as "?".
    /// </summary>
    public string Sheet => Cell.Sheet ?? "?";
    public string Address => Cell.Address;
    public string Where => Sheet + " · " + Address;
    public string Text => Cell.Binding.Describe();
    public string Value => VorViewModel.Num(Cell.Computed, Cell.Binding.Digits) + " " + Cell.Binding.Unit;
    public string State => Cell.StateText;
    public CellMark Mark => VorViewModel.MarkOf(Cell);
    public bool IsWarn => Mark != CellMark.Ok;
}

/// <summary>Строка описи: источник данных и его сводка.</summary>
public sealed class SourceRow
{
    public SourceRow(SourceKey k, double value, bool missing) { Key = k; Value = value; Missing = missing; }
    public SourceKey Key { get; }
    public string Title => Key.Title;
    public double Value { get; }
    public bool Missing { get; }
    public string ValueText => Missing
        ? "нет в чертеже"
        : VorViewModel.Num(Value, Key.Kind == SourceKind.Blocks ? 0 : 2) + " " + Key.Unit;
}

/// <summary>Пункт раскрывающегося списка единиц в форме каталога.</summary>
public sealed class UnitChoice
{
    public UnitChoice(string name, double scale) { Name = name; Scale = scale; }
    public string Name { get; }
    public double Scale { get; }
    public override string ToString() => Name;
}
