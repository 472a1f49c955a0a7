using Autodesk.Revit.DB;
using System.Collections.Generic;

namespace Brimeto.Technology.RevitTrbTranslator.PsetInterpreter
{
  /// <summary>
  /// Class used to define a SolreLio property set tht will be used by the property set instance class in the
  /// GTC corresponding to Revit DB element
  /// </summary>
  class CustomPSetDefinition
  {
    /// <summary>
    /// PropertySet name from the propertyset file
    /// </summary>
    public string PropertySetName { get; set; }

    /// <summary>
    /// Defines if property set instance or type (Values: 0 and 1)
    /// </summary>
    public string InstanceOrType { get; set; }

    /// <summary>
    /// Criteria for element category to apply the property set to. Possible states: Not specified, Any,
    /// c:Category (Ifc class value e.g. IfcPipeSegmentType)
    /// </summary>
    public string ElementList { get; set; }

    /// <summary>
    /// All the properties for the property set
    /// </summary>
    public List<CustomPSetProperty> Properties { get; set; }

    /// <summary>
    /// Properties is left null here and is only created once the parser meets the first property
    /// line, so a set with no property lines keeps a null list.
    /// </summary>
    public CustomPSetDefinition(string propertySetName, string instanceOrType, string elementList)
    {
      PropertySetName = propertySetName;
      // Whitespace has already been stripped from this value by the parser; the set name and
      // element list are stored exactly as read.
      InstanceOrType = instanceOrType;
      ElementList = elementList;
     
    }
  }
}
