/*
 * Typed callback payloads for workspace events. Each callback class pairs a fixed event
 * identifier, read from CallbackEvent constants, with the shape of the data that event carries.
 * Change and ChangeWithInfo describe a value before and after a change, and the latter adds a list
 * of strings. The Changed* subclasses fix those generics to concrete project, settings, config or
 * tool types. EventBase gives every callback an EventId; the generic EventCallback adds a settable
 * Data property, and the non-generic one serves events with no payload. WorkspaceEventLog is a
 * separate immutable record of a raw message and the URI it came from.
 */
using Newtonsoft.Json.Linq;
using System.Collections.Generic;

namespace Brimeto.Connect.WorkspaceApi.Models
{
    /// <summary>
    /// Pairs the value before a change (Old) with the value after it (New); both are plain settable
    /// properties.
    /// </summary>
    public class Change<T>
    {
        public T Old { get; set; }
        public T New { get; set; }
    }

    /// <summary>
    /// Adds Changes, a list of strings reported alongside the old and new values.
    /// </summary>
    public class ChangeWithInfo<T>: Change<T>
    {
        public IList<string> Changes { get; set; }
    }

    /// <summary>
    /// These closed types let each callback name a single payload type; ChangedViewerTool carries
    /// its old and new values as plain strings.
    /// </summary>
    public class ChangedProject : Change<APIs.ConnectProject> { }
    public class ChangedProjectSettings : ChangeWithInfo<APIs.ProjectSettings> { }
    public class ChangedUserSettings: ChangeWithInfo<APIs.UserSettings> { }
    public class ChangedViewerSettings: ChangeWithInfo<APIs.ViewerSettings> { }
    public class ChangedViewerTool: Change<string> { }
    public class ChangedDataTableConfig : ChangeWithInfo<APIs.DataTableConfig> { }
    public class ChangedModelsPanelConfig : ChangeWithInfo<APIs.ModelsPanelConfig> { }

    /// <summary>
    /// The id is an abstract computed property, so it is fixed by the subclass and never by data
    /// set on an instance.
    /// </summary>
    public abstract class EventBase
    {
        public abstract string EventId { get; }
    }

    /// <summary>
    /// Data takes the subclass's chosen type and can be set, while EventId stays fixed by the
    /// subclass.
    /// </summary>
    public abstract class EventCallback<TData> : EventBase
    {
        public TData Data { get; set; }
    }

    /// <summary>
    /// For events that carry no data: only EventId is available, as in ModelResetCallback.
    /// </summary>
    public abstract class EventCallback : EventBase
    {
    }

    /// <summary>
    /// Each subclass maps one CallbackEvent constant to one payload type. Adding an event means a
    /// new subclass with its own EventId override and Data type.
    /// </summary>
    public class ProjectChangedCallback : EventCallback<ChangedProject>
    {
        public override string EventId => CallbackEvent.Project.OnChanged;
    }

    public class ProjectSettingsChangedCallback : EventCallback<ChangedProjectSettings>
    {
        public override string EventId =>  CallbackEvent.Project.OnSettingsChanged;
    }

    public class UserSettingsChangedCallback : EventCallback<ChangedUserSettings>
    {
        public override string EventId =>CallbackEvent.User.OnSettingsChanged;
    }

    /// <summary>
    /// Selection and icon picks deliver lists, while a single pick below delivers one
    /// PointPickedDetail.
    /// </summary>
    public class SelectionCallback : EventCallback<IList<APIs.ModelObjectIds>>
    {
        public override string EventId => CallbackEvent.Viewer.OnSelectionChanged;
    }

    public class IconPickCallback : EventCallback<IList<APIs.PointIcon>>
    {
        public override string EventId => CallbackEvent.Viewer.OnIconPicked;
    }

    public class PickCallback: EventCallback<APIs.PointPickedDetail>
    {
        public override string EventId => CallbackEvent.Viewer.OnPicked;
    }

    public class CameraChangedCallback : EventCallback<APIs.Camera>
    {
        public override string EventId => CallbackEvent.Viewer.OnCameraChanged;
    }

    public class ModelStateChangedCallback : EventCallback<APIs.ModelSpec>
    {
        public override string EventId => CallbackEvent.Viewer.OnModelStateChanged;
    }

    /// <summary>
    /// No Data here, so handlers learn only that the model reset event fired.
    /// </summary>
    public class ModelResetCallback : EventCallback
    {
        public override string EventId => CallbackEvent.Viewer.OnModelReset;
    }

    public class ExtensionAccessTokenCallback : EventCallback<string>
    {
        public override string EventId => CallbackEvent.Extension.AccessToken;
    }

    public class ModelsPanelConfigChangedCallback : EventCallback<ChangedModelsPanelConfig>
    {
        public override string EventId => CallbackEvent.ModelsPanel.OnConfigChanged;
    }

    /// <summary>
    /// The closing, session-invalid and session-logout events carry only a bool as their data.
    /// </summary>
    public class ExtensionClosingCallback : EventCallback<bool>
    {
        public override string EventId => CallbackEvent.Extension.Closing;
    }

    public class ExtensionSessionInvalidCallback : EventCallback<bool>
    {
        public override string EventId => CallbackEvent.Extension.SessionInvalid;
    }

    public class ExtensionSessionLogOutCallback : EventCallback<bool>
    {
        public override string EventId => CallbackEvent.Extension.SessionLogout;
    }

