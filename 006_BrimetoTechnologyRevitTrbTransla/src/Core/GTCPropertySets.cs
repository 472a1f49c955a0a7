/*
 * Turns a Revit element into property sets and passes each finished set to every registered
 * exporter. The public ProcessElementPropertySet is the entry point. It always emits an identity
 * set. When the configuration asks for all property sets, it also emits quantity, phasing and
 * level sets, optional user-template sets, and one set per Revit parameter group built from the
 * type's and the instance's parameters. GetProperty converts a single Revit parameter into a typed
 * property, using dataTypeMap for known spec types and falling back to strings. The Connect2Fab
 * handler field is shared between the public method, which sets it, and the private overload,
 * which reads it for each group.
 */
using Autodesk.Revit.DB;

using System.Collections.Generic;
using System.Linq;

using WelleVia.Localizations.Resources;
using WelleVia.Utils;

using Brimeto.Technology.RevitTrbTranslator.Exporters;
using Brimeto.Technology.RevitTrbTranslator.Metadata;
using Brimeto.Technology.RevitTrbTranslator.Models;
using Brimeto.Technology.RevitTrbTranslator.PsetInterpreter;

using ElementId = Autodesk.Revit.DB.ElementId;


namespace Brimeto.Technology.RevitTrbTranslator.Core
{
	/// <summary>
	/// Collects property sets for one translator and fans each finished set out to the property-set
	/// writers of all registered exporters.
	/// </summary>
	internal class GTCPropertySets
	{

		/// <summary>
		/// Created empty by the public constructor and filled through AddExporter; AddPropertySet
		/// writes to every entry in this list.
		/// </summary>
		public List<Exporter> Exporters { get; private set; }
		/// <summary>
		/// Provides the element lookups GetVolumeAndArea and GetLevel used while building the
		/// quantity and level sets.
		/// </summary>
		public GTCTranslator Translator { get; private set; }

		readonly Dictionary<string, propset> map_psethash_pset = new Dictionary<string, propset>();

		// cache this for performance reasons
		private List<CustomPSetDefinition> _templatePropertySetList = null;

		/// <summary>
		/// Set by the public ProcessElementPropertySet when Connect2Fab spec export is enabled, and
		/// read by the private overload for each group it builds; while it is null, every
		/// null-conditional call on it is skipped.
		/// </summary>
		protected PropertySet_Connect2FabHandler mConnect2FabFeature = null;


		/// <summary>
		/// Leaves Exporters unassigned; only the public constructor creates the exporter list.
		/// </summary>
		protected GTCPropertySets()
		{
			Translator = null;
			mConnect2FabFeature = null;
		}
		public GTCPropertySets(GTCTranslator parTrans)
		{
			Translator = parTrans;
			Exporters = new List<Exporter>();
			mConnect2FabFeature = null;
		}

		/// <summary>
		/// Exporters must be registered before any element is processed, because sets are handed
		/// out as soon as they are built and are not kept here.
		/// </summary>
		public void AddExporter(Exporter parExporter)
		{
			Exporters.Add(parExporter);
		}

		/// <summary>
		/// The same propset instance goes to each exporter's writer, so a change made to it later
		/// would be visible to all of them.
		/// </summary>
		private void AddPropertySet(propset pset)
        {
            foreach (Exporter exp in Exporters)
            {
                exp.PropertySetWriter.AddPropertySet(pset);
            }
		}

