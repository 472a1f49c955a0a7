using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System;

namespace WelleVia.Utils.Revit
{
    /// <summary>
    /// Inherited from GuidBasedContainerItem
    /// </summary>
    public class RevitDocumentInformation : GuidBasedContainerItem
    {
        /// <summary>
        /// Used only in the debug log to identify the instance; it is separate from the inherited
        /// ID.
        /// </summary>
        private Guid instanceId; // Private field for unique id for instance
        /// <summary>
        /// Corresponding revit project document.
        /// </summary>
        public Document RvtDocument { get; protected set; }
        public UIDocument RvtUIDocument { get; protected set; }
        public View3D view3d { get; set; }

        public UIApplication RvtUIApp { get; set; }
        public Autodesk.Revit.ApplicationServices.Application RvtApplication { get; set; }


        /// <summary>
        /// The information stored to docuemnt file
        /// </summary>
        public StoredProjectInfo StoredProjectInformation { get; }

        /// <summary>
        /// Integer defining whether the document has section box active or not. -1=active(true).
        /// </summary>
        public int HasSectionBox { get; set; }

        /// <summary>
        /// Constructor
        /// </summary>
        public RevitDocumentInformation()
        {
            instanceId = System.Guid.NewGuid();
            RvtDocument = null;
            RvtUIDocument = null;
            view3d = null;
            RvtUIApp = null;
            RvtApplication = default;
            // Starts at -1, which means a section box is active.
            HasSectionBox = -1;

            // Create storage information
            StoredProjectInformation = new StoredProjectInfo();

            SingletonLogger<CommonUtilsLogger>.Instance.LogDebug(LoggerBase.DebugLevelEnum.DebugLog_Normal, "---RevitDocumentInformation instance " + this.instanceId);
        }

        public void SetRvtDocument(Document parDoc, UIDocument parUIDocument = null)
        {
            RvtDocument = parDoc;
            // When only a document is given, a UIDocument is created for it. A null document
            // leaves the UIDocument as whatever was passed in.
            if (parDoc != null && parUIDocument == null)
            {
                parUIDocument = new UIDocument(parDoc);
            }
            RvtUIDocument = parUIDocument;

            // Make note that the document has changed
            StoredProjectInformation.SetDocument(parDoc);
        }
    }
}
