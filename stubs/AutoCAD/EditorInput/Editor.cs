// Stand-in for AutoCAD's Editor (Autodesk.AutoCAD.EditorInput): the command line is standard output; there is no screen to pick on.
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.EditorInput;

public class Editor
{
    /// <summary>The view of a new metric drawing: the 420×297 sheet seen from above.</summary>
    private readonly ViewTableRecord _view = new() { Width = 420, Height = 297, CenterPoint = new Point2d(210, 148.5) };

    internal Editor() { }

    public void WriteMessage(string message) => Console.Write(message);

    /// <summary>Nobody can pick objects here, so the prompt is shown and answered as if the user pressed Esc.</summary>
    public PromptSelectionResult GetSelection(PromptSelectionOptions options)
    {
        WriteMessage(options.MessageForAdding + "*Отмена*");
        return new PromptSelectionResult(PromptStatus.Cancel, null);
    }

    /// <summary>Nothing is drawn, so there is nothing to highlight.</summary>
    public void SetImpliedSelection(ObjectId[] selectedObjects) { }

    public ViewTableRecord GetCurrentView() => Copy(_view, new ViewTableRecord());

    public void SetCurrentView(ViewTableRecord value) => Copy(value, _view);

    private static ViewTableRecord Copy(ViewTableRecord from, ViewTableRecord to)
    {
        to.Width = from.Width;
        to.Height = from.Height;
        to.CenterPoint = from.CenterPoint;
        to.Target = from.Target;
        to.ViewDirection = from.ViewDirection;
        to.ViewTwist = from.ViewTwist;
        return to;
    }
}

public class PromptSelectionOptions
{
    public string? MessageForAdding { get; set; }
}

public enum PromptStatus { Cancel = -5002, OK = 5100 }

public class PromptSelectionResult
{
    internal PromptSelectionResult(PromptStatus status, SelectionSet? value) { Status = status; Value = value; }

    public PromptStatus Status { get; }

    public SelectionSet? Value { get; }
}

public abstract class SelectionSet
{
    public abstract ObjectId[] GetObjectIds();
}
