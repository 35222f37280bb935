namespace Vor.Acad.UI;

/// <summary>Mark drawn on a bound cell; SheetView indexes its brushes by it, and None draws nothing.</summary>
public enum CellMark { None, Ok, Outdated, Edited, Problem }
