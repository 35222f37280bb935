/*
 * Carries one binding's worksheet position, cell value, computed value and check state; Address
 * and StateText turn these into the text shown for the cell.
 */
using Vor.Core;

namespace Vor.Acad.Excel;

public sealed class BoundCell
{
    public Binding Binding = null!;
    public string Sheet = null!;
    public int Row, Col;
    public BindingState State;
    public object? CellValue;
    public double Computed;
    public List<SourceKey> Missing = new();

    public string Address => State == BindingState.Lost ? Binding.Address ?? "?" : CellRef.Address(Row, Col);
    /// <summary>
    /// An Ok state with any missing source keys gets its own label instead of the up-to-date one.
    /// </summary>
    public string StateText => State switch
    {
        BindingState.Ok => Missing.Count > 0 ? "нет в чертеже" : "актуально",
        BindingState.Outdated => "устарело",
        BindingState.Edited => "изменено в Excel",
        BindingState.Formula => "в ячейке формула",
        _ => "ячейка удалена",
    };
}
