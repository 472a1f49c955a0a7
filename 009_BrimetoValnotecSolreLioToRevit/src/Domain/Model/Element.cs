using System.Collections.Generic;
using Tekla.Common.Geometry;
using Brimeto.Technology.SolreLio.Tools.AttributeStorage;

namespace Brimeto.Valnotec.SolreLioToRevit.Domain.Model;

/// <summary>
/// Base interface representing any IFC element in the model, including walls, beams, columns, etc.
/// </summary>
public interface IElement
{
    /// <summary>
    /// Unique identifier of the element.
    /// </summary>
    int Id { get; }

    /// <summary>
    /// Name of the element (optional, may be derived from properties).
    /// </summary>
    string Name { get; }

    /// <summary>
    /// IFC class name, e.g., "IfcWall"
    /// </summary>
    string IfcClassName { get; }

    /// <summary>
    /// ObjectType attribute from IFC (optional)
    /// </summary>
    string ObjectType { get; }

    /// <summary>
    /// Global placement of the element (transformation matrix).
    /// </summary>
    AffineTransform3 GlobalPlacement { get; }

    /// <summary>
    /// Dictionary of property sets: key = property set name.
    /// </summary>
    Dictionary<string, IPropertySet> Properties { get; }

    /// <summary>
    /// Child elements, e.g., components inside a wall assembly.
    /// </summary>
    List<IElement> Children { get; }

    /// <summary>
    /// Optional metadata imported from the entityInformation contract file.
    /// </summary>
    EntityProductInformation? EntityInformation { get; }
    
    /// <summary>
    /// Returns the first GUIDDefinition found, and an empty string when the property set or the
    /// property is missing.
    /// </summary>
    public string GetBaseComponentGUID()
    {
        Properties.TryGetValue("SU_Interoperability", out var propertySetInstance);
        if (propertySetInstance != null)
        {
            foreach (var p in propertySetInstance.Properties)
            {
                if (p.Name == "GUIDDefinition")
                {
                    // A direct cast is used, so a GUIDDefinition holding a non-string value throws
                    // instead of returning an empty string.
                    return ((PropertyStringValue)p).StringValue;
                }
            }
        }
        return "";
    }

    /// <summary>
    /// Reads a text value from the SU_Interoperability property set.
    /// Returns an empty string when the property set or text value is unavailable.
    /// </summary>
    string GetInteroperabilityComponentDefinition()
    {
        return ReadInteroperabilityText("ComponentDefinition");
    }

    string GetInteroperabilityComponentInstance()
    {
        return ReadInteroperabilityText("ComponentInstance");
    }

    /// <summary>
    /// The first property with a matching name wins, and a value that is not a string yields an
    /// empty string instead of throwing.
    /// </summary>
    private string ReadInteroperabilityText(string propertyName)
    {
        Properties.TryGetValue("SU_Interoperability", out var propertySetInstance);

        if (propertySetInstance != null)
        {
            foreach (var p in propertySetInstance.Properties)
            {
                if (p.Name == propertyName)
                {
                    if (p is not PropertyStringValue value) return "";
                    return value.StringValue ?? "";
                }
            }
        }

        return "";
    }

    /// <summary>
    /// Each axis defaults to 1 when it is missing, so an element without scale data comes back as
    /// (1, 1, 1).
    /// </summary>
    public Vector3 GetInteroperabilityScaleFactor()
    {
        double result1 = 1;
        double result2 = 1;
        double result3 = 1;

        Properties.TryGetValue("SU_Interoperability", out var propertySetInstance);

        if (propertySetInstance != null)
        {
            foreach (var p in propertySetInstance.Properties)
            {
                switch (p.Name)
                {
                    case "ScaleX":
                        // A direct cast is used, so a scale stored as a non-double value throws
                        // InvalidCastException.
                        result1 = ((PropertyDoubleValue)p).DoubleValue;
                        break;
                    case "ScaleY":
                        result2 = ((PropertyDoubleValue)p).DoubleValue;
                        break;
                    case "ScaleZ":
                        result3 = ((PropertyDoubleValue)p).DoubleValue;
                        break;
                }
            }
        }

        return new Vector3(result1, result2, result3);
    }
}

/// <summary>
/// Represents a wall element in the IFC model.
/// </summary>
/// <param name="Id">The unique identifier of the wall.</param>
/// <param name="Name">The name of the wall, which can be used to identify different wall types or instances.</param>
/// <param name="IfcClassName">The IFC class name, e.g., "IfcWall".</param>
/// <param name="ObjectType">The ObjectType attribute from IFC.</param> 
/// <param name="GlobalPlacement">The global placement of the wall, defined by an affine transformation matrix.</param>
/// <param name="Properties">A dictionary of property sets associated with the wall.</param>
/// <param name="Children">A list of child elements associated with the wall.</param>
/// <param name="EntityInformation">Metadata about the family and type that should back this wall.</param>
public record Wall(
    int Id,
    string Name,
    string IfcClassName,
    string ObjectType,
    AffineTransform3 GlobalPlacement,
    Dictionary<string, IPropertySet> Properties,
    List<IElement> Children,
    List<WallGeometry> Geometries,
    EntityProductInformation? EntityInformation = null,
    Entity? Fallback = null
) : IElement;
