using System.IO;
using System.Text;

namespace Vor.Acad.Excel
{
    /// <summary>
    /// Протокол диагностики Excel-операций. Файл лежит во временной папке и переживает
    /// закрытие чертежа; при превышении размера начинается заново.
    /// </summary>
    internal static class ExcelLog
    {
        static readonly object Lock = new object();

        public static string FilePath => Path.Combine(Path.GetTempPath(), "PrilaRel", "vor-excel.log");

        public static void Write(string message)
        {
            try
            {
                // Serializes writers inside this process only.
                lock (Lock)
                {
                    // Does nothing if the folder already exists.
                    Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                    var fi = new FileInfo(FilePath);
                    // Past 200,000 bytes, the whole log is dropped and starts over.
                    if (fi.Exists && fi.Length > 200_000) File.Delete(FilePath);
                    File.AppendAllText(FilePath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {message}{Environment.NewLine}", Encoding.UTF8);
                }
            }
            catch (Exception) { /* журнал не должен ронять вызывающий код */ }
        }
    }
}