		/// <summary>
		/// Builds the identity set with rank 5 from the element's name, IFC type, family name,
		/// family type, Revit id and unique id. Empty family values are replaced with the localized
		/// default string.
		/// </summary>
		private void GenerateGTeamPropertySet(Element elem, string elemGTeamId, string ifctype)
		{
			propset pset = new propset();
			pset.entity_id = elemGTeamId;
			pset.entity_type = "BIMElement";
			pset.id = System.Guid.NewGuid().ToString();
			pset.project_id = GetDefaultProjectId();
			// source_id is derived from the element's own unique id, which ties this set to the
			// element rather than to a phase or level.
			pset.source_id = GTCTranslator.GetGuidFromUniqueId(elem.UniqueId).ToString();

			pset.propertyset_name = "Brimeto Connect Identity Data";
			pset.propertyset_display_name = "Brimeto Connect Identity Data";
			pset.Rank = 5;

			// Name
			PropertyString propElemName = new PropertyString(pset);
			propElemName.property_type = "STRING";
			propElemName.string_value = elem.Name;
			TranslationManager.Logger().LogDebug(LoggerBase.DebugLevelEnum.DEBUG_ELABORATION, "ElemName : " + elem.Name);
			propElemName.property_name = "Name";
			propElemName.rank = 1;
			pset.AddProperty(propElemName);

			// type
			PropertyString propElemType = new PropertyString(pset);
			propElemType.property_type = "STRING";
			propElemType.string_value = ifctype;
			propElemType.property_name = "Type";
			propElemType.rank = 2;
			pset.AddProperty(propElemType);

			// Family Name
			PropertyString propFamilyName = new PropertyString(pset);
			propFamilyName.property_type = "STRING";
			string family_name = GTCTranslator.GetFamilyName(elem);
			if (string.IsNullOrEmpty(family_name)) family_name = Strings.STR_DEFAULT_PROPERTY_VALUE;
			TranslationManager.Logger().LogDebug(LoggerBase.DebugLevelEnum.DEBUG_ELABORATION, "FamName : " + family_name);
			propFamilyName.string_value = family_name;
			propFamilyName.property_name = "Family Name";
			propFamilyName.rank = 1;
			pset.AddProperty(propFamilyName);

			// Family Type
			PropertyString propFamilyType = new PropertyString(pset);
			propFamilyType.property_type = "STRING";
			string familyType = GTCTranslator.GetFamilyType(elem);
			if (string.IsNullOrEmpty(familyType)) familyType = Strings.STR_DEFAULT_PROPERTY_VALUE;
			TranslationManager.Logger().LogDebug(LoggerBase.DebugLevelEnum.DEBUG_ELABORATION, "FamType : " + familyType);
			propFamilyType.string_value = familyType;
			propFamilyType.property_name = "Family Type";
			propFamilyType.rank = 1;
			pset.AddProperty(propFamilyType);

			// revit Element ID
			PropertyString propRevitID = new PropertyString(pset);
			propRevitID.property_type = "STRING";
			propRevitID.string_value = elem.Id.ToString();
			propRevitID.property_name = "Revit ID";
			propRevitID.rank = 1;
			TranslationManager.Logger().LogDebug(LoggerBase.DebugLevelEnum.DEBUG_ELABORATION, $@"RevitID : {elem.Id}");
			pset.AddProperty(propRevitID);

			// Revit GUID
			PropertyString propRevitUid = new PropertyString(pset);
			propRevitUid.property_type = "STRING";
			propRevitUid.string_value = elem.UniqueId.ToString();
			propRevitUid.property_name = "Revit GUID";
			propRevitUid.rank = 1;
			pset.AddProperty(propRevitUid);

			// At any inclusion level other than All, only the identity set is emitted. At level
			// All, the quantity set, if there is one, is emitted before the identity set.
			if (TranslationManager.Configuration.PSetInclusionLevel != TranslationPsetLevel.All)
            {
				AddPropertySet(pset);
			}
			else 
			{
				// Starting at -1 means that a value GetVolumeAndArea does not overwrite fails the
				// positive checks below, so that quantity is left out.
				double volume = -1, area = -1;
				var foundVolumeAndArea = Translator.GetVolumeAndArea(elem, ref volume, ref area);

				// A quantity set is created only when at least one of volume or area is positive.
				// For example, volume 0 with area 12.5 gives a set holding NetSurfaceArea alone,
				// with rank 1.
				if (volume > 0 || area > 0)
                {
					propset conceptPset = new propset();
					conceptPset.entity_id = elemGTeamId;
					conceptPset.entity_type = "BIMElement";
					conceptPset.id = System.Guid.NewGuid().ToString();
					conceptPset.project_id = GetDefaultProjectId();
					conceptPset.source_id = GTCTranslator.GetGuidFromUniqueId(elem.UniqueId).ToString();

					conceptPset.propertyset_name = "Brimeto Connect Quantity Data";
					conceptPset.propertyset_display_name = "Brimeto Connect Quantity Data";
					conceptPset.Rank = 10;

					if (volume > 0)
					{
						PropertyReal propNumVol = new PropertyReal(conceptPset);
						propNumVol.property_type = "VOLUMEUNIT";
						propNumVol.real_value = volume;
						propNumVol.property_name = "NetVolume";
						propNumVol.rank = 1;
						conceptPset.AddProperty(propNumVol);
					}

					if (area > 0)
					{
						PropertyReal propNumArea = new PropertyReal(conceptPset);
						propNumArea.property_type = "AREAUNIT";
						propNumArea.real_value = area;
						propNumArea.property_name = "NetSurfaceArea";
						// Area comes right after volume when both exist, giving ranks 1 and 2;
						// when area is present alone it takes rank 1.
						propNumArea.rank = volume > 0 ? 2 : 1;
						conceptPset.AddProperty(propNumArea);
					}

					AddPropertySet(conceptPset);
				}

                AddPropertySet(pset);
			}
		}


