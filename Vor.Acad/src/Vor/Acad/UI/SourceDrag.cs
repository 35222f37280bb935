using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Vor.Core;

namespace Vor.Acad.UI
{
    /// <summary>Handed to the spreadsheet surface: dragging rows in the window over a column.</summary>
    public sealed class SourceDrag
    {
        /// <summary>
        /// The drag source and the drop target must use this exact format string to find the
        /// payload.
        /// </summary>
        public const string Format = "PrilaRel.Vor.Sources";
        public SourceDrag(IList<SourceKey> keys) => Keys = keys;
        public IList<SourceKey> Keys { get; }
    }

    /// <summary>A drag has entered/left a cell, or is being dropped there.</summary>
    public sealed class CellEventArgs : EventArgs
    {
        /// <summary>
        /// Row and Col are stored as given, with no range check. Drag stays null unless supplied.
        /// </summary>
        public CellEventArgs(int row, int col, SourceDrag drag = null) { Row = row; Col = col; Drag = drag; }
        public int Row { get; }
        public int Col { get; }
        public SourceDrag Drag { get; }
    }
}
