/*
 * Wraps a SolreLio model. The constructor copies each of the model's tables (entities, geometry
 * instances, materials, textures, placements, definitions, the B-rep kinds, containers, layers,
 * groups and product information) once into properties. The accessors then resolve the ids held by
 * a GeometryInstance or GeometryDefinition by casting them to int and indexing those lists, so an
 * id outside its list throws. Product-information lookups scan the bindings in order and use the
 * first binding whose entity id matches. Texture mappings are fitted on first request and cached
 * per definition index.
 */
namespace Brimeto.Valnotec.SolreLioToRevit.Data.SolreLio.Model;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Tekla.Common.Geometry;
using Tekla.Common.Geometry.Shapes;
using Brimeto.Valnotec.SolreLioToRevit.Data.SolreLio.Extensions;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Model;
using Brimeto.Technology.SolreLio;
using Brimeto.Technology.SolreLio.Tools.AttributeStorage;
using FacetedBRep = Tekla.Common.Geometry.Shapes.FacetedBRep;
using FacetedBRepWithTexture = Tekla.Common.Geometry.Shapes.FacetedBRepWithTexture;
using GraphicsContainer = Brimeto.Technology.SolreLio.GraphicsContainer;

public class SolreLioModel {
	private IModel _model;
	private readonly AttributeStorageSolreLio _attributeStorage;
	/// <summary>
	/// Cache of fitted mappings keyed by definition index. GetOrAdd may run the fitting factory
	/// more than once when calls race, but only one result is stored and returned.
	/// </summary>
	private readonly ConcurrentDictionary<uint, IReadOnlyList<TextureMapping>> _textureMappings = new ConcurrentDictionary<uint, IReadOnlyList<TextureMapping>>();

	public SolreLioModel(IModel model) {
		_model = model;
		// The attribute storage is built and initialized here, before GetProperties can read
		// property sets through it.
		_attributeStorage = new AttributeStorageSolreLio(_model);
		_attributeStorage.Initialize();
		this.Entities = model.GetEntities();
		this.GeometryInstances = model.GetGeometryInstances();
		this.SurfaceMaterials = model.GetSurfaceMaterials();
		this.RawTextures = model.GetRawTextures();
		this.LocalPlacements = model.GetLocalPlacements();
		this.GeometryDefinitions = model.GetGeometryDefinitions();
		this.BReps = model.GetBReps();
		this.BRepsWithTexture = model.GetBRepsWithTexture();
		this.BRepsWithNormals = model.GetBRepsWithNormals();
		this.GraphicsContainers = model.GetGraphicsContainers();
		this.SweptDiskSolidContainers = model.GetSweptDiskSolidContainers();
		this.LayerNames = model.GetLayerNames();
		this.GroupInfo = model.GetGroupInfo();
		this.ProductInformation = model.GetProductInformation();
	}

	public List<SurfaceMaterial> SurfaceMaterials { get; private set; }

	public List<byte[]> RawTextures { get; private set; }

	public List<GeometryInstance> GeometryInstances { get; private set; }

	public List<AffineTransform3> LocalPlacements { get; private set; }

	public List<GeometryDefinition> GeometryDefinitions { get; private set; }

	public IProductInformation ProductInformation { get; private set; }

	public List<EntityInformation> Entities { get; private set; }

	public List<FacetedBRep> BReps { get; private set; }

	public List<FacetedBRepWithTexture> BRepsWithTexture { get; private set; }

	public List<FacetedBRepWithNormals> BRepsWithNormals { get; private set; }

	public List<GraphicsContainer> GraphicsContainers { get; private set; }

	public List<SweptDiskSolidContainer> SweptDiskSolidContainers { get; private set; }

	public List<string> LayerNames { get; private set; }

	public List<HierarchyNode> GroupInfo { get; private set; }

	public Dictionary<string, IPropertySet> GetProperties(int entityId) {
		// Grouping by name before ToDictionary avoids a duplicate-key exception. Within a group
		// the source order is kept, so when two sets share a name the later one wins.
		return this._attributeStorage
			.GetPropertySets((uint)entityId)
			.GroupBy(ps => ps.Name)
			.ToDictionary(g => g.Key, g => g.Last());
	}

	public SurfaceMaterial GetSurfaceMaterial(GeometryInstance instance) {
		return this.SurfaceMaterials[(int)instance.SurfaceMaterialId];
	}

	public AffineTransform3 GetLocalPlacement(GeometryInstance instance) {
		return this.LocalPlacements[(int)instance.LocalPlacementId];
	}

	public GeometryDefinition GetGeometryDefinition(int index) {
		return this.GeometryDefinitions[index];
	}

	public GeometryDefinition GetGeometryDefinition(GeometryInstance instance) {
		return this.GeometryDefinitions[(int)instance.DefinitionId];
	}

	public EntityInformation GetEntity(int index) {
		return this.Entities[index];
	}

	/// <summary>
	/// Index addresses whichever list matches the definition's geometry kind, so the caller must
	/// pick the getter for that kind; the other getters index different lists with the same number.
	/// </summary>
	public FacetedBRep GetBRep(GeometryDefinition definition) {
		return this.BReps[(int)definition.Index];
	}

	public FacetedBRep GetBRepWithTexture(GeometryDefinition definition) {
		// Only the B-rep part is returned here; its texture coordinates are read separately
		// through GetTextureMappings.
		return this.BRepsWithTexture[(int)definition.Index].FacetedBRep;
	}

	public IReadOnlyList<TextureMapping> GetTextureMappings(GeometryDefinition definition) {
		return this._textureMappings.GetOrAdd(
			definition.Index,
			index => {
				var textured = this.BRepsWithTexture[(int)index];
				return SolreLioTextureMappings.Fit(textured.FacetedBRep, textured.TextureCoordinates);
			});
	}