		/// <summary>
		/// Emits a rank-15 set holding only the level's name. Unlike the other sets, its source_id
		/// is the element's GTeam id and not a Revit-derived GUID.
		/// </summary>
		public void GenerateLevelPropertySet(Element level, string elemGTeamId)
		{
			if (level == null) return;

			propset pset = new propset();
			pset.entity_id = elemGTeamId;
			pset.entity_type = "BIMElement";
			pset.id = System.Guid.NewGuid().ToString();
			pset.project_id = GetDefaultProjectId();
			pset.propertyset_name = "Level";
			pset.propertyset_display_name = "Level";
			pset.source_id = elemGTeamId;
			pset.Rank = 15;

			PropertyString propLvLname = new PropertyString(pset);
			propLvLname.property_type = "STRING";
			propLvLname.string_value = level.Name;
			propLvLname.property_name = "Level";
			propLvLname.rank = 1;
			pset.AddProperty(propLvLname);

			AddPropertySet(pset);
		}

		/// <summary>
		/// Emits a rank-20 Phasing set naming the created and demolished phases. Elements without
		/// phases produce nothing.
		/// </summary>
		private void GeneratePhasePropertySet(Element elem, string elemGTeamId)
		{
			if (!elem.HasPhases())
				return;

			// This check only logs an error; the method keeps going and relies on the null checks
			// on the resolved Phase objects further down.
			if (!(elem.IsPhaseCreatedValid(elem.CreatedPhaseId)) && !(elem.IsPhaseDemolishedValid(elem.DemolishedPhaseId)))
				TranslationManager.Logger().LogError("No created or demolished phases are valid for the element " + elem.ToString());

			propset pset = new propset();
			pset.entity_id = elemGTeamId;
			pset.entity_type = "BIMElement";
			pset.id = System.Guid.NewGuid().ToString();
			pset.project_id = GetDefaultProjectId();

			ElementId createdPhaseId = elem.CreatedPhaseId;
			ElementId demolishedPhaseId = elem.DemolishedPhaseId;

			Document doc = TranslationManager.GetDocument();

			Phase phaseCreated = doc.GetElement(createdPhaseId) as Phase;
			Phase phaseDemolished = doc.GetElement(demolishedPhaseId) as Phase;

			// Resolving both ids to something other than a Phase ends the method before any set is
			// emitted.
			if ((phaseCreated == null) && (phaseDemolished == null))
			{
				TranslationManager.Logger().LogError(" GeneratePhasePropertySet : Both phases are null for Revit Element " + elem.UniqueId.ToString() + " " + elem.Category);
				return;
			}

			try
			{
				// The created phase supplies the source GUID when it exists; otherwise the
				// demolished phase does. If this step throws, the set is still emitted without a
				// source_id.
				pset.source_id = phaseCreated != null ? GTCTranslator.GetGuidFromUniqueId(phaseCreated.UniqueId).ToString() :
											   GTCTranslator.GetGuidFromUniqueId(phaseDemolished.UniqueId).ToString();
			}
			catch (System.Exception ex)
			{
				TranslationManager.Logger().LogException("Error in getting phases " + ex.ToString());
			}
			pset.propertyset_name = "Phasing";
			pset.propertyset_display_name = "Phasing";
			pset.Rank = 20;

			// A phase that could not be resolved is published as "None", so both properties are
			// always present and ranked 1 and 2.
			int rank = 1;
			PropertyString propBldPhase = new PropertyString(pset);
			propBldPhase.property_type = "STRING";
			propBldPhase.string_value = phaseCreated != null ? phaseCreated.Name : "None";
			propBldPhase.property_name = "Phase Created";
			propBldPhase.rank = rank;
			pset.AddProperty(propBldPhase);

			rank++;
			PropertyString propDemPhase = new PropertyString(pset);
			propDemPhase.property_type = "STRING";
			propDemPhase.string_value = phaseDemolished != null ? phaseDemolished.Name : "None";
			propDemPhase.property_name = "Phase Demolished";
			propDemPhase.rank = rank;
			pset.AddProperty(propDemPhase);

			AddPropertySet(pset);

		}

