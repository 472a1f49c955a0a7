/*
 * Converts properties between four property classes: string, integer, real and boolean.
 * ConvertGtcProperty builds a new property of the requested class name, copying the name, rank and
 * parent set. ApplyConvertedValuesToPropertySet then reads the raw value out when the class
 * matches. PSetManager.FillPropertySetValues calls them in that order with the same class name,
 * and a null from either causes the property to be dropped in its cleanup.
 */
using Brimeto.Technology.RevitTrbTranslator.Core;
using Brimeto.Technology.RevitTrbTranslator.Metadata;
using System;

namespace Brimeto.Technology.RevitTrbTranslator.PsetInterpreter
{
  static class PSetConverter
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
    /// The as cast yields null for a class mismatch or a null property, and an unrecognised type
    /// name also gives null, so a failed conversion earlier shows up here as a null value.
    /// </summary>
    public static object ApplyConvertedValuesToPropertySet(Property gtcProperty, string desiredType)
    {
      switch(desiredType)
      {
        case PROPERTYSTRING: return (gtcProperty as PropertyString)?.string_value;
        case PROPERTYINTEGER: return (gtcProperty as PropertyInteger)?.integer_value;
        case PROPERTYREAL: return (gtcProperty as PropertyReal)?.real_value;
        case PROPERTYBOOLEAN: return (gtcProperty as PropertyBoolean)?.boolean_value;
        default: return null;
      }
    }

    public static Property ConvertGtcProperty(Property gtcProperty, string desiredType)
    {
      Property newProp = new Property();
      newProp.parent_propertyset = gtcProperty.parent_propertyset;
      newProp.property_name = gtcProperty.property_name;
      newProp.property_type = gtcProperty.property_type;
      newProp.RevitBuiltInID = gtcProperty.RevitBuiltInID;
      newProp.rank = gtcProperty.rank;

      try
      {
        // Dispatches on the runtime class name, so any other class falls to default and returns
        // null.
        var converterPropType = gtcProperty.GetType().Name;
        var convertedValueString = "";

        switch (converterPropType)
        {
          // A string source only keeps its text here; parsing into the requested class happens in
          // the switch below.
          case PROPERTYSTRING: convertedValueString = (gtcProperty as PropertyString)?.string_value; break;
          case PROPERTYINTEGER:
            int integerValue = (gtcProperty as PropertyInteger).integer_value;
            switch (desiredType)
            {
              case PROPERTYSTRING: return new PropertyString(gtcProperty.property_name, gtcProperty.rank, gtcProperty.parent_propertyset, "") { string_value = integerValue.ToString() };
              // A non-zero integer converts to true and zero converts to false.
              case PROPERTYBOOLEAN: return new PropertyBoolean(gtcProperty.property_name, gtcProperty.rank, gtcProperty.parent_propertyset, false) { boolean_value = integerValue != 0 };
              // Goes through a string, so 5 becomes "5" and then 5.0.
              case PROPERTYREAL: return new PropertyReal(gtcProperty.property_name, gtcProperty.property_type, gtcProperty.rank, gtcProperty.parent_propertyset, 0) { real_value = double.Parse(integerValue.ToString()) };
            }
            // Asking for the source's own class, or for an unknown name, ends here with null.
            return null;
          case PROPERTYREAL:
            // Math.Round below rounds midpoints to the even number, so 2.5 gives 2 while 3.5 gives
            // 4.
            double doubleValue = (gtcProperty as PropertyReal).real_value;
            switch (desiredType)
            {
              // ToString uses the current culture, so 2.5 may come out as "2,5".
              case PROPERTYSTRING: return new PropertyString(gtcProperty.property_name, gtcProperty.rank, gtcProperty.parent_propertyset, "") { string_value = doubleValue.ToString() };
              // Any nonzero value, even 0.1, becomes true.
              case PROPERTYBOOLEAN: return new PropertyBoolean(gtcProperty.property_name, gtcProperty.rank, gtcProperty.parent_propertyset, false) { boolean_value = doubleValue != 0 };
              // A real is rounded to the nearest integer; for example 3.7 becomes 4.
              case PROPERTYINTEGER: return new PropertyInteger(gtcProperty.property_name, gtcProperty.property_type, gtcProperty.rank, gtcProperty.parent_propertyset, 0) { integer_value = (int)Math.Round(doubleValue) };
            }
            return null;
          case PROPERTYBOOLEAN:
            bool booleanValue = (gtcProperty as PropertyBoolean).boolean_value;
            switch (desiredType)
            {
              // Boolean text is "True" or "False".
              case PROPERTYSTRING: return new PropertyString(gtcProperty.property_name, gtcProperty.rank, gtcProperty.parent_propertyset, "") { string_value = booleanValue.ToString() };
              // True gives 1.0 and false gives 0.0.
              case PROPERTYREAL: return new PropertyReal(gtcProperty.property_name, gtcProperty.property_type, gtcProperty.rank, gtcProperty.parent_propertyset, 0) { real_value = booleanValue ? 1 : 0 };
              // True converts to 1 and false converts to 0.
              case PROPERTYINTEGER: return new PropertyInteger(gtcProperty.property_name, gtcProperty.property_type, gtcProperty.rank, gtcProperty.parent_propertyset, 0) { integer_value = booleanValue ? 1 : 0 };
            }
            return null;
          default:
            return null;
        }

        // Only string sources reach here. "12" parses to 12 as an integer, but "12.5" throws.
        // bool.Parse accepts "true" in any letter case yet rejects "1". A request for a string
        // matches no case, though the caller converts only when the classes differ.
        switch (desiredType)
        {
          case PROPERTYINTEGER: return new PropertyInteger(gtcProperty.property_name, gtcProperty.property_type, gtcProperty.rank, gtcProperty.parent_propertyset, 0) { integer_value = int.Parse(convertedValueString) };
          case PROPERTYBOOLEAN: return new PropertyBoolean(gtcProperty.property_name, gtcProperty.rank, gtcProperty.parent_propertyset, false) { boolean_value = bool.Parse(convertedValueString) };
          case PROPERTYREAL: return new PropertyReal(gtcProperty.property_name, gtcProperty.property_type, gtcProperty.rank, gtcProperty.parent_propertyset, 0) { real_value = double.Parse(convertedValueString) };
        }
      }
      catch(Exception ex)
      {
        // Parse errors, including a null string, are logged here and turned into a null result
        // instead of reaching the caller.
        TranslationManager.Logger().LogException("Could not convert to the data type specified in the text file" + ex.ToString());
      }

      return null;
     
    }
  }
}
