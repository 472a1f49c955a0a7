namespace Brimeto.Valnotec.SolreLioToRevit.Data.SolreLio.Model;

using System.Drawing;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Model;
using Brimeto.Technology.SolreLio;

/// <summary>
/// Translates surface materials from the SolreLio representation into the importer's domain
/// representation.
/// </summary>
/// <remarks>
/// SolreLio marks a surface that carries no material of its own with a name-less, opaque white
/// material, which is recognised here as unassigned.
/// </remarks>
internal static class SolreLioSurfaceMaterials {
	/// <summary>
	/// True for a surface that carries no material of its own - a name-less, untextured, opaque
	/// white material.
	/// </summary>
	public static bool IsUnassigned(SurfaceMaterial source, bool hasTexture) =>
		string.IsNullOrEmpty(source.Name) && !hasTexture
		&& source.Color.ToArgb() == OpaqueWhite;

	/// <summary>
	/// The importer's own default material, carrying the given index as its id.
	/// </summary>
	public static Material AsDefault(int index) => Material.GetDefault() with { Id = index };

	/// <summary>Opaque white, as written for a surface with no material.</summary>
	private static readonly int OpaqueWhite = Color.FromArgb(255, 255, 255, 255).ToArgb();
}