		/// <summary>
		/// Fills the caller's propset with the header fields, converts each parameter of one group,
		/// and emits the set only if at least one property came out. The caller reads pset.id
		/// afterwards, so the id is assigned even when nothing is emitted.
		/// </summary>
		private void ProcessElementPropertySet(Element elem, string elemGTeamId, string propersetName, List<Parameter> props, ref propset pset)
		{
			pset.entity_id = elemGTeamId;
			pset.entity_type = "BIMElement";
			pset.id = System.Guid.NewGuid().ToString();
			pset.project_id = GetDefaultProjectId();
			pset.source_id = GTCTranslator.GetGuidFromUniqueId(elem.UniqueId).ToString();

			pset.propertyset_name = propersetName;
			pset.propertyset_display_name = propersetName;

			var createdProperties = new List<Property>(props.Count);

			try
			{
				// Properties in a group are ranked from 10 upward. The counter advances only when
				// GetProperty returns a property, so skipped parameters leave no gaps; for
				// example, with three parameters where the second has no value, the ranks are 10
				// and 11.
				int rankCounter = 10;
				if (TranslationManager.PrintUnProcessedProperty())
					TranslationManager.Logger().LogError("PsetName: " + propersetName);

				foreach (Parameter parm in props)
				{
					// Properties are collected in a separate list first, so the Connect2Fab
					// handler can add to that list before anything is attached to the set.
					var property = GetProperty(parm, pset, rankCounter);
					if (property != null) 
					{
						createdProperties.Add(property); 
						rankCounter++;
					}
				}

				// Only the group the handler marks as its target gets the missing Connect2Fab
				// properties added. This also works when the group held nothing but the null
				// placeholder added by the public overload.
				if (mConnect2FabFeature?.IsTargetPsetForConnect2FabProperties(propersetName) ?? false)
				{
					mConnect2FabFeature.AddMissingConnect2FabProperties(pset, ref createdProperties);
				}

				if (createdProperties.Any())
				{
					foreach (var createdProperty in createdProperties)
					{
						pset.AddProperty(createdProperty);
					}

					AddPropertySet(pset);
				}
			}
			catch (System.Exception ex)
			{
				TranslationManager.Logger().LogException(ex.ToString());
			}
		}


