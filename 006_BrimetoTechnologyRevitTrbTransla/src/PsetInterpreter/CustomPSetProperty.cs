using System.Linq;

namespace Brimeto.Technology.RevitTrbTranslator.PsetInterpreter
{
  /// <summary>
  /// Class that defines Revit DB element property within the propertyset
  /// </summary>
  class CustomPSetProperty
  {
    /// <summary>
    /// Can be used to change the property name in the GTC
    /// </summary>
    public string PropertyName { get; set; }

    /// <summary>
    /// Final data type for Property set instance
    /// </summary>
    public string DataType { get; set; }

    /// <summary>
    /// Revit element parameter the final value is pulled from
    /// </summary>
    public string ParameterName { get; set; }

    /// <summary>
    /// Final object value of the property set instance
    /// </summary>
    public object Value { get; set; }

    /// <summary>
    /// Pulled from the GTC before any manipulation is done
    /// </summary>
    public Metadata.Property GTCMetadataProperty { get; set; }

    /// <summary>
    /// Parameter name defaults to "", meaning the property name itself is matched against the
    /// element's parameters.
    /// </summary>
    public CustomPSetProperty(string propertyName, string dataType, string parameterName = "", object value = null)
    {
      PropertyName = propertyName;
      DataType     = dataType;
      ParameterName = parameterName;
      Value = value;
    }
  }
}
