using Brimeto.Technology.RevitTrbTranslator;
using Brimeto.Technology.RevitTrbTranslator.Core;
using Brimeto.Technology.RevitTrbTranslator.Metadata;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;

namespace Brimeto.Technology.RevitTrbTranslator.PsetInterpreter
{
  static class PSetManager
  {
    const string TEXT = "TEXT";
    const string BOOLEAN = "BOOLEAN";
    const string REAL = "REAL";
    const string INTEGER = "INTEGER";

    const string PROPERTYSTRING = "PropertyString";
    const string PROPERTYBOOLEAN = "PropertyBoolean";
    const string PROPERTYREAL = "PropertyReal";
    const string PROPERTYINTEGER = "PropertyInteger";

    /// <summary>
    /// Interprets the propertyset file passed to it defined by the user
    /// </summary>
    /// <param name="filePath"></param>
    /// <returns></returns>
    internal static List<CustomPSetDefinition> InterpretCustomPropertySetFile(string filePath)
    {
      // Lines starting with '#' are dropped before parsing. Any line before the first
      // "PropertySet:" line is ignored.
      var lines = File.ReadAllLines(filePath);
      lines = RemoveCommentedText(lines);
      List<CustomPSetDefinition> properySetList = new List<CustomPSetDefinition>();
      CustomPSetDefinition definition = null;

      for (int i = 0; i < lines.Length; i++)
      {
        if (lines[i] == string.Empty)
          continue;

        // A line containing the marker anywhere starts a new set, and the previous set is
        // committed first.
        if (lines[i].Contains("PropertySet:"))
        {
          if (definition != null)
          {
            properySetList.Add(definition);
          }
          var removedPsetText = lines[i].Replace("PropertySet:", "");
          definition = CreatePropertySet(removedPsetText);
        }
        else
        {
          if (definition != null)
          {
            if (definition.Properties == null)
            {
              definition.Properties = new List<CustomPSetProperty>();
            }
            // A line with fewer than two or more than three fields gives null (or throws if there
            // are more than three), and that null is skipped.
            var prop = CreateProperty(lines[i]);
            if (prop != null)
              definition.Properties.Add(prop);
          }
        }
      }

      //at the end add the final definition set
      if (definition != null)
      {
        properySetList.Add(definition);
      }

      return properySetList;
    }

    /// <summary>
    /// Removes commented text
    /// </summary>
    /// <param name="propertySetFileLines"></param>
    /// <returns></returns>
    static string[] RemoveCommentedText(string[] propertySetFileLines)
    {
      // Only a '#' in the first column counts; an indented '#' line is parsed as data.
      var text = propertySetFileLines.Where(w => !w.StartsWith("#")).ToArray();
      return text;
    }

    /// <summary>
    /// Creates the overall propertyset
    /// </summary>
    /// <param name="line"></param>
    /// <returns></returns>
    static CustomPSetDefinition CreatePropertySet(string line)
    {
      var splitProperties = SplitLineToInterpret(line);
      // Needs at least three non-empty tab fields after the marker is removed, otherwise the index
      // lookup throws.
      CustomPSetDefinition definition = new CustomPSetDefinition(splitProperties[0], ReplaceWhitespace(splitProperties[1], ""), splitProperties[2]);
      return definition;
    }

    /// <summary>
    /// Creates the individual property
    /// </summary>
    /// <param name="line"></param>
    /// <returns></returns>
    static CustomPSetProperty CreateProperty(string line)
    {
      var splitProperties = SplitLineToInterpret(line);
      CustomPSetProperty pSetProperty;

      if (splitProperties.Length == 2)
      {
        pSetProperty = new CustomPSetProperty(splitProperties[0], ReplaceWhitespace(splitProperties[1], ""), "");
      }
      else if (splitProperties.Length == 3)
      {
        pSetProperty = new CustomPSetProperty(splitProperties[0], ReplaceWhitespace(splitProperties[1], ""), splitProperties[2]);
      }
      else
        return null;

      return pSetProperty;
    }

