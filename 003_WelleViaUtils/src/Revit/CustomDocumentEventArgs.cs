/*
 * Event data carrying a Revit Document, set once by the constructor and read-only to handlers.
 */
using Autodesk.Revit.DB;
using System;

namespace WelleVia.Utils.Revit
{
    public class CustomDocumentEventArgs : EventArgs
    {
        public Document RevitDocument { get; private set; }

        public CustomDocumentEventArgs(Document doc)
        {
            this.RevitDocument = doc;
        }
    }
}
