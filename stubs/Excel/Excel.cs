// Stand-in for the Excel interop assembly (Microsoft.Office.Interop.Excel): the interfaces and enums
// ExcelBook calls, with nothing behind them. There is no COM here, so Excel never implements them;
// the ExcelBook tests answer them with a proxy of their own.
using System.Collections;

namespace Microsoft.Office.Interop.Excel;

public interface Application
{
    bool Visible { get; set; }
    bool DisplayAlerts { get; set; }
    bool AskToUpdateLinks { get; set; }
    bool EnableEvents { get; set; }
    bool UserControl { get; set; }
    int Hwnd { get; }
    Workbooks Workbooks { get; }
    XlCalculation Calculation { get; }
    void Calculate();
    void Quit();
}

public interface Workbooks
{
    int Count { get; }
    /// <summary>
    /// Interop parameters such as Origin, Delimiter and Editable, which come before Notify there,
    /// are left out, so only named arguments match.
    /// </summary>
    Workbook Open(string Filename, object? UpdateLinks = null, object? ReadOnly = null, object? Format = null,
        object? Password = null, object? WriteResPassword = null, object? IgnoreReadOnlyRecommended = null,
        object? Notify = null, object? AddToMru = null);
}

public interface _Workbook
{
    Application Application { get; }
    Sheets Worksheets { get; }
    object ActiveSheet { get; }
    Names Names { get; }
    bool ReadOnly { get; }
    bool Saved { get; }
    string FullName { get; }
    void Save();
    void Activate();
    /// <summary>
    /// Close takes SaveChanges only; the interop method also takes Filename and RouteWorkbook.
    /// </summary>
    void Close(object? SaveChanges = null);
}

public interface Workbook : _Workbook { }

public interface Sheets : IEnumerable
{
    object this[object Index] { get; }
}

public interface Worksheet
{
    string Name { get; }
    XlSheetVisibility Visible { get; }
    bool ProtectContents { get; }
    Range UsedRange { get; }
    Range Cells { get; }
    Range Columns { get; }
    // C# declares no indexed properties: Range[Cell1, Cell2] goes through Range's default indexer.
    Range Range { get; }
    void Activate();
}

public interface Range
{
    dynamic this[object RowIndex, object? ColumnIndex = null] { get; }
    int Row { get; }
    int Column { get; }
    int Count { get; }
    Range Rows { get; }
    Range Columns { get; }
    object Value2 { get; set; }
    object Text { get; }
    object Formula { get; }
    object HasFormula { get; }
    object MergeCells { get; }
    Range MergeArea { get; }
    object Locked { get; }
    object Hidden { get; }
    object Width { get; }
    Validation Validation { get; }
    object get_Value(object? RangeValueDataType = null);
    Range? Find(object What, object? After = null, object? LookIn = null, object? LookAt = null, object? SearchOrder = null,
        XlSearchDirection SearchDirection = XlSearchDirection.xlNext, object? MatchCase = null, object? MatchByte = null,
        object? SearchFormat = null);
}

public interface Validation
{
    int Type { get; }
    string InputTitle { get; set; }
    string InputMessage { get; set; }
    bool IgnoreBlank { get; set; }
    bool ShowInput { get; set; }
    bool ShowError { get; set; }
    void Add(XlDVType Type, object? AlertStyle = null);
    void Delete();
}

public interface Names : IEnumerable
{
    Name Add(object? Name = null, object? RefersTo = null, object? Visible = null);
    Name Item(object? Index = null);
}

public interface Name
{
    string Name { get; }
    object RefersTo { get; }
    void Delete();
}

public enum XlSheetVisibility { xlSheetVisible = -1 }
public enum XlCalculation { xlCalculationAutomatic = -4105 }
public enum XlSearchOrder { xlByRows = 1, xlByColumns = 2 }
public enum XlFindLookIn { xlFormulas = -4123 }
public enum XlLookAt { xlPart = 2 }
public enum XlSearchDirection { xlNext = 1, xlPrevious = 2 }
public enum XlRangeValueDataType { xlRangeValueXMLSpreadsheet = 11 }
public enum XlDVType { xlValidateInputOnly = 0 }
