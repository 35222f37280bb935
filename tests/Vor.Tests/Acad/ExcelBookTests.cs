using Vor.Acad.Excel;
using Xunit;

namespace Vor.Tests.Acad;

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
                if (create) File.WriteAllText(path, "");
                return Assert.Throws<ExcelException>(() => ExcelBook.Open(path)).Message;
            }
            Assert.Equal("Файл не найден: " + Path.Combine(dir, "нет.xlsx"), Refusal("нет.xlsx", create: false));
            Assert.Equal("Файлы .xls (Excel 97–2003) не поддерживаются: в них нельзя сохранить привязки. " +
                "Откройте файл в Excel и сохраните как «Книга Excel (*.xlsx)».", Refusal("old.XLS"));
            Assert.Equal("Поддерживаются книги Excel: .xlsx, .xlsm, .xlsb.", Refusal("table.csv"));
            // No Excel.Application ProgID here.
            Assert.Equal("Не найден Microsoft Excel. Для работы плагина нужен установленный Excel 2013 или новее.", Refusal("book.xlsx"));
        }
        finally { Directory.Delete(dir, true); }
    }
}
