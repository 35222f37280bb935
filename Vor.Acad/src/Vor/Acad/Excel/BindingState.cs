namespace Vor.Acad.Excel;

/// <summary>State of a bound cell against the current take-off (see BoundBook.StateOf).</summary>
public enum BindingState { Ok, Outdated, Edited, Formula, Lost }