		/// <summary>
		/// Entry point for one element. The identity set is always emitted first. At inclusion
		/// level All, this method goes on to emit the phasing and level sets, then the
		/// user-template sets, and finally one set per parameter group label.
		/// </summary>
		public void ProcessElementPropertySet(Element elem, string elemGTeamId, string ifctype)
		{
			Dictionary<KeyValuePair<string, string>, Parameter> paramsKeys = new Dictionary<KeyValuePair<string, string>, Parameter>();

			if (elem == null)
				return;

			TranslationManager.Logger().LogDebug(LoggerBase.DebugLevelEnum.DEBUG_TIMING, "Processing element propertySets ...");
			TranslationManager.Logger().LogDebug(LoggerBase.DebugLevelEnum.DEBUG_ELABORATION, "Generate GTeam PropertySet...");
			this.GenerateGTeamPropertySet(elem, elemGTeamId, ifctype);  // here we set the Psetname and psetDisplayname tags properties with the values of the element in the revit app

            // Every set below this point is produced only when the configured inclusion level is
            // All.
            if (TranslationManager.Configuration.PSetInclusionLevel != TranslationPsetLevel.All)
            {
				return;
            }

			TranslationManager.Logger().LogDebug(LoggerBase.DebugLevelEnum.DEBUG_ELABORATION, "Generate Phase PropertySet...");
			GeneratePhasePropertySet(elem, elemGTeamId);

			TranslationManager.Logger().LogDebug(LoggerBase.DebugLevelEnum.DEBUG_ELABORATION, "Generate Level PropertySet...");
			if (this.Exporters.Count > 0) // should be always the case
			{
				bool boconst = false;
				Element level = Translator.GetLevel(elem, ref boconst);
				if (level != null)
				{
					GenerateLevelPropertySet(level, elemGTeamId);
				}
			}

			// Maps each parameter-group label to its parameters. Type parameters are added first
			// and instance parameters after them, so a group that has both gets them in that
			// order.
			MultiMap<Parameter> psets = new MultiMap<Parameter>();

			// the multimap data structure is used to group the parameters in one PropertySet, the key is the string.

			if (TranslationManager.Configuration.Setting_C2Fab_ExportSpecProperties)
			{
				// A new handler is built from this element when the setting is on, and it then
				// collects matching Revit parameters during the two loops below.
				mConnect2FabFeature = new PropertySet_Connect2FabHandler(elem);
			}

			// Type parameters are grouped together with the instance parameters, so group labels
			// are shared by type and instance. Elements with no type just skip this step.
			Element eltype = TranslationManager.GetDocument().GetElement(elem.GetTypeId());
			TranslationManager.Logger().LogDebug(LoggerBase.DebugLevelEnum.DEBUG_ELABORATION, "Processing Revit Type property...");
			if (eltype != null)
			{
				List<Parameter> typeParms = eltype.GetOrderedParameters().ToList();
				if (typeParms != null)
				{
					foreach (Parameter parm in typeParms)
					{
						// The key joins the definition name with its BuiltInParameter, so a shared
						// or project parameter that has the same name as a built-in one still gets
						// a distinct key.
						string key2 = parm.Definition.Name.ToString() + (parm.Definition as InternalDefinition).BuiltInParameter.ToString();
						string paramSet = LabelUtils.GetLabelForGroup(parm.Definition.GetGroupTypeId());

						System.Diagnostics.Debug.Assert(!string.IsNullOrEmpty(paramSet), "Pset name should not be null or empty");

						if (!paramsKeys.ContainsKey(new KeyValuePair<string, string>(paramSet, key2)))
						{
							// Phasing parameters are left out here because
							// GeneratePhasePropertySet already publishes phase information in its
							// own set.
							if (paramSet.CompareTo("Phasing") != 0)
							{
								psets.Add(paramSet, parm);
								mConnect2FabFeature?.AddRevitParamIfConnect2FabProperty(paramSet, parm.Definition.Name.ToString(), parm);
								TranslationManager.Logger().LogDebug(LoggerBase.DebugLevelEnum.DEBUG_VERBOSE, "Adding key value pair <" + paramSet + "," + parm.Definition.Name.ToString() + "> to psets array Value : " + parm.AsValueString());
							}
						}
						else
						{
							TranslationManager.Logger().LogDebug(LoggerBase.DebugLevelEnum.DEBUG_TIMING, "!!! Did not add key value pair <" + paramSet + "," + parm.Definition.Name.ToString() + "> to psets array !!!. It already exists"); ;
						}
					}
				}
			}

			// Instance parameters are added to psets for every group other than Phasing.
			// paramsKeys records only the first parameter seen for each (group, name+built-in id)
			// pair.
			List<Parameter> parms = elem.GetOrderedParameters().ToList();

			TranslationManager.Logger().LogDebug(LoggerBase.DebugLevelEnum.DEBUG_ELABORATION, "Processing Revit parameters...");

			foreach (Parameter parm in parms)
			{
				string paramSet = LabelUtils.GetLabelForGroup(parm.Definition.GetGroupTypeId());

				System.Diagnostics.Debug.Assert(!string.IsNullOrEmpty(paramSet), "Pset name should not be null or empty");

				TranslationManager.Logger().LogDebug(LoggerBase.DebugLevelEnum.DEBUG_DETAIL, "PropertySet Name :" + paramSet);

				if (paramSet.CompareTo("Phasing") != 0)
					psets.Add(paramSet, parm);

				string key1 = parm.Definition.Name.ToString();
				string key2 = parm.Definition.Name.ToString() + (parm.Definition as InternalDefinition).BuiltInParameter.ToString();
				mConnect2FabFeature?.AddRevitParamIfConnect2FabProperty(paramSet, key1, parm);
				if (!paramsKeys.ContainsKey(new KeyValuePair<string, string>(paramSet, key2)))
				{
					paramsKeys.Add(new KeyValuePair<string, string>(paramSet, key2), parm);
					TranslationManager.Logger().LogDebug(LoggerBase.DebugLevelEnum.DEBUG_DETAIL, "Adding key value pair <" + paramSet + "," + parm.Definition.Name.ToString() + "> to Params array . Value : " + parm.AsValueString());
				}
				else
				{
					TranslationManager.Logger().LogDebug(LoggerBase.DebugLevelEnum.DEBUG_TIMING, "!!! Did not add key value pair <" + paramSet + "," + parm.Definition.Name.ToString() + "> to Params array !!!. It already exists"); ;
				}
			}

			TranslationManager.Logger().LogDebug(LoggerBase.DebugLevelEnum.DEBUG_ELABORATION, "Create new property sets");

			List<string> descriptionpsetids = new List<string>();

			// When the Connect2Fab feature is active, its target group must exist in psets even if
			// no parameter belongs to it. That way the loop below still visits the group and the
			// handler can supply its properties.
			if (mConnect2FabFeature != null)
			{
				bool connect2FabParamsAvailable = psets.Keys.Contains(PropertySet_Connect2FabHandler.TargetPsetName());
				if (!connect2FabParamsAvailable)
				{
					// A null parameter is used as the placeholder, because GetProperty returns
					// null for a null parameter and so adds nothing of its own.
					psets.Add(PropertySet_Connect2FabHandler.TargetPsetName(), null);
				}
			}

			if (TranslationManager.Configuration.UserDefinedPropertySetFiles != null)
			{
				// The template file is parsed only once, the first time it is needed, and only the
				// first configured file is read. If the path is empty, the cache stays null and no
				// template sets are produced.
				if (_templatePropertySetList == null)
				{
					string psetPath = TranslationManager.Configuration.UserDefinedPropertySetFiles.FirstOrDefault();
					if (!string.IsNullOrEmpty(psetPath))
					{
						_templatePropertySetList = PSetManager.InterpretCustomPropertySetFile(psetPath);
					}
				}

				// The cached templates are copied into new objects for each element, so values
				// filled in for one element stay out of the cached templates used for the next
				// one.
				List<CustomPSetDefinition> elementPropertySetWithFilledValues = AddTemplateToPropertySetList(_templatePropertySetList);
				elementPropertySetWithFilledValues = PSetManager.FillPropertySetValues(elem, elementPropertySetWithFilledValues, elemGTeamId, this);

				//process it
				ProcessSCADElements(elementPropertySetWithFilledValues, descriptionpsetids);
			}

			// Each group gets its own propset and try block, so an exception in one group is
			// logged and does not stop the groups after it.
			foreach (string LPSetname in psets.Keys)
			{
				try
				{
					propset pset = new propset();

					TranslationManager.Logger().LogDebug(LoggerBase.DebugLevelEnum.DEBUG_DETAIL, "Create new property set. Name " + LPSetname);

					this.ProcessElementPropertySet(elem, elemGTeamId, LPSetname, psets[LPSetname], ref pset);

					// The id is recorded even when the private overload emitted nothing because
					// the group produced no properties.
					descriptionpsetids.Add(pset.id);
				}
				catch (System.Exception ex)
				{
					TranslationManager.Logger().LogException("Error in processElementPropertySet " + ex.ToString());
				}
			}
		}

