/*
 * Data for a type leaf in the outliner tree. Its display name is the type name, and the parent
 * family, parent element id, kind and system-family flag are plain settable values. Only
 * IsHiddenInView goes through the base SetProperty.
 */
namespace Brimeto.Valnotec.SolreLioToRevit.Presentation.Dockable.Outliner
{
    public sealed class OutlinerTypeLeafViewModel : OutlinerNodeViewModel
    {
        private bool _isHiddenInView;

        /// <summary>
        /// Read-only alias of TypeName, so it has no setter of its own.
        /// </summary>
        public string DisplayName => TypeName;
        public string ParentFamilyName { get; set; } = string.Empty;
        public string TypeName { get; set; } = string.Empty;
        public long ParentElementId { get; set; }
        public bool IsSystemFamily { get; set; }
        public OutlinerElementKind Kind { get; set; }

        public bool IsHiddenInView
        {
            get => _isHiddenInView;
            set => SetProperty(ref _isHiddenInView, value);
        }
    }
}
