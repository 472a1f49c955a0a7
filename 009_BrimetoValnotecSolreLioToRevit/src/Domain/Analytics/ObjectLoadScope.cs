using System.Collections.Generic;
using System.Threading;

namespace Brimeto.Valnotec.SolreLioToRevit.Domain.Analytics;

// Ambient scope mapping created Revit elements back to the SolreLio object
// that produced them, so a failed object can be recovered from nothing but the elements it
// actually created.
public sealed class ObjectLoadScope : System.IDisposable
{
    /// <summary>
    /// AsyncLocal flows the scope into awaited continuations and child tasks, so nested async work
    /// attributes created elements to the right object.
    /// </summary>
    private static readonly AsyncLocal<ObjectLoadScope?> s_current = new();

    private readonly ObjectLoadScope? _previous;
    private bool _builtInFamily;

    // The scope currently owning this thread/task. Null outside a scoped object load.
    public static ObjectLoadScope? Current
    {
        get { return s_current.Value; }
        private set { s_current.Value = value; }
    }

    private readonly List<long> _elementIds = new();

    public ObjectLoadScope(long objectId)
    {
        ObjectId = objectId;
        // Saving the outer scope lets nested scopes restore it on Dispose; scopes must be disposed
        // in reverse order of creation.
        _previous = Current;
        Current = this;
    }

    public long ObjectId { get; }

    // True when this object's load created, or used, geometry.
    public bool HasGeometry => _builtInFamily || _elementIds.Count > 0;

    public IReadOnlyList<long> ElementIds => _elementIds;

    /// <summary>
    /// Duplicate ids are kept as given; nothing here deduplicates them.
    /// </summary>
    public void NoteCreated(long elementId)
    {
        _elementIds.Add(elementId);
    }

    /// <summary>
    /// A built-in family counts as geometry even though no element id is recorded for it.
    /// </summary>
    public void NoteBuiltInFamily()
    {
        _builtInFamily = true;
    }

    public void Dispose()
    {
        Current = _previous;
    }
}
