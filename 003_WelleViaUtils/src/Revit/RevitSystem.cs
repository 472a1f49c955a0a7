/*
 * Static helpers for Revit: checking whether the active graphical view is a usable 3D view, and
 * converting between ElementId and its long value.
 */
using Autodesk.Revit.UI;
using System;
using Autodesk.Revit.DB;

namespace WelleVia.Utils.Revit
{

    public static class RevitSystem
    {
        public static bool CurrentUIDocumentGraphicalViewIs3D(UIDocument uiDocument)
        {
            if (uiDocument == null)
            {
                throw new ArgumentNullException(nameof(uiDocument));
            }

            View view = uiDocument.ActiveGraphicalView;
            // A 3D view template, a view that is no longer valid, or having no active graphical
            // view all count as not 3D.
            if (view != null && view.IsValidObject && view.ViewType == ViewType.ThreeD && !view.IsTemplate)
            {
                return true;
            }
            return false;
        }

        public static long GetElementIdValue(ElementId elementId)
        {
            if (elementId == null)
            {
                throw new ArgumentNullException(nameof(elementId));
            }

            return elementId.Value;
        }

        public static ElementId CreateElementId(long elementIdValue)
        {
            // Only zero is rejected, as ArgumentNullException; negative values are passed on to
            // ElementId.
            if (elementIdValue == 0)
            {
                throw new ArgumentNullException(nameof(elementIdValue));
            }

            return new ElementId(elementIdValue);
        }
    }
}
