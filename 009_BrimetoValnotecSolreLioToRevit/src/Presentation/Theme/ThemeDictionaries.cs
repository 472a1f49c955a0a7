using System;
using System.Collections.Generic;
using System.IO.Packaging;
using System.Linq;
using System.Windows;
using UiTheme = Brimeto.Valnotec.SolreLioToRevit.Domain.Theme.UiTheme;

namespace Brimeto.Valnotec.SolreLioToRevit.Presentation.Theme;

/// <summary>
/// Memoises the theme <see cref="ResourceDictionary"/>s by resource.
///
/// <para>
/// Loading a <see cref="ResourceDictionary"/> from a pack URI parses a XAML
/// stream, so loading per window — or worse, per menu open — would be wasteful.
/// Each dictionary is loaded at most once per process and then shared by every
/// root and every menu.
/// </para>
///
/// <para>
/// A load that throws — a missing or corrupt resource — is remembered, so a
/// second asker gets an exception instead of a second attempt. A static theme
/// dictionary that cannot be parsed fails the same way every time, and re-trying
/// it on every menu open would only re-throw.
/// </para>
/// </summary>
internal sealed class ThemeDictionaries
{
    private const string LightResource = "Presentation/Theme/LightTheme.xaml";
    private const string DarkResource = "Presentation/Theme/DarkTheme.xaml";

    private readonly Func<string, ResourceDictionary> _load;
    /// <summary>
    /// A dictionary instance is shared by every root and menu, and IsThemeDictionary relies on that
    /// reference identity.
    /// </summary>
    private readonly Dictionary<string, ResourceDictionary> _loaded = new(StringComparer.Ordinal);
    /// <summary>
    /// A resource never appears in both maps, because a failure is recorded only when no load
    /// succeeded.
    /// </summary>
    private readonly Dictionary<string, Exception> _failed = new(StringComparer.Ordinal);

    public ThemeDictionaries(Func<string, ResourceDictionary>? load = null)
    {
        _load = load ?? Load;
    }

    public ResourceDictionary Get(UiTheme theme)
    {
        return Get(theme == UiTheme.Dark ? DarkResource : LightResource);
    }

    public ResourceDictionary Get(ThemeExtension extension, UiTheme theme)
    {
        return Get(extension.ResourceFor(theme));
    }

    public bool IsThemeDictionary(ResourceDictionary dictionary)
    {
        // Identity comparison, not value equality, so a dictionary the author merged with the same
        // content is still treated as the author's own.
        return _loaded.Values.Any(loaded => ReferenceEquals(loaded, dictionary));
    }

    private ResourceDictionary Get(string resource)
    {
        if (!_loaded.TryGetValue(resource, out var dictionary))
        {
            if (_failed.TryGetValue(resource, out var cause))
            {
                // The first exception is kept as the inner exception, so the real cause stays
                // visible on every later call.
                throw new InvalidOperationException(
                    $"The theme dictionary '{resource}' could not be loaded earlier and is not tried again.",
                    cause);
            }

            try
            {
                dictionary = _load(resource);
            }
            catch (Exception exception)
            {
                _failed[resource] = exception;
                // Rethrows with the original stack; TryInstall in the applier logs it.
                throw;
            }

            _loaded[resource] = dictionary;
        }

        return dictionary;
    }

    private static ResourceDictionary Load(string resource)
    {
        // Referenced so the pack URI scheme is registered for this process; the
        // resources live in this same assembly.
        _ = PackUriHelper.UriSchemePack;

        // The assembly name is part of the pack URI, so a renamed assembly still finds its own
        // embedded resources.
        var assemblyName = typeof(ThemeDictionaries).Assembly.GetName().Name;

        return new ResourceDictionary
        {
            Source = new Uri(
                $"pack://application:,,,/{assemblyName};component/{resource}",
                UriKind.Absolute),
        };
    }
}
