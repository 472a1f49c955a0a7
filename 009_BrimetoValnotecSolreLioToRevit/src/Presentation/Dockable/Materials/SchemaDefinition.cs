using System;
using System.Collections.Generic;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Materials;

namespace Brimeto.Valnotec.SolreLioToRevit.Presentation.Dockable.Materials;

/// <summary>
/// Declarative per-schema config consumed by the Materials panel's single population path.
/// Each supported schema id ships exactly one instance listing its sections and rows.
/// </summary>
public sealed class SchemaDefinition
{
	/// <summary>Appearance-asset schema identifier.</summary>
	public required string SchemaId { get; init; }

	/// <summary>
	/// Localised schema display name. Lambda (not `string`) for the same culture-swap reason
	/// as <see cref="SchemaSectionDefinition.HeaderFactory"/>.
	/// </summary>
	public required Func<string> DisplayNameFactory { get; init; }

	/// <summary>Currently-active translation of the schema display name.</summary>
	public string DisplayName => DisplayNameFactory();

	/// <summary>Sections rendered top-to-bottom in this Expander list.</summary>
	public required IReadOnlyList<SchemaSectionDefinition> Sections { get; init; }

	/// <summary>
	/// Property names whose presence identifies an asset of this schema.
	/// </summary>
	public required IReadOnlyList<string> ProbeSignatureNames { get; init; }
}
