namespace WelleVia.Utils.Revit
{
    /// <summary>
    /// Acts as a bridge for all Revit related data
    /// Singleton pattern is used - there is only one data container shared by all the other classes.
    /// </summary>
    public class RevitModelDataContainer
    {
        private static RevitModelDataContainer _instance;
        /// <summary>
        /// Lazily created without a lock, so two threads reaching it at the same time could each
        /// create an instance. The public constructor also allows more than one instance.
        /// </summary>
        public static RevitModelDataContainer Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new RevitModelDataContainer();
                }
                return _instance;
            }
        }

        /// <summary>
        /// Revit document information
        /// </summary>
        public GuidBasedContainer<RevitDocumentInformation> RevitDocumentInformationContainer { get; private set; } = new GuidBasedContainer<RevitDocumentInformation>();

        public RevitModelDataContainer()
        {
        }
    }
}
