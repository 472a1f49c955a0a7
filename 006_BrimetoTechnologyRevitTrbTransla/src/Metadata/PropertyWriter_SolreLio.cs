/*
 * Turns one Property into a typed value on the SolreLio property-set builder registered for the
 * property's parent set. It finds that builder through the paired PropertySetWriter_SolreLio, by
 * the parent's hash. The set writer's SavePropertySet feeds properties in here and then builds and
 * binds the set, so nothing is written here directly. The value call is chosen by the runtime
 * subclass, and real values are further split by their type tag.
 */
using Autodesk.Revit.DB;
using Brimeto.Technology.RevitTrbTranslator.Core;
using Brimeto.Technology.RevitTrbTranslator.Exporters;
using Brimeto.Technology.SolreLio.Builder;
using Brimeto.Technology.SolreLio.Geometry;
using WelleVia.Utils;

namespace Brimeto.Technology.RevitTrbTranslator.Metadata
{
    class PropertyWriter_SolreLio : PropertyWriter
    {
        //-------------------------------------------------------------------------------------------------
        public PropertyWriter_SolreLio(Exporter parExporter, PropertySetWriter_SolreLio psetWriter) : base( "", parExporter)
        {
            // Set writer that owns the builders looked up in AddProperty.
            mPsetWriter = psetWriter;
        }

        //-------------------------------------------------------------------------------------------------
        protected PropertySetWriter_SolreLio mPsetWriter;

        //-------------------------------------------------------------------------------------------------
        public override void AddProperty(Property prop)
        {

            if (prop == null)
            {
                TranslationManager.Logger().LogError("PropertyWriter.AddProperty : Property is null.");
                return;
            }

                // The lookup uses the parent's current HashValue. If properties are added to the
                // parent or its name changes after it was registered, the hash differs, no builder
                // is found, and the error below is logged.
                IPropertySetBuilder psetBuilder = mPsetWriter.FindPSetBuilder(prop.parent_propertyset);
            if (psetBuilder == null)
            {
                TranslationManager.Logger().LogError($"PropertyWriter.AddProperty : Parent pset not found. {prop.property_name} [ {prop.property_type} ]");
                return;
            }

            string propName = prop.property_name;


            #region BASE_TYPES

            PropertyString propAsString = prop as PropertyString;
            if (propAsString != null)
            {

                // The ?? "" is a fallback for null; string_value itself never returns null.
                psetBuilder.AddStringValue(propName, propAsString.string_value ?? "");
                TranslationManager.Logger().LogDebug(LoggerBase.DebugLevelEnum.Debug4, "Property : " + propName + " : STRINGVALUE "  );
            }
            #endregion

            #region REAL_TYPES

            PropertyReal propAsReal = prop as PropertyReal;
            if (propAsReal != null)
            {
                // The tag comes from whoever constructed the PropertyReal. Only length values are
                // scaled; the other measures pass through unchanged.
                switch (prop.property_type)
                {
                    case "LENGTHUNIT":
                        // Multiplied by 1000, so 2.5 is passed as 2500.
                        psetBuilder.AddLengthMeasure(propName, propAsReal.real_value * 1000);
                        TranslationManager.Logger().LogDebug(LoggerBase.DebugLevelEnum.Debug4, "Property : " + propName + " : LENGTHMEASURE ");
                        break;
                    case "AREAUNIT":
                        psetBuilder.AddAreaMeasure(propName, propAsReal.real_value);
                        TranslationManager.Logger().LogDebug(LoggerBase.DebugLevelEnum.Debug4, "Property : " + propName + " : AREAMEASURE ");
                        break;
                    case "VOLUMEUNIT":
                        psetBuilder.AddVolumeMeasure(propName, propAsReal.real_value);
                        TranslationManager.Logger().LogDebug(LoggerBase.DebugLevelEnum.Debug4, "Property : " + propName + " : VOLUMEMEASURE ");
                        break;
                    case "PLANEANGLEUNIT":
                        // real_value is read as radians.
                        Tekla.Common.Geometry.Angle angle = Tekla.Common.Geometry.Angle.FromRadians(propAsReal.real_value);
                        psetBuilder.AddAngleMeasure(propName, angle);
                        TranslationManager.Logger().LogDebug(LoggerBase.DebugLevelEnum.Debug4, "Property : " + propName + " : PLANEANGLEUNIT ");
                        break;
                    case "MASSUNIT":
                        psetBuilder.AddMassMeasure(propName, propAsReal.real_value);
                        TranslationManager.Logger().LogDebug(LoggerBase.DebugLevelEnum.Debug4, "Property : " + propName + " : MASSUNIT");
                        break;
                    case "REAL":
                        psetBuilder.AddDoubleValue(propName, propAsReal.real_value);
                        TranslationManager.Logger().LogDebug(LoggerBase.DebugLevelEnum.Debug4, "Property : " + propName + " : REAL ");
                        break;
                    // Also reached when property_type is null, as with the one-argument
                    // constructors: a switch on a null string falls to default.
                    default:  //we do not expect UNIT, at least for now
                        TranslationManager.Logger().LogError($"PropertyWriter.AddProperty : Unexpected property type '{prop.property_type}' for PropertyReal '{propName}'. Defaulting to DoubleValue.");
                        psetBuilder.AddDoubleValue(propName, propAsReal.real_value);
                        break;
                }
            }

            #endregion

            #region OTHER_TYPES

            // These checks are separate ifs, but the subclasses are disjoint, so at most one
            // matches. A plain Property instance adds nothing.
            PropertyInteger propAsInteger = prop as PropertyInteger;
            if (propAsInteger != null)
            {
                psetBuilder.AddIntValue(propName, propAsInteger.integer_value);
                TranslationManager.Logger().LogDebug(LoggerBase.DebugLevelEnum.Debug4, "Property : " + propName + " : INTVALUE ");
            }

            PropertyBoolean propAsBoolean = prop as PropertyBoolean;
            if (propAsBoolean != null)
            {
                psetBuilder.AddBooleanValue(propName, propAsBoolean.boolean_value);
                TranslationManager.Logger().LogDebug(LoggerBase.DebugLevelEnum.Debug4, "Property : " + propName + " : BOOLVALUE ");
            }
            #endregion
        }

        //-------------------------------------------------------------------------------------------------
        public override void WriteProperties()
        {
        }
    }

}
