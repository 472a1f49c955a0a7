using System;
using System.Collections.Generic;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Model;

namespace Brimeto.Valnotec.SolreLioToRevit.Domain.BIM;

/// <summary>
/// The Revit floor types already in the project, indexed by name, so resolving a floor's type does not rescan the
/// whole collection for every floor in a site.
/// </summary>
public sealed class FloorTypeLookup<T> where T : class
{
    /// <summary>
    /// Names compare without regard to case, so "Slab" and "slab" are one entry and only the first
    /// type met is kept.
    /// </summary>
    private readonly Dictionary<string, T> _byName = new Dictionary<string, T>(System.StringComparer.OrdinalIgnoreCase);
    private readonly System.Func<T, double> _thicknessFeetOf;

    public FloorTypeLookup(System.Collections.Generic.IEnumerable<T> types, System.Func<T, string> nameOf, System.Func<T, double> thicknessFeetOf)
    {
        _thicknessFeetOf = thicknessFeetOf;
        // A name can match any number of host element types, so the first wins rather than the last.
        foreach (T type in types)
            _byName.TryAdd(nameOf(type), type);
    }

    public FloorTypeChoice Choose(string baseName, double thicknessFeet)
    {
        // Copied to a local so the lambda captures the delegate rather than the lookup instance.
        Func<T, double> thicknessOf = _thicknessFeetOf;
        return FloorTypeNaming.Choose(baseName, thicknessFeet, name =>
            _byName.TryGetValue(name, out T type) ? thicknessOf(type) : null);
    }

    /// <summary>
    /// Returns null for a name not in the project, since T is constrained to a reference type.
    /// </summary>
    public T Find(string name) => _byName.TryGetValue(name, out T type) ? type : null;
}
