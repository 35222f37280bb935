using System;
using Vor.Core;

namespace Vor.Acad.Excel
{
    /// <summary>Ошибка при работе с книгой Excel.</summary>
    public sealed class ExcelException : Exception
    {
        /// <summary>
        /// Resolve catches this to mark a binding Lost when its cell cannot be read.
        /// </summary>
        public ExcelException(string message, Exception inner = null) : base(message, inner) { }
    }
}