    /// <summary>
    /// Cleanups the user file and removes any empty texts and returns an array of texts for processing
    /// into property set information
    /// </summary>
    /// <param name="line"></param>
    /// <returns></returns>
    static string[] SplitLineToInterpret(string line)
    {
      // Empty fields are removed, so repeated tabs act as a single separator and fields cannot be
      // left blank.
      var splitProperties = line.Split('\t').Where(x => x != string.Empty).ToArray();
      if (splitProperties.Length > 3)
      {
        CouldNotBeParsedException();
      }

      return splitProperties;
    }

    /// <summary>
    /// Checks the data type for TEXT, BOOLEAN, INTEGER, REAL for final data manipulation to publish
    /// in the Property set instances
    /// </summary>
    /// <param name="dataType"></param>
    /// <returns></returns>
    static string GetDesiredType(string dataType)
    {
      // An unknown type name gives "", and the converter turns that into a null value.
      var tempRevitDataType = "";
      switch (dataType)
      {
        case TEXT: tempRevitDataType = PROPERTYSTRING; break;
        case INTEGER: tempRevitDataType = PROPERTYINTEGER; break;
        case BOOLEAN: tempRevitDataType = PROPERTYBOOLEAN; break;
        case REAL: tempRevitDataType = PROPERTYREAL; break;
      }

      return tempRevitDataType;
    }

    /// <summary>
    /// Dictionary for converting property type
    /// </summary>
    static readonly Dictionary<string, string> _typeDict = new Dictionary<string, string>
        {
          { "AREA", "AREAUNIT"},{ "BOOLEAN", "BOOLEAN"},{ "CLASSIFICATIONREFERENCE", ""},{ "COLORTEMPERATURE", ""},{ "COUNT", ""},{ "CURRENCY", ""},{ "ELECTRICALCURRENT", ""},{ "ELECTRICALEFFICACY", ""},{ "ELECTRICALVOLTAGE", ""},{ "FORCE", "FORCEUNIT"},
          { "FREQUENCY", ""},{ "IDENTIFIER", ""},{ "ILLUMINANCE", ""},{ "INTEGER", "INTEGER"},{ "LABEL", ""},{ "LENGTH", "LENGTHUNIT"},{ "LOGICAL", ""},{ "LUMINOUSFLUX", ""},{ "LUMINOUSINTENSITY", ""},{ "NORMALISEDRATIO", ""},
          { "PLANEANGLE", ""},{ "POSITIVELENGTH", ""},{ "POSITIVEPLANEANGLE", ""},{ "POSITIVERATIO", ""},{ "POWER", ""},{ "PRESSURE", ""},{ "RATIO", ""},{ "REAL", "REAL"},{ "TEXT", "STRING"},{ "THERMALTRANSMITTANCE", ""},
          { "THERMODYNAMICTEMPERATURE", ""},{ "VOLUME", "VOLUMEUNIT"},{ "VOLUMETRICFLOWRATE", ""},
        };

