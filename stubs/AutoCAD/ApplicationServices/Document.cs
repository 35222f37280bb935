// Stand-in for AutoCAD's open drawings (Document, DocumentCollection): each one a Database in memory.
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;

namespace Autodesk.AutoCAD.ApplicationServices;

public class DocumentCollection
{
    private int _count;

    public Document? MdiActiveDocument { get; private set; }

    public event EventHandler<DocumentCollectionEventArgs>? DocumentActivated;

    /// <summary>Opens a new drawing and makes it active. There are no templates here: every new drawing is empty.</summary>
    public Document Add(string templateFileName)
    {
        var doc = new Document($"Drawing{++_count}.dwg", new Database(true, false));
        MdiActiveDocument = doc;
        DocumentActivated?.Invoke(this, new DocumentCollectionEventArgs(doc));
        return doc;
    }
}

public class DocumentCollectionEventArgs : EventArgs
{
    public DocumentCollectionEventArgs(Document document) => Document = document;

    public Document Document { get; }
}

public class Document
{
    internal Document(string name, Database database) { Name = name; Database = database; }

    public string Name { get; }

    public Database Database { get; }

    public Editor Editor { get; } = new();

    /// <summary>Text for the command line, taken by the host as if typed once the current command ends.</summary>
    public Queue<string> PendingInput { get; } = new();

    public void SendStringToExecute(string command, bool activate, bool wrapUpInactiveDoc, bool echoCommand) => PendingInput.Enqueue(command);

    public DocumentLock LockDocument() => new();
}

/// <summary>The host here runs one command at a time on one thread, so there is nothing to lock.</summary>
public sealed class DocumentLock : IDisposable
{
    internal DocumentLock() { }

    public void Dispose() { }
}