		/// <summary>
		/// Emits one set for each filled template definition that has properties, and appends the
		/// ids of those sets to newpsetids.
		/// </summary>
		private void ProcessSCADElements(List<CustomPSetDefinition> elementPropertySetWithFilledValues, List<string> newpsetids)
		{
			List<propset> properties = new List<propset>();

			foreach (CustomPSetDefinition custompset in elementPropertySetWithFilledValues)
			{
				if (!(custompset.Properties.Any()))
				{
					continue;
				}

				propset propertyset = null;

				// The first property's parent_propertyset becomes the set, and every later
				// property is moved into that same set. As a result, all properties of one
				// definition end up in a single propset.
				foreach (CustomPSetProperty availableProperty in custompset.Properties)
				{
					if (propertyset != null)
						availableProperty.GTCMetadataProperty.parent_propertyset = propertyset;
					availableProperty.GTCMetadataProperty.parent_propertyset.AddProperty(availableProperty.GTCMetadataProperty);
					propertyset = availableProperty.GTCMetadataProperty.parent_propertyset; 
				}

				AddPropertySet(propertyset);
				properties.Add(propertyset);
			}

			foreach (propset property in properties)
			{
				newpsetids.Add(property.id);
			}
		}

		/// <summary>
		/// Makes a copy of each template definition and each of its properties, carrying over
		/// names, data types, parameter names and values. Null definitions are skipped, and a null
		/// list gives an empty result.
		/// </summary>
		private List<CustomPSetDefinition> AddTemplateToPropertySetList(List<CustomPSetDefinition> templatePropertySetList)
		{
			List<CustomPSetDefinition> clonedList = new List<CustomPSetDefinition>();
			if (templatePropertySetList == null)
				return clonedList;

			foreach (CustomPSetDefinition templatePropertySet in templatePropertySetList)
			{
				if (templatePropertySet == null)
					continue;

				List<CustomPSetProperty> clonedProperties = new List<CustomPSetProperty>();
				foreach (CustomPSetProperty property in templatePropertySet.Properties)
				{
					CustomPSetProperty newProp = new CustomPSetProperty(property.PropertyName,
																 property.DataType,
																 property.ParameterName,
																 property.Value);
					clonedProperties.Add(newProp);
				}

				CustomPSetDefinition newPSet = new CustomPSetDefinition(templatePropertySet.PropertySetName,
																 templatePropertySet.InstanceOrType,
																 templatePropertySet.ElementList);
				newPSet.Properties = clonedProperties;
				clonedList.Add(newPSet);
			}
			return clonedList;
		}

