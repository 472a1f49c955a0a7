using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Log = Brimeto.Valnotec.SolreLioToRevit.Domain.Log;

namespace Brimeto.Valnotec.SolreLioToRevit.Presentation.Dockable.Outliner.Services;

/// <summary>
/// External Event handler that selects matching SolreLio Revit elements on the main thread.
/// Raised by <see cref="OutlinerSelectionBridge"/> when the widget's hover state changes.
///
/// When <see cref="ElementId"/> is non-zero, selects that single element (per-instance
/// granularity, e.g. geometry tree rows).
/// When zero, falls back to collecting all matching elements by FamilyName/TypeName
/// (type row granularity, e.g. meshless elements or top-level type rows).
/// </summary>
public sealed class OutlinerSelectionHandler : IExternalEventHandler
{
	/// <summary>
	/// Specific element to select. >0 = instance selection; 0 = type-level selection.
	/// </summary>
	public long ElementId { get; set; }

	/// <summary>Revit family name used to filter elements when <see cref="ElementId"/> is 0.</summary>
	public string? FamilyName { get; set; }

	/// <summary>Revit type name used to filter elements when <see cref="ElementId"/> is 0.</summary>
	public string? TypeName { get; set; }

	/// <inheritdoc />
	public string GetName() => "OutlinerSelectionHandler";

	/// <summary>
	/// Selects SolreLio elements in the active Revit document.
	/// Instance selection (ElementId > 0) selects that single element when it still exists in
	/// the document. Type-level selection selects all matching elements. Both use SetElementIds.
	/// </summary>
	public void Execute(UIApplication app)
	{
		// Any exception from the Revit API is logged and swallowed here, so a failed hover
		// selection never escapes the handler or interrupts the user.
		try
		{
			var uiDoc = app.ActiveUIDocument;
			var doc   = uiDoc?.Document;
			// Bails out when there is no active document, the document is no longer valid, or a
			// family document is open; selection only applies to project documents.
			if (doc is not { IsValidObject: true, IsFamilyDocument: false })
				return;

			List<ElementId> ids;
			if (ElementId > 0)
			{
				var id = new ElementId(ElementId);
				// The element may have been deleted since the tree was built; a stale id leaves
				// the current selection untouched instead of clearing it.
				if (doc.GetElement(id) is null)
					return;

				ids = new List<ElementId> { id };
			}
			else
			{
				// Type-level fallback (meshless elements, top-level type row): select all matching.
				ids = OutlinerContextMenuHandler.CollectMatchingIds(doc, FamilyName, TypeName);
			}

			// An empty match leaves the existing selection alone, because calling SetElementIds
			// with an empty list would deselect everything.
			if (ids.Count > 0)
				uiDoc!.Selection.SetElementIds(ids);
		}
		catch (Exception ex)
		{
			Log.Error("[OutlinerSelection] Selecting elements", ex);
		}
	}
}