    /// <summary>
    /// Where the magic of the final property set is done
    /// Loop through all of the parameters from the Revit DB element and calls the GTC to create a property from the element parameter
    /// </summary>
    /// <param name="element"></param>
    /// <param name="templatePropertySetList"></param>
    /// <param name="elemGTeamId"></param>
    /// <param name="gtcPropertySetsInstance"></param>
    /// <returns></returns>
    internal static List<CustomPSetDefinition> FillPropertySetValues(Element element, List<CustomPSetDefinition> templatePropertySetList,
      string elemGTeamId, GTCPropertySets gtcPropertySetsInstance)
    {
      // This is a shallow copy: the definition objects are the shared template instances, so
      // values written here change the template and persist for later elements.
      List<CustomPSetDefinition> allPropertySetsForElement = new List<CustomPSetDefinition>(templatePropertySetList.ToList());
      int pSetsRank = 10;
      // For each parameter, every set is checked; a matching property is overwritten by later
      // parameters with the same name.
      foreach (Parameter parameter in element.Parameters)
      {
        foreach (var eachPropertySet in allPropertySetsForElement)
        {
          var pSet = new propset();
          pSet.entity_id = elemGTeamId;
          pSet.entity_type = "BIMElement";
          pSet.id = Guid.NewGuid().ToString();
          // Fixed placeholder project id; pSet is used only to build gtcProperty.
          pSet.project_id = "aaaaaa";
          pSet.source_id = GTCTranslator.GetGuidFromUniqueId(element.UniqueId).ToString();
          pSet.propertyset_name = eachPropertySet.PropertySetName;
          pSet.propertyset_display_name = eachPropertySet.PropertySetName;

          var gtcProperty = gtcPropertySetsInstance.GetProperty(parameter, pSet, pSetsRank);
          if (gtcProperty == null)
            continue;

          if (eachPropertySet.Properties != null)
          {
            // ParameterName takes priority when present; otherwise the property's own name is
            // matched against the parameter name.
            var propertyIndex = eachPropertySet.Properties.FindIndex(x =>
                  {
                    var isPset = false;
                    if(!string.IsNullOrEmpty(x.ParameterName))
                    {
                      isPset = x.ParameterName == gtcProperty.property_name;
                    }
                    else
                    {
                      isPset = x.PropertyName == gtcProperty.property_name;
                    }

                    return isPset;
                  });

            if (propertyIndex != -1)
            {
              // Convert the stored defined and converted into the correct property set type
              var currentDataTypeInfo = _typeDict.FirstOrDefault(x => x.Value == gtcProperty.property_type);

              //Start by using original GTC property type and converting it to the one defined by the user
              var curType = gtcProperty.GetType().Name;
              var eachPropertySetType = eachPropertySet.Properties[propertyIndex].DataType; //Desired type
              // Conversion runs only for a known type whose name differs from the requested one and
              // whose property class differs too (a length is already a real); comparison is
              // case-insensitive on the requested side only.
              if (currentDataTypeInfo.Key != null && eachPropertySetType.ToUpper() != currentDataTypeInfo.Key
                  && GetDesiredType(eachPropertySetType.ToUpper()) != curType)
              {
                var toGtcDataType = eachPropertySetType.ToUpper();
                curType = GetDesiredType(toGtcDataType);
                
                gtcProperty = PSetConverter.ConvertGtcProperty(gtcProperty, curType);
              }
              
              eachPropertySet.Properties[propertyIndex].Value = PSetConverter.ApplyConvertedValuesToPropertySet(gtcProperty, curType);
              eachPropertySet.Properties[propertyIndex].GTCMetadataProperty = gtcProperty;
              // Rank only advances on a match, so ranks are consecutive from 10 across all sets of
              // this element.
              pSetsRank++;
            }
            
          }
        }
      }

      PropertySetCleanup(allPropertySetsForElement);

      return allPropertySetsForElement;
    }

    /// <summary>
    /// Make sure no empty properties or property sets are in the final collection
    /// to publish to the file
    /// </summary>
    /// <param name="elementPropertySetList"></param>
    static void PropertySetCleanup(List<CustomPSetDefinition> elementPropertySetList)
    {
      // A set that never received a property line has null Properties, and it throws here.
      foreach (var propSet in elementPropertySetList)
      {
        propSet.Properties.RemoveAll(x => x.Value == null);
      }

      elementPropertySetList.RemoveAll(x => x.Properties.Count < 1);
    }

    /// <summary>
    /// Used to reformat text so that no tabs are available without changing the spaces between words
    /// </summary>
    /// <param name="input"></param>
    /// <param name="replacement"></param>
    /// <returns></returns>
    public static string ReplaceWhitespace(string input, string replacement)
    {
      // Removes all whitespace, including interior spaces, so "Real Number" becomes "RealNumber".
      return sWhitespace.Replace(input, replacement);
    }

    /// <summary>
    /// Simple exception to see if can't parse the file correctly of text inputed by user
    /// </summary>
    static void CouldNotBeParsedException()
    {
      throw new Exception("The format of the input file is not correct and could not be parsed successfully");
    }

    /// <summary>
    /// Declared after its use, but static readonly fields initialise before any static method runs.
    /// </summary>
    static readonly Regex sWhitespace = new Regex(@"\s+");
  }
}
