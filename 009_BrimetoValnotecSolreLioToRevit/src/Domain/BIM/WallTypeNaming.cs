using System.Globalization;
using System.Text.RegularExpressions;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Model;

namespace Brimeto.Valnotec.SolreLioToRevit.Domain.BIM;

/// <summary>
/// A wall type is named after its ValnoTec component where the element has a
/// usable component name, and automatically where it has none.
/// </summary>
public static class WallTypeNaming
{
    /// <summary>
    /// Appended to the name of a finish layer's type, so it stays apart from the
    /// type of the wall itself.
    /// </summary>
    public const string FinishMarker = " (finish)";

    /// <summary>
    /// ValnoTec's default component name, which every anonymous component carries:
    /// <c>Component</c>, or <c>Component#3</c> once there are several of them.
    /// </summary>
    private static readonly Regex ValnoTecDefaultName = new(@"^(Component|Group)(#[0-9]+)?$",
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    /// <summary>
    /// The instance's name takes precedence over the definition's name. The result is null when
    /// neither is usable.
    /// </summary>
    public static string? SourceNameFor(IElement element)
        => UsableName(element.GetInteroperabilityComponentInstance())
           ?? UsableName(element.GetInteroperabilityComponentDefinition());

    /// <summary>
    /// The finish marker is appended only to a component-derived name. An automatic name is
    /// returned unchanged.
    /// </summary>
    public static string BaseNameFor(string? sourceName, string autoName, bool isFinishLayer)
        => sourceName is null ? autoName : isFinishLayer ? sourceName + FinishMarker : sourceName;

    /// <summary>
    /// Tries <paramref name="baseName"/>, then <c>(2)</c>, <c>(3)</c>… in turn. A name
    /// whose type is exactly the same wall is reused; at the first free name, the
    /// first name whose type matched in layout is reused if there was one, and
    /// otherwise the free name is taken for a new type.
    /// </summary>
    public static WallTypeChoice Choose(string baseName, Func<string, WallTypeMatch> match)
    {
        // This holds the first candidate whose type matched in layout only. Later layout matches
        // never replace it.
        string? lookalike = null;
        // The loop ends only when match returns Free or Exact for some candidate, so match must
        // eventually report a free name.
        for (var n = 1; ; n++)
        {
            // The first try is the bare name, and later tries look like "Name (2)". The invariant
            // culture keeps the numbers in ASCII digits.
            var candidate = n == 1
                ? baseName
                : string.Create(CultureInfo.InvariantCulture, $"{baseName} ({n})");

            switch (match(candidate))
            {
                case WallTypeMatch.Free:
                    // A free name is taken only when no layout lookalike came earlier; otherwise
                    // that lookalike is reused.
                    return lookalike is { } previous ? new(previous, true) : new(candidate, false);
                case WallTypeMatch.Exact:
                    return new(candidate, true);
                // Layout matches after the first one fall through and the loop continues.
                case WallTypeMatch.Layout when lookalike is null:
                    lookalike = candidate;
                    break;
            }
        }
    }

    /// <summary>
    /// The name is sanitized first, so an input that reduces to nothing, or to a default name,
    /// counts as unnamed.
    /// </summary>
    private static string? UsableName(string? name)
    {
        var sanitized = Utils.SanitizeName(name);
        // The regex rejects both "Component" and "Group" defaults, in any letter case, with an
        // optional "#number" suffix.
        return sanitized.Length > 0 && !ValnoTecDefaultName.IsMatch(sanitized)
            ? sanitized
            : null;
    }
}

/// <param name="Name">The name to use for the wall type.</param>
/// <param name="ReuseExisting">
/// True to place the new walls on that type rather than creating it.
/// </param>
public readonly record struct WallTypeChoice(string Name, bool ReuseExisting);
