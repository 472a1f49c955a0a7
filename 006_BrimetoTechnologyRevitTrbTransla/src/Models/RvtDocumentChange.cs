using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace Brimeto.Technology.RevitTrbTranslator.Models;

/// <summary>
/// Converted modifications in the current Revit document since a provided snapshot or time range.
/// </summary>
public struct RvtDocumentChange
{
  /// <summary>
  /// Elements that were added
  /// </summary>
  public Dictionary<ElementId, Element> AddedElements { get; set; }

  /// <summary>
  /// Elements whose data was updated.
  /// </summary>
  public Dictionary<ElementId, Element> UpdatedElements { get; set; }

  /// <summary>
  /// Ids of the elements that were deleted.
  /// </summary>
  public List<string> DeletedElements { get; set; }
}