    /// <summary>
    /// Broadcast data is typed as object, so its shape is not fixed here and handlers must convert
    /// it themselves.
    /// </summary>
    public class ExtensionBroadcastCallback : EventCallback<object>
    {
        public override string EventId => CallbackEvent.Extension.Broadcast;
    }
    public class ViewerSettingsChangedCallback : EventCallback<ChangedViewerSettings>
    {
        public override string EventId => CallbackEvent.Viewer.OnSettingsChanged;
    }

    public class ViewerToolChangedCallback : EventCallback<ChangedViewerTool>
    {
        public override string EventId => CallbackEvent.Viewer.OnToolChanged;
    }

    public class DataTableConfigChangedCallback : EventCallback<ChangedDataTableConfig>
    {
        public override string EventId => CallbackEvent.DataTable.OnConfigChanged;
    }

    public class ViewActionCallback : EventCallback<APIs.ViewAction>
    {
        public override string EventId => CallbackEvent.View.OnViewAction;
    }

    public class PropertyPanelModelChangedCallback : EventCallback<APIs.PropertyPanelData>
    {
        public override string EventId => CallbackEvent.PropertyPanel.OnModelChanged;
    }

    public class SectionPlaneChangedCallback : EventCallback<APIs.SectionPlaneUpdate>
    {
        public override string EventId => CallbackEvent.Viewer.OnSectionPlaneChanged;
    }

    public class SectionBoxChangedCallback : EventCallback<APIs.SectionBoxUpdate>
    {
        public override string EventId => CallbackEvent.Viewer.OnSectionBoxChanged;
    }

    public class MarkupChangedCallback : EventCallback<APIs.MarkupUpdate>
    {
        public override string EventId => CallbackEvent.Viewer.OnMarkupChanged;
    }

    public class PresentationChangedCallback : EventCallback<APIs.PresentationUpdate>
    {
        public override string EventId => CallbackEvent.Viewer.OnPresentationChanged;
    }
    /// <summary>
    /// FileSelected and FileViewClicked share the FileSelectionData payload; only EventId tells
    /// them apart.
    /// </summary>
    public class FileSelectArgumentEventCallback : EventCallback<APIs.FileSelectionData>
    {
        public override string EventId => CallbackEvent.Extension.FileSelected;
    }

    public class FileViewClickedArgumentEventCallback : EventCallback<APIs.FileSelectionData>
    {
        public override string EventId => CallbackEvent.Extension.FileViewClicked;
    }

    /// <summary>
    /// This callback carries a ConnectUser and reads its id from Extension.UserSettingsChanged.
    /// UserSettingsChangedCallback above uses User.OnSettingsChanged instead.
    /// </summary>
    public class UserDetailsChangedEventCallback : EventCallback<APIs.ConnectUser>
    {
        public override string EventId => CallbackEvent.Extension.UserSettingsChanged;
    }

    public class ExtensionCommandCallback : EventCallback<string>
    {
        public override string EventId => CallbackEvent.Extension.Command;
    }

    /// <summary>
    /// Embed events use the CallbackEvent.Embed constants: session invalid carries a bool, and the
    /// token refresh below carries a string.
    /// </summary>
    public class EmbedSessionInvalidEventCallback : EventCallback<bool>
    {
        public override string EventId => CallbackEvent.Embed.SessionInvalid;
    }

    public class AccessTokenRefreshedEventCallback : EventCallback<string>
    {
        public override string EventId => CallbackEvent.Embed.SessionRefreshed;
    }

    /// <summary>
    /// OnAction data is typed as object, leaving its shape to the handler.
    /// </summary>
    public class EmbedOnActionEventCallback : EventCallback<object>
    {
        public override string EventId => CallbackEvent.Embed.OnAction;
    }

    public class EmbedPageLoadedCallback : EventCallback<APIs.PageLoaded>
    {
        public override string EventId => CallbackEvent.Embed.PageLoaded;
    }

    public class EmbedProjectsViewModeChangedArgument : EventCallback<APIs.ViewModeChanged>
    {
        public override string EventId => CallbackEvent.Embed.ProjectViewModeChanged;
    }

    public class EmbedProjectsRegionChangedCallback : EventCallback<APIs.RegionChanged>
    {
        public override string EventId => CallbackEvent.Embed.ProjectRegionChanged;
    }

    public class EmbedProjectCreatedEventCallback : EventCallback<APIs.ProjectCreated>
    {
        public override string EventId => CallbackEvent.Embed.ProjectCreated;
    }

    /// <summary>
    /// The payload is an interface type, so the concrete data class is left open.
    /// </summary>
    public class FileCustomActionArgumentEventCallback : EventCallback<APIs.IFileCustomActionData>
    {
        public override string EventId => CallbackEvent.Extension.OnFileCustomAction;
    }

    public class AttachmentTypeSelectedCallback : EventCallback<APIs.AttachmentTypeSelected>
    {
        public override string EventId => CallbackEvent.Viewer.OnAttachmentTypeSelected;
    }

    /// <summary>
    /// Both values are set once in the constructor and exposed read-only.
    /// </summary>
    public class WorkspaceEventLog
    {
        public string SourceUri { get; }
        public string MessageJson { get; }
        public WorkspaceEventLog(string messageJson, string sourceUri)
        {
            SourceUri = sourceUri;
            MessageJson = messageJson;
        }
    }
}
