using System;
using System.Collections.Generic;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Materials;

namespace Brimeto.Valnotec.SolreLioToRevit.Presentation.Dockable.Materials;

/// <summary>
/// One collapsible Expander inside an appearance rollout. Most sections expose an enable
/// checkbox (metal / bump / roughness / etc.); a few (texture samplers) are rendered always.
/// The <see cref="Header"/> is a localised label resolved from <see cref="HeaderFactory"/>.
/// </summary>
public sealed class SchemaSectionDefinition
{
	/// <summary>Which appearance rollout this section belongs to — the panel partitions by this on population.</summary>
	public required AppearanceSection Section { get; init; }

	/// <summary>
	/// Localised header for the Expander. Stored as a lambda rather than a string so every
	/// call re-resolves the translation — swapping cultures propagates to the header the next
	/// time the Expander renders without needing an explicit refresh call.
	/// </summary>
	public required Func<string> HeaderFactory { get; init; }

	/// <summary>
	/// Currently-active translation of the Expander header string.
	/// </summary>
	public string Header => HeaderFactory();

	/// <summary>
	/// When non-null, an enable checkbox is rendered at the top of the Expander and bound to
	/// this Revit parameter via the standard Boolean row machinery. Null when the section
	/// has no enable gate (textures, color, emission, index).
	/// </summary>
	public string? EnabledPropertyName { get; init; }

	/// <summary>
	/// Whether the enable checkbox should be rendered when <see cref="EnabledPropertyName"/>
	/// is set. Defaults to true.
	/// </summary>
	public bool ShowEnabledCheckbox { get; init; } = true;

	/// <summary>Rows inside the section, ordered for display.</summary>
	public required IReadOnlyList<SchemaPropertyDescriptor> Properties { get; init; }
}
