/*
 * Immutable string name/value pair whose two generated properties are both marked Bindable.
 */
using System.ComponentModel;
namespace Brimeto.Valnotec.SolreLioToRevit.Presentation.Dockable.Materials;
public sealed record NameValuePair([property: Bindable(true)] string Name, [property: Bindable(true)] string Value);
