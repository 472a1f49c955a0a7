/*
 * Event data carrying a Revit View, set once by the constructor and read-only to handlers.
 */
using Autodesk.Revit.DB;
using System;

namespace WelleVia.Utils.Revit
{
    public class CustomViewEventArgs : EventArgs
    {
        public View RevitView { get; private set; }

        public CustomViewEventArgs(View view)
        {
            this.RevitView = view;
        }
    }
}
