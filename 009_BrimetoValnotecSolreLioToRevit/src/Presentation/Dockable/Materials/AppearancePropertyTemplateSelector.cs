using System;
using System.Windows;
using System.Windows.Controls;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Materials;

namespace Brimeto.Valnotec.SolreLioToRevit.Presentation.Dockable.Materials;

/// <summary>
/// Data template selector that renders each DataGrid row with a template chosen by
/// <see cref="AppearancePropertyRowViewModel.Kind"/>. Template lookup is by a convention-based
/// resource name so the XAML side can stay declarative — e.g. a row with kind `Double` resolves
/// to resource key `AppearancePropertyDoubleTemplate`.
/// </summary>
public sealed class AppearancePropertyTemplateSelector : DataTemplateSelector
{
	/// <summary>Resolve the row's template from its kind, falling back to the double template for unknown kinds.</summary>
	public override DataTemplate? SelectTemplate(object item, DependencyObject container)
	{
		// Items that are not rows, or containers without resource lookup, get the base behaviour,
		// which usually means no template.
		if (item is not AppearancePropertyRowViewModel row ||
			container is not FrameworkElement fe)
			return base.SelectTemplate(item, container);

		// Texture has its own template but no branch in ToEdit, so it is shown yet only carries
		// its name and kind back as an edit. Unknown kinds render with the double editor.
		var templateKey = row.Kind switch
		{
			AppearancePropertyKind.Double   => "AppearancePropertyDoubleTemplate",
			AppearancePropertyKind.Boolean  => "AppearancePropertyBooleanTemplate",
			AppearancePropertyKind.Color4   => "AppearancePropertyColor4Template",
			AppearancePropertyKind.Texture  => "AppearancePropertyTextureTemplate",
			AppearancePropertyKind.Integer  => "AppearancePropertyIntegerTemplate",
			_                               => "AppearancePropertyDoubleTemplate",
		};

		// FindResource walks up the container's resource tree and throws if the key is missing, so
		// every key listed above must be defined in XAML that the grid can reach.
		return fe.FindResource(templateKey) as DataTemplate;
	}
}
