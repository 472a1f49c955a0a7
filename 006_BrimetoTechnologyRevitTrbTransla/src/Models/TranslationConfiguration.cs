using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Resources;
using System.Threading;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Brimeto.Technology.RevitTrbTranslator.Core;
using Brimeto.Technology.RevitTrbTranslator.PsetInterpreter;
using Brimeto.Technology.RevitTrbTranslator.Utils;
using WelleVia.Utils.Enums;
using WelleVia.Utils.Revit;
using WelleVia.Utils.BrimetoConnect;

namespace Brimeto.Technology.RevitTrbTranslator.Models;

public class TranslationConfiguration
{
  /// <summary>
  /// Validate inspects only public properties, so this private field is never checked through the
  /// attribute.
  /// </summary>
  [RequiredConfig]
  private Document _document;
  [RequiredConfig]
  public View3D SelectedView { get; set; }

  /// <summary>
  /// An universal identifier for the document that's being translated
  /// </summary>
  public System.Guid DocumentGuid { get; private set; }
  public Document Document
  {
    get
    {
      return _document;
    }
    set
    {
      _document = value;
      // Setting Document also computes DocumentGuid, with createIfMissing true, so assignment may
      // give the document a GUID.
      DocumentGuid = StoredProjectInfo.GetDocumentGuid(_document, createIfMissing: true);
    }
  }

  [RequiredConfig]
  public Autodesk.Revit.ApplicationServices.Application Application { get; set; }
  [RequiredConfig]
  public LodConfiguration LodConfiguration { get; set; }
  public bool Setting_C2Fab_ExportSpecProperties { get; set; } = false;
  public bool Setting_PublishPropertiesWithUndefinedValue { get; set; } = false;
  public bool Setting_PublishPortGeometry { get; set; } = false;
  public bool Setting_PublishPorts { get; set; } = false;
  public bool IsRoomTranslation { get; set; } = false;
  public bool PrintUnprocessedProperty { get; set; } = false;
  public OwnerInfo OwnerInfo { get; set; }
  [RequiredConfig]
  public string OutputPath { get; set; }
  [RequiredConfig]
  public string UploadFileName { get; set; }
  public List<string> UserDefinedPropertySetFiles { get; set; }
  public ModelUploadAlignmentMode ModelUploadAlignmentMode { get; set; }
  [RequiredConfig]
  public ApplicationInfo ApplicationInfo { get; set; }
  public TrbTranslatorProgressReporter ProgressReporter { get; set; }
  public string SelectedIfcConfigurationName { get; set; }

  public TranslationPsetLevel PSetInclusionLevel { get; set; } = TranslationPsetLevel.All;
  public bool ProcessRevitIdIfcGuidCache { get; set; } = false;

  /// <summary>
  /// The set of added, updated, and deleted elements when providing a snapshot of changes in the document.
  /// </summary>
  /// <remarks>
  /// Added elements are stored in <see cref="RvtDocumentChange.AddedElements"/>, updated ones are stored in <see cref="RvtDocumentChange.UpdatedElements"/>
  /// and deleted element IDs in <see cref="RvtDocumentChange.DeletedElements"/>
  /// </remarks>
  public RvtDocumentChange? DocumentChanges { get; set; }
  /// <summary>
  /// Element IDs that should be ignored when exporting the model
  /// </summary>
  public HashSet<ElementId> IgnoredElements { get; set; }
  /// <summary>
  /// Default delegate used to call the plugin code to show a message
  /// </summary>
  public System.Func<MessageInfo, MessageResult> OnMessage { get; set; }
  /// <summary>
  /// Default delegate used to call the plugin code to save view preview image
  /// </summary>
  public System.Func<View,string> OnSaveThumbnailImageFromView { get; set; } //parameter: View3D / returns: The output path of the saved file
  /// <summary>
  /// Used to cancel the translation process in case of long view model translation
  /// </summary>
  [RequiredConfig]
  public CancellationToken CancellationToken { get; set; }
  /// <summary>
  /// Throws on the first required property that is null. Value types such as CancellationToken are
  /// boxed and never null, so they always pass.
  /// </summary>
  public void Validate()
  {
    var requiredConfigs = GetType().GetProperties().Where(prop => System.Attribute.IsDefined(prop, typeof(RequiredConfig)));
    foreach (PropertyInfo prop in requiredConfigs)
    {
      var value = prop.GetValue(this, null);
      if (value == null)
      {
        throw new System.Exception("TranslationConfiguration value for " + prop.Name + " cannot be null");
      }
    }
  }

  /// <summary>
  /// Nested and private; it only marks members that Validate reads.
  /// </summary>
  class RequiredConfig : System.Attribute
  {
    public RequiredConfig() { }
  }
}