	public FacetedBRep GetBRepWithNormals(GeometryDefinition definition) {
		return this.BRepsWithNormals[(int)definition.Index].FacetedBRep;
	}

	public GraphicsContainer GetGraphicsContainer(GeometryDefinition definition) {
		return this.GraphicsContainers[(int)definition.Index];
	}

	public SweptDiskSolidContainer GetSweptDiskSolidContainer(GeometryDefinition definition) {
		return this.SweptDiskSolidContainers[(int)definition.Index];
	}

	public byte[] GetRawTexture(int index) {
		return this.RawTextures[index];
	}

	public byte[] GetRawTexture(GeometryInstance instance) {
		// Two hops: the instance's material id selects a surface material, and that material's
		// TextureId selects the raw texture bytes.
		var surfaceMaterial = this.SurfaceMaterials[(int)instance.SurfaceMaterialId];

		var textureIndex = (int)surfaceMaterial.TextureId;
		return this.RawTextures[textureIndex];
	}

	public string GetLayerName(GeometryInstance instance) {
		return this.LayerNames[(int)instance.LayerId];
	}

	public string GetTag(IEnumerable<GeometryInstance> instances) {
		// Select is lazy, so layer names are looked up only until the first non-blank one is
		// found. Empty input, or only blank names, yields an empty string.
		return instances.Select(this.GetLayerName).FirstOrDefault(name => !string.IsNullOrWhiteSpace(name)) ?? string.Empty;
	}

	public string GetIfcName(int entityId) {
		return this.Entities[entityId].ClassName;
	}

	public (string Name, string IfcClassName, string ObjectType, AffineTransform3 GlobalPlacement) GetEntityMetadata(int entityId) {
		// Name and object type each scan the bindings separately, so this costs two linear passes
		// over them.
		var name = GetEntityName(entityId);
		var ifcClassName = GetIfcName(entityId);
		var objectType = GetObjectType(entityId);

		return (
			Name: name,
			IfcClassName: ifcClassName,
			ObjectType: objectType,
			GlobalPlacement: GetEntity(entityId).GlobalPlacement);
	}

	public string GetObjectType(int entityId) {
		// Only the first binding for the entity counts. With no binding the result is an empty
		// string, unlike GetEntityName, which returns "unknown".
		foreach (var binding in this.ProductInformation.Bindings) {
			if (binding.EntityId != entityId) {
				continue;
			}

			var typeId = this.ProductInformation.Products[(int)binding.ProductInformationId].ObjectTypeId;
			var objectTypes = this.ProductInformation.ObjectTypes;
			return objectTypes[(int)typeId];
		}
		return "";
	}

	public Dictionary<int, string> GetObjectTypes() {
		var entityIdToObjectTyped = new Dictionary<int, string>();
		foreach (var b in this.ProductInformation.Bindings) {
			var typeId = this.ProductInformation.Products[(int)b.ProductInformationId].ObjectTypeId;
			// TryAdd keeps the first binding seen for each entity, which matches the first-match
			// rule of GetObjectType.
			entityIdToObjectTyped.TryAdd((int)b.EntityId, this.ProductInformation.ObjectTypes[(int)typeId]);
		}
		return entityIdToObjectTyped;
	}
	
	public EntityProductInformation? GetEntityProductInformation(int entityId) {
		try {
			// -1 marks "no binding found", because valid product ids are non-negative after the
			// cast.
			var productInformationId = -1;
			foreach (var b in this.ProductInformation.Bindings) {
				if (entityId != b.EntityId) {
					continue;
				}

				productInformationId = (int)b.ProductInformationId;
				break;
			}

			if (productInformationId < 0) {
				return null;
			}

			var product = this.ProductInformation.Products[productInformationId];
			var owner = this.ProductInformation.Owners[(int)product.OwnerId];
			var history = this.ProductInformation.History[(int)product.HistoryId];
			var name = this.ProductInformation.Names[(int)product.NameId];

			// An empty or null name becomes "unnamed", the same rule GetEntityName applies.
			return new EntityProductInformation(
				string.IsNullOrEmpty(name) ? "unnamed" : name,
				this.ProductInformation.ObjectTypes[(int)product.ObjectTypeId],
				this.ProductInformation.Descriptions[(int)product.DescriptionId],
				history.CreationDate,
				history.LastModificationDate,
				owner.ApplicationFullName,
				owner.OrganizationName,
				owner.PersonGivenName
				);
		}
		catch (Exception e) {
			// Product information is optional, so a failing read of it
			// must not prevent the geometry from being imported.
			Domain.Log.Warning($"Failed to read product information for entity {entityId}: {e.Message}. Importing without entity product metadata.");
			return null;
		}
	}

	/// <summary>
	/// Distinguishes two cases: an entity with no binding gives "unknown", while a bound product
	/// whose name is empty gives "unnamed". For example, an entity id missing from Bindings returns
	/// "unknown" without touching Products. Unlike GetEntityProductInformation, an out-of-range
	/// product or name id throws here instead of being caught.
	/// </summary>
	public string GetEntityName(int entityId) {
		var productInformationId = -1;
		foreach (var b in this.ProductInformation.Bindings) {
			if (entityId != b.EntityId) {
				continue;
			}

			productInformationId = (int)b.ProductInformationId;
			break;
		}

		if (productInformationId < 0) {
			return "unknown";
		}

		var product = this.ProductInformation.Products[productInformationId];
		var nameId = (int)product.NameId;
		var name = this.ProductInformation.Names[nameId];
		return string.IsNullOrEmpty(name) ? "unnamed" : name;
	}
}
