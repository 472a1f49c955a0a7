/*
 * Builds, for one Revit element, a fixed table of six named properties with default values.
 * Category and Family Name come from the element itself. Floor and the two rod insets are
 * Revit-backed in group "Other", and Standard is Revit-backed in group "Electrical". During a
 * parameter walk, AddRevitParamIfConnect2FabProperty attaches a matching Parameter to the table.
 * AddMissingConnect2FabProperties then appends a default for any of the six names still absent
 * from a processed list.
 */
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Brimeto.Technology.RevitTrbTranslator.Metadata
{
    class PropertySet_Connect2FabHandler
    {
        /// <summary>
        /// Group name for the three "Other"-hosted entries. IsTargetPsetForConnect2FabProperties
        /// and TargetPsetName both compare against it.
        /// </summary>
        protected const string CCONNECT2FAB_HOST_PSETNAME = "Other";


        protected const string C2FAB_PROP_CATEGORY = "Category";
        protected const string C2FAB_PROP_FAMILYNAME = "Family Name";
        protected const string C2FAB_PROP_FLOOR = "Floor";
        protected const string C2FAB_PROP_ROD1_INSET = "Rod1 Inset";
        protected const string C2FAB_PROP_ROD2_INSET = "Rod2 Inset";
        protected const string C2FAB_PROP_STANDARD = "Standard";

        /// <summary>
        /// Keyed by property name; each handler instance owns its own mutable entries.
        /// </summary>
        protected Dictionary<System.String, Connect2FabParams> CCONNECT2FAB_PROPERTY_DICT = new Dictionary<System.String, Connect2FabParams>();



        public PropertySet_Connect2FabHandler(Element elem)
        {
            // Post-increment ranks the entries in insertion order: Category 1, Family Name 2,
            // Floor 3, Rod1 Inset 4, Rod2 Inset 5, Standard 6.
            int rank = 1;

            // Reads elem.Category.Name, so the element must have a non-null Category.
            CCONNECT2FAB_PROPERTY_DICT.Add(C2FAB_PROP_CATEGORY, new Connect2FabParams { HostPropertySetName = "", IsRevitParam = false, RevitParam = null, defaultProperty = new PropertyString(C2FAB_PROP_CATEGORY, rank++, null, elem.Category.Name) });
            CCONNECT2FAB_PROPERTY_DICT.Add(C2FAB_PROP_FAMILYNAME, new Connect2FabParams { HostPropertySetName = "", IsRevitParam = false, RevitParam = null, defaultProperty = new PropertyString(C2FAB_PROP_FAMILYNAME, rank++, null, Core.GTCTranslator.GetFamilyName(elem)) });
            CCONNECT2FAB_PROPERTY_DICT.Add(C2FAB_PROP_FLOOR, new Connect2FabParams { HostPropertySetName = CCONNECT2FAB_HOST_PSETNAME, IsRevitParam = true, RevitParam = null, defaultProperty = new PropertyBoolean(C2FAB_PROP_FLOOR, rank++, null, false) });
            CCONNECT2FAB_PROPERTY_DICT.Add(C2FAB_PROP_ROD1_INSET, new Connect2FabParams { HostPropertySetName = CCONNECT2FAB_HOST_PSETNAME, IsRevitParam = true, RevitParam = null, defaultProperty = new PropertyReal(C2FAB_PROP_ROD1_INSET, "REAL", rank++, null, 0.0) });
            CCONNECT2FAB_PROPERTY_DICT.Add(C2FAB_PROP_ROD2_INSET, new Connect2FabParams { HostPropertySetName = CCONNECT2FAB_HOST_PSETNAME, IsRevitParam = true, RevitParam = null, defaultProperty = new PropertyReal(C2FAB_PROP_ROD2_INSET, "REAL", rank++, null, 0.0) });
            CCONNECT2FAB_PROPERTY_DICT.Add(C2FAB_PROP_STANDARD, new Connect2FabParams { HostPropertySetName = "Electrical", IsRevitParam = true, RevitParam = null, defaultProperty = new PropertyString(C2FAB_PROP_STANDARD, rank++, null, "") });


        }

        #region public methods

        /// <summary>
        /// Returns true only when the name is in the table, the entry is Revit-backed and its host
        /// group equals parGroupName. For example, ("Electrical", "Standard", p) stores p and
        /// returns true, while ("Other", "Standard", p) returns false. A later match overwrites an
        /// earlier stored parameter.
        /// </summary>
        public bool AddRevitParamIfConnect2FabProperty(string parGroupName, string parPropertyName, Parameter parParam)
        {
            bool isAdded = false;

            if (CCONNECT2FAB_PROPERTY_DICT.ContainsKey(parPropertyName))
            {
                if (CCONNECT2FAB_PROPERTY_DICT[parPropertyName].IsRevitParam)
                {
                    if (CCONNECT2FAB_PROPERTY_DICT[parPropertyName].HostPropertySetName == parGroupName)
                    {
                        CCONNECT2FAB_PROPERTY_DICT[parPropertyName].RevitParam = parParam;
                        isAdded = true;
                    }
                }
            }

            return isAdded;
        }

        public bool IsTargetPsetForConnect2FabProperties(string parName)
        {
            return (parName == CCONNECT2FAB_HOST_PSETNAME);
        }

        public static string TargetPsetName()
        {
            return CCONNECT2FAB_HOST_PSETNAME;
        }

        /// <summary>
        /// Matches by property_name only. Each missing name appends the table's shared default
        /// instance. Calling this again with another pset re-points that same object's
        /// parent_propertyset to the new set.
        /// </summary>
        public void AddMissingConnect2FabProperties(propset pset, ref List<Property> processedProperties)
        {
            foreach (string Connect2FabPropName in CCONNECT2FAB_PROPERTY_DICT.Keys)
            {
                if (!processedProperties.Any(pr => (pr.property_name == Connect2FabPropName)))
                {
                    CCONNECT2FAB_PROPERTY_DICT[Connect2FabPropName].defaultProperty.parent_propertyset = pset;
                    processedProperties.Add(CCONNECT2FAB_PROPERTY_DICT[Connect2FabPropName].defaultProperty);
                }
            }

        }
        #endregion
    }


    class Connect2FabParams
    {
      
        public string HostPropertySetName { get; set; }
        public bool IsRevitParam { get; set; }
        public Parameter RevitParam;
        public Property defaultProperty;

        public Connect2FabParams()
        {
        }

    }
}