		/// <summary>
		/// Converts one Revit parameter into a property, or returns null. There are three cases: no
		/// value, a valid spec type handled through dataTypeMap or as a string, and an invalid spec
		/// type handled by storage type. Name, rank and built-in id are set only when a property
		/// was produced.
		/// </summary>
		internal Property GetProperty(Parameter parm, propset pset, int rank)
		{
			if (parm == null)
			{
				return null;
			}

			Definition definition = parm.Definition;
			Property parameterAsTCProperty = null;
			string propertySetLabel = LabelUtils.GetLabelForGroup(definition.GetGroupTypeId());

			// A parameter without a value becomes an empty string property only when undefined
			// values are configured to be published; otherwise the parameter is dropped.
			if (parm.HasValue is false)
			{
				if (TranslationManager.Configuration.Setting_PublishPropertiesWithUndefinedValue)
				{
					var p = new PropertyString(pset);
					p.property_type = "STRING";
					p.string_value = "";
					parameterAsTCProperty = p;
				}
				else
                {
					return null; // no value no props
                }

				TranslationManager.Logger().LogDebug(LoggerBase.DebugLevelEnum.DEBUG_TIMING, $"!!!! Property with no value: {propertySetLabel} - {definition.Name} - {definition.GetDataType().TypeId}");
			}
			else if (definition.GetDataType() is var type && type.IsValidObject && !type.Empty())
			{
				// Spec types that are not in dataTypeMap fall back to the display string, and a
				// display string of "-1" is stored as empty.
				if (dataTypeMap.TryGetValue(type, out var handler))
				{
					parameterAsTCProperty = handler(pset, parm);
				}
				else
				{
					if (TranslationManager.PrintUnProcessedProperty())
					{
						TranslationManager.Logger().LogError($"Property handled as string: {definition.Name} - {definition.GetDataType()}");
					}

					var p = new PropertyString(pset);
					p.property_type = "STRING";
					var s = parm.AsValueString();
					if (s != null && s.CompareTo("-1") != 0)
						p.string_value = s;
					else
						p.string_value = "";

					parameterAsTCProperty = p;
				}
			}
			else
			{
				// Here we are handling some badly configured revit parameters,
				// they have no Type associated (-1).
				// probably these parameters do not have any Type assigned to it.
				// So also spec and are invalid since the group beloing to them is invalid.
				// They are probably empty properties so just to handle as string and try to retrieve the value
				if (TranslationManager.PrintUnProcessedProperty())
				{
					TranslationManager.Logger().LogError("Unprocessed property: , Name: " + definition.Name.ToString() +
																	", Group:" + propertySetLabel + ", Unit:" + definition.GetDataType() + ", Psetid: " + pset.id);
				}

				// Parameters whose group label is empty or contains "INVALID" produce no property,
				// and the method returns null for them.
				if (!string.IsNullOrEmpty(propertySetLabel) && !propertySetLabel.Contains("INVALID"))
				{

					// Every storage type is published as a string here: doubles and integers use
					// the display string, ElementIds use the referenced element's name, and Yes/No
					// integers become "True" or "False".
					switch (parm.StorageType)
					{
						case StorageType.Double:
							{
								var p = new PropertyString(pset);
								p.property_type = "STRING";

								var s = parm.AsValueString();
								if (s != null && s.CompareTo("-1") != 0)
									p.string_value = s;
								else
									p.string_value = "";

								parameterAsTCProperty = p;
							}
							break;
						case StorageType.ElementId:
							{
								var p = new PropertyString(pset);
								p.property_type = "STRING";

								ElementId eleID = parm.AsElementId();
								string val = "";
								// Non-negative ids are resolved to the name of the element they
								// reference. Negative ids are written out as numbers, except that
								// -1 becomes an empty string; for example, -5 is published as
								// "-5".
								if (eleID.Value >= 0)
								{
									val = TranslationManager.GetDocument().GetElement(eleID).Name;
								}
								else
								{
									long intval = (long)eleID.Value;
									val = intval.ToString();
								}

								if (val != null && val.CompareTo("-1") != 0)
									p.string_value = val;
								else
									p.string_value = "";

								parameterAsTCProperty = p;
							}
							break;
						case StorageType.Integer:
							{
								var p = new PropertyString(pset);
								p.property_type = "STRING";

								if (parm.Definition.GetDataType().Equals(SpecTypeId.Boolean.YesNo)) // ODT hack
								{
									if (parm.AsInteger() == 0)
									{
										p.string_value = "False";
									}
									else
									{
										p.string_value = "True";
									}
								}
								else
								{
									var s = parm.AsValueString();
									if (s != null && s.CompareTo("-1") != 0)
										p.string_value = s;
									else
										p.string_value = "";
								}

								parameterAsTCProperty = p;

							}
							break;
						default:
							var pr = new PropertyString(pset);
							pr.property_type = "STRING";
							var st = parm.AsValueString();
							if (st != null && st.CompareTo("-1") != 0)
								pr.string_value = st;
							else
								pr.string_value = "";

							parameterAsTCProperty = pr;

							break;
					}
				}
			}

			// This is the one place where the name, the rank passed in by the caller and the
			// built-in parameter id are set, whichever branch created the property.
			if (parameterAsTCProperty is not null)
			{
				parameterAsTCProperty.property_name = definition.Name;
				parameterAsTCProperty.rank = rank;

				if (definition is InternalDefinition internalDef)
				{
					parameterAsTCProperty.RevitBuiltInID = (int)internalDef.BuiltInParameter;
				}
			}

			return parameterAsTCProperty;
		}

