using System.Reflection;
using Vor.Acad.Excel;
using Vor.Core;
using Xunit;
using Excel = Microsoft.Office.Interop.Excel;

namespace Vor.Tests.Acad;

/// <summary>
/// Each test builds only what the code under test reads, so no running Excel is needed.
/// </summary>
public class ExcelBookTests
{
    [Fact]
    public void OpenRefusesMissingFilesOtherFormatsAndAMachineWithoutExcel()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        try
        {
            string Refusal(string name, bool create = true)
            {
                var path = Path.Combine(dir, name);
                // An empty file is enough: every refusal here is decided by existence, extension
                // or a missing Excel, before any content is read.
                if (create) File.WriteAllText(path, "");
                return Assert.Throws<ExcelException>(() => ExcelBook.Open(path)).Message;
            }
            Assert.Equal("Файл не найден: " + Path.Combine(dir, "нет.xlsx"), Refusal("нет.xlsx", create: false));
            // The upper-case "old.XLS" shows the extension check ignores case.
            Assert.Equal("Файлы .xls (Excel 97–2003) не поддерживаются: в них нельзя сохранить привязки. " +
                "Откройте файл в Excel и сохраните как «Книга Excel (*.xlsx)».", Refusal("old.XLS"));
            Assert.Equal("Поддерживаются книги Excel: .xlsx, .xlsm, .xlsb.", Refusal("table.csv"));
            // No Excel.Application ProgID here.
            Assert.Equal("Не найден Microsoft Excel. Для работы плагина нужен установленный Excel 2013 или новее.", Refusal("book.xlsx"));
        }
        finally { Directory.Delete(dir, true); }
    }

    /// <summary>Answers the Excel interfaces from a function of the member's name and arguments.</summary>
    public class Fake : DispatchProxy
    {
        Func<string, object?[], object?> _on = null!;
        /// <summary>
        /// A property getter arrives with no arguments; the null is turned into an empty array so
        /// handlers index it without checks.
        /// </summary>
        protected override object? Invoke(MethodInfo? m, object?[]? a) => _on(m!.Name, a ?? []);
        public static T Of<T>(Func<string, object?[], object?> on) where T : class
        {
            // DispatchProxy.Create takes no state, so the handler is set on the proxy after it is
            // made.
            var p = Create<T, Fake>();
            ((Fake)(object)p)._on = on;
            return p;
        }
    }

    [Fact]
    public void RefreshTakesTheTextOfAConstantThatReplacedAFormulaAndExcelsTextOfANewFormula()
    {
        var m = SheetModel.Parse("<Workbook xmlns='urn:schemas-microsoft-com:office:spreadsheet' "
            + "xmlns:ss='urn:schemas-microsoft-com:office:spreadsheet'><Worksheet><Table><Row>"
            + "<Cell ss:Formula='=B1'><Data ss:Type='String'>old</Data></Cell><Cell><Data ss:Type='String'>a</Data></Cell>"
            + "</Row></Table></Worksheet></Workbook>", 1, 1, 1, 2);
        m.Name = "Лист1";
        // Now A1 holds the constant "new", and B1 a formula whose string Excel shows formatted.
        var now = new[] { ("new", false, "new"), ("b", true, "Итого: b") };
        // Each cell answers only HasFormula and Text; any other member throws, so the test fails
        // if Refresh reads more from a single cell.
        Excel.Range Cell(int col) => Fake.Of<Excel.Range>((n, _) => n switch
        {
            "get_HasFormula" => now[col - 1].Item2,
            "get_Text" => now[col - 1].Item3,
            _ => throw new NotSupportedException(n),
        });
        // Value2 of the used block carries the current raw values: A1 "new", B1 "b".
        var values = new object[,] { { now[0].Item1, now[1].Item1 } };
        var block = Fake.Of<Excel.Range>((n, _) => n == "get_Value2" ? values : throw new NotSupportedException(n));
        var sheet = Fake.Of<Excel.Worksheet>((n, _) => n switch
        {
            "get_Cells" => Fake.Of<Excel.Range>((_, a) => Cell((int)a[1]!)),
            "get_Range" => Fake.Of<Excel.Range>((_, _) => block),
            _ => throw new NotSupportedException(n),
        });
        // The sheet is found by the model's Name, which is why the name is set above.
        var sheets = Fake.Of<Excel.Sheets>((_, a) => Equals(a[0], "Лист1") ? sheet : throw new NotSupportedException());
        var wb = Fake.Of<Excel.Workbook>((n, _) => n == "get_Worksheets" ? sheets : throw new NotSupportedException(n));
        // The non-public constructor and the _wb field let the fake workbook stand in for a real
        // one.
        var book = (ExcelBook)typeof(ExcelBook).GetConstructor(BindingFlags.NonPublic | BindingFlags.Instance, [typeof(string)])!
            .Invoke(["book.xlsx"]);
        typeof(ExcelBook).GetField("_wb", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(book, wb);

        // Both cells changed, so both are reported.
        Assert.Equal(2, book.Refresh(m).Count);
        Assert.Equal(("new", null, "new"), (m.Cell(1, 1)!.Raw, m.Cell(1, 1)!.Formula, m.Cell(1, 1)!.Text));
        // The new formula comes back as "=" and its Text is what Excel shows, not the raw value.
        Assert.Equal(("b", "=", "Итого: b"), (m.Cell(1, 2)!.Raw, m.Cell(1, 2)!.Formula, m.Cell(1, 2)!.Text));
    }
}
