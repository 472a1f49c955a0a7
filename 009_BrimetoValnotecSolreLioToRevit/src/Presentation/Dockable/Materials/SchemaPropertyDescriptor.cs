using System;
using System.Collections.Generic;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Materials;

namespace Brimeto.Valnotec.SolreLioToRevit.Presentation.Dockable.Materials;

/// <summary>
/// Metadata for one appearance-asset editor row — the bounds, display scale, and enum labels.
/// Each <see cref="SchemaDefinition"/> ships a complete list of descriptors, and the host
/// walks it linearly to build the row view-model list.
///
/// <para>The <see cref="DisplayLabelFactory"/> is a lambda rather than a static string so
/// every row re-resolves its translation on a culture swap.</para>
/// </summary>
public sealed record SchemaPropertyDescriptor(
	string RevitPropertyName,
	Func<string> DisplayLabelFactory,
	AppearancePropertyKind Kind,
	AppearanceSection Section,
	int Order,
	double Min = 0,
	double Max = 100,
	string? CompanionTexturePropertyName = null,
	bool ZeroedWhenSectionDisabled = false,
	double DisplayScale = 1.0,
	string NumberFormat = "F0",
	Func<IReadOnlyList<string>>? EnumLabelsFactory = null)
{
	/// <summary>Currently-active translation of this row's label.</summary>
	public string DisplayLabel => DisplayLabelFactory();

	/// <summary>Enum label list resolved at access time, or null for non-enum rows.</summary>
	public IReadOnlyList<string>? EnumLabels => EnumLabelsFactory?.Invoke();
}
