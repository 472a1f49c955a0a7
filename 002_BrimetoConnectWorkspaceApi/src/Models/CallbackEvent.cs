/*
 * Holds the event ids as compile-time string constants, grouped in nested static classes by the
 * prefix before the dot, so a caller writes CallbackEvent.Viewer.OnPicked and gets
 * "viewer.onPicked". Because they are const, their values are copied into each assembly that uses
 * them, so a changed id only takes effect there after that assembly is rebuilt.
 */
namespace Brimeto.Connect.WorkspaceApi.Models
{
    /// <summary>
    /// Event ids of the callbacks, named "&lt;namespace&gt;.&lt;event&gt;" like the functions ("embed.&lt;name&gt;").
    /// </summary>
    public static class CallbackEvent
    {
        /// <summary>
        /// Namespaces with a single event each; the names OnConfigChanged and OnSettingsChanged
        /// recur, but the prefix keeps every id distinct.
        /// </summary>
        public static class DataTable { public const string OnConfigChanged = "dataTable.onConfigChanged"; }
        public static class ModelsPanel { public const string OnConfigChanged = "modelsPanel.onConfigChanged"; }
        public static class PropertyPanel { public const string OnModelChanged = "propertyPanel.onModelChanged"; }
        public static class User { public const string OnSettingsChanged = "user.onSettingsChanged"; }
        public static class View { public const string OnViewAction = "view.onViewAction"; }

        /// <summary>
        /// Project has two ids; project.onSettingsChanged differs from the user and viewer versions
        /// only by its prefix.
        /// </summary>
        public static class Project
        {
            public const string OnChanged = "project.onChanged";
            public const string OnSettingsChanged = "project.onSettingsChanged";
        }

        /// <summary>
        /// Embed ids; SessionInvalid here is "embed.sessionInvalid", a different id from the
        /// Extension one below.
        /// </summary>
        public static class Embed
        {
            public const string OnAction = "embed.onAction";
            public const string PageLoaded = "embed.pageLoaded";
            public const string ProjectCreated = "embed.projectCreated";
            public const string ProjectRegionChanged = "embed.projectRegionChanged";
            public const string ProjectViewModeChanged = "embed.projectViewModeChanged";
            public const string SessionInvalid = "embed.sessionInvalid";
            public const string SessionRefreshed = "embed.sessionRefreshed";
        }

        /// <summary>
        /// Several extension ids lack the "on" prefix (for example "extension.accessToken"), so no
        /// id can be built from its constant's name alone.
        /// </summary>
        public static class Extension
        {
            public const string AccessToken = "extension.accessToken";
            public const string Broadcast = "extension.broadcast";
            public const string Closing = "extension.closing";
            public const string Command = "extension.command";
            public const string FileSelected = "extension.fileSelected";
            public const string FileViewClicked = "extension.fileViewClicked";
            public const string OnFileCustomAction = "extension.onFileCustomAction";
            public const string SessionInvalid = "extension.sessionInvalid";
            public const string SessionLogout = "extension.sessionLogout";
            public const string UserSettingsChanged = "extension.userSettingsChanged";
        }

        /// <summary>
        /// Each Viewer id is "viewer.on" plus the constant's name after "On", so OnToolChanged is
        /// "viewer.onToolChanged".
        /// </summary>
        public static class Viewer
        {
            public const string OnAttachmentTypeSelected = "viewer.onAttachmentTypeSelected";
            public const string OnCameraChanged = "viewer.onCameraChanged";
            public const string OnIconPicked = "viewer.onIconPicked";
            public const string OnMarkupChanged = "viewer.onMarkupChanged";
            public const string OnModelReset = "viewer.onModelReset";
            public const string OnModelStateChanged = "viewer.onModelStateChanged";
            public const string OnPicked = "viewer.onPicked";
            public const string OnPresentationChanged = "viewer.onPresentationChanged";
            public const string OnSectionBoxChanged = "viewer.onSectionBoxChanged";
            public const string OnSectionPlaneChanged = "viewer.onSectionPlaneChanged";
            public const string OnSelectionChanged = "viewer.onSelectionChanged";
            public const string OnSettingsChanged = "viewer.onSettingsChanged";
            public const string OnToolChanged = "viewer.onToolChanged";
        }
    }
}
