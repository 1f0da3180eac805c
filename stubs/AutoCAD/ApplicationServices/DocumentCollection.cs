// A stand-in for AutoCAD: only what the plug-in calls, written from its callers.
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.AutoCAD.ApplicationServices;

/// <summary>The open drawings and the active one. The host opens and closes them; each raises its events.</summary>
public sealed class DocumentCollection
{
    private readonly List<Document> _documents = new();

    internal DocumentCollection() { }

    public Document? MdiActiveDocument { get; private set; }

    public event EventHandler<DocumentCollectionEventArgs>? DocumentCreated;
    public event EventHandler<DocumentCollectionEventArgs>? DocumentActivated;
    public event EventHandler<DocumentCollectionEventArgs>? DocumentToBeDeactivated;
    public event EventHandler<DocumentCollectionEventArgs>? DocumentToBeDestroyed;

    /// <summary>Opens a drawing on <paramref name="database"/> and makes it the active one.</summary>
    public Document Add(Database database, string name)
    {
        var document = new Document(database, name);
        _documents.Add(document);
        DocumentCreated?.Invoke(this, new DocumentCollectionEventArgs(document));
        if (MdiActiveDocument != null) DocumentToBeDeactivated?.Invoke(this, new DocumentCollectionEventArgs(MdiActiveDocument));
        MdiActiveDocument = document;
        DocumentActivated?.Invoke(this, new DocumentCollectionEventArgs(document));
        return document;
    }

    /// <summary>Closes a drawing; the one opened last before it becomes active.</summary>
    public void Close(Document document)
    {
        if (MdiActiveDocument == document) DocumentToBeDeactivated?.Invoke(this, new DocumentCollectionEventArgs(document));
        DocumentToBeDestroyed?.Invoke(this, new DocumentCollectionEventArgs(document));
        _documents.Remove(document);
        if (MdiActiveDocument != document) return;
        MdiActiveDocument = _documents.LastOrDefault();
        if (MdiActiveDocument != null) DocumentActivated?.Invoke(this, new DocumentCollectionEventArgs(MdiActiveDocument));
    }

    public IEnumerator<Document> GetEnumerator() => _documents.GetEnumerator();
}

public sealed class DocumentCollectionEventArgs : EventArgs
{
    public DocumentCollectionEventArgs(Document document) => Document = document;

    public Document Document { get; }
}