		/// <summary>
		/// Maps Revit spec types to factories for typed properties. Length, area and volume are
		/// multiplied by 0.3048, 0.3048² and 0.3048³, which converts Revit's internal feet into
		/// metres; for example, 10 internal square feet give about 0.929. Force and moment values
		/// keep their display strings.
		/// </summary>
		static readonly Dictionary<Autodesk.Revit.DB.ForgeTypeId, System.Func<propset, Autodesk.Revit.DB.Parameter, Metadata.Property>>
			dataTypeMap = new Dictionary<Autodesk.Revit.DB.ForgeTypeId, System.Func<propset, Autodesk.Revit.DB.Parameter, Metadata.Property>>()
			{
		{ Autodesk.Revit.DB.SpecTypeId.Number, (pset, parm) => new PropertyReal(pset) { property_type = "REAL", real_value = parm.AsDouble() } },
		{ Autodesk.Revit.DB.SpecTypeId.Moment, (pset, parm) => new PropertyString(pset) { property_type = "STRING", string_value = parm.AsValueString() } },
		{ Autodesk.Revit.DB.SpecTypeId.AreaForce, (pset, parm) => new PropertyString(pset) { property_type = "STRING", string_value = parm.AsValueString() } },
		{ Autodesk.Revit.DB.SpecTypeId.LinearForce, (pset, parm) => new PropertyString(pset) { property_type = "STRING", string_value = parm.AsValueString() } },
		{ Autodesk.Revit.DB.SpecTypeId.Force, (pset, parm) => new PropertyString(pset) { property_type = "STRING", string_value = parm.AsValueString() } },
		{ Autodesk.Revit.DB.SpecTypeId.Boolean.YesNo, (pset, parm) => new PropertyBoolean(pset) { property_type = "BOOLEAN", boolean_value = parm.AsInteger() != 0 } },
		{ Autodesk.Revit.DB.SpecTypeId.String.Url, (pset, parm) => new PropertyString(pset) { property_type = "STRING", string_value = parm.AsString() } },
		{ Autodesk.Revit.DB.SpecTypeId.String.Text, (pset, parm) => new PropertyString(pset) { property_type = "STRING", string_value = parm.AsString() } },
		{ Autodesk.Revit.DB.SpecTypeId.String.MultilineText, (pset, parm) => new PropertyString(pset) { property_type = "STRING", string_value = parm.AsString() } },
		{ Autodesk.Revit.DB.SpecTypeId.Angle, (pset, parm) => new PropertyReal(pset) { property_type = "PLANEANGLEUNIT", real_value = parm.AsDouble() } },
		{ Autodesk.Revit.DB.SpecTypeId.Volume, (pset, parm) => new PropertyReal(pset) { property_type = "VOLUMEUNIT", real_value = System.Math.Pow(0.3048, 3) * parm.AsDouble() } },
		{ Autodesk.Revit.DB.SpecTypeId.Area, (pset, parm) => new PropertyReal(pset) { property_type = "AREAUNIT", real_value = System.Math.Pow(0.3048, 2) * parm.AsDouble() } },
		{ Autodesk.Revit.DB.SpecTypeId.Int.Integer, (pset, parm) => new PropertyInteger(pset) { property_type = "INTEGER", integer_value = parm.AsInteger() } },
		{ Autodesk.Revit.DB.SpecTypeId.Length, (pset, parm) => new PropertyReal(pset) { property_type = "LENGTHUNIT", real_value = 0.3048 * parm.AsDouble() } },
		{ Autodesk.Revit.DB.SpecTypeId.PipeInsulationThickness, (pset, parm) => new PropertyReal(pset) { property_type = "LENGTHUNIT", real_value = 0.3048 * parm.AsDouble() } },
		{ Autodesk.Revit.DB.SpecTypeId.Mass, (pset, parm) => new PropertyReal(pset) { property_type = "MASSUNIT", real_value = parm.AsDouble() } },
		{ Autodesk.Revit.DB.SpecTypeId.Slope, (pset, parm) => HandleSlopeProperty(parm, pset)},
		{ Autodesk.Revit.DB.SpecTypeId.PipingSlope, (pset, parm) => HandleSlopeProperty(parm, pset)},
		{ Autodesk.Revit.DB.SpecTypeId.HvacSlope, (pset, parm) => HandleSlopeProperty(parm, pset) }
			};

		/// <summary>
		/// Slopes shown as a percentage keep their display text as a string. Any other slope is
		/// treated as a ratio and turned into an angle with Atan; for example, 0.5 gives about
		/// 0.4636.
		/// </summary>
		private static Metadata.Property HandleSlopeProperty(Autodesk.Revit.DB.Parameter parm, propset pset)
		{
            if (parm.GetUnitTypeId() == UnitTypeId.Percentage)
            {
				return new PropertyString(pset)
				{
					property_type = "STRING",
					string_value = parm.AsValueString() ?? ""
				};
			}

			return new PropertyReal(pset)
			{
				property_type = "PLANEANGLEUNIT",
				real_value = System.Math.Atan(parm.AsDouble())
			};			
		}

		/// <summary>
		/// Every set built in this class takes its project_id from here, so all of them share the
		/// same value.
		/// </summary>
		private string GetDefaultProjectId()
		{
			return "aaaaaa"; // if your project id contains numbers it is interpreted as number by flatbuffers and the deserializazion gives an assertion
		}
	}
}
