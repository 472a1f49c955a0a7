// Stand-in for the Revit host API (Autodesk.Revit.UI / .ApplicationServices start-up objects, UI theme and
// their events), written from this project's callers; not the API itself.

namespace Autodesk.Revit.ApplicationServices
{
    /// <summary>The host's language names, as the add-in's language resolver reads them.</summary>
    public enum LanguageType
    {
        Unknown,
        English_USA,
        English_GB,
        German,
        Spanish,
        French,
        Italian,
        Dutch,
        Japanese,
        Korean,
        Chinese_Simplified,
        Chinese_Traditional,
        Russian,
        Polish,
        Czech,
        Hungarian,
        Brazilian_Portuguese,
    }

    /// <summary>The host application as an add-in sees it while starting.</summary>
    public partial class ControlledApplication
    {
        /// <summary>Stand-in setup: the host's UI language.</summary>
        public LanguageType Language { get; set; } = LanguageType.English_USA;

        /// <summary>Stand-in setup: the host's version.</summary>
        public string VersionNumber { get; set; } = "";

        public event EventHandler<Autodesk.Revit.DB.Events.ApplicationInitializedEventArgs> ApplicationInitialized;
    }
}

namespace Autodesk.Revit.DB.Events
{
    public class ApplicationInitializedEventArgs : EventArgs
    {
    }
}

namespace Autodesk.Revit.UI.Events
{
    public class ThemeChangedEventArgs : EventArgs
    {
    }

    public class IdlingEventArgs : EventArgs
    {
    }
}

namespace Autodesk.Revit.UI
{
    public enum UITheme
    {
        Light,
        Dark,
    }

    public static class UIThemeManager
    {
        /// <summary>Stand-in setup: the host's theme.</summary>
        public static UITheme CurrentTheme { get; set; } = UITheme.Light;
    }

    /// <summary>
    /// What the host hands an add-in's OnStartup/OnShutdown. Here a test makes it around the
    /// session's <see cref="UIApplication"/>; that application is then the one external events run
    /// with. The ribbon part records its tabs, panels and buttons (UI/Ribbon.cs).
    /// </summary>
    public partial class UIControlledApplication
    {
        private readonly UIApplication application;

        public UIControlledApplication(UIApplication application)
        {
            this.application = application ?? throw new ArgumentNullException(nameof(application));
            Session = application;
        }

        /// <summary>The session's application: the one the last UIControlledApplication was made with.</summary>
        internal static UIApplication Session { get; private set; }

        public Autodesk.Revit.ApplicationServices.ControlledApplication ControlledApplication { get; } = new();

        public event EventHandler<Autodesk.Revit.UI.Events.ThemeChangedEventArgs> ThemeChanged;

        /// <summary>The same event as <see cref="UIApplication.Idling"/>.</summary>
        public event EventHandler<Autodesk.Revit.UI.Events.IdlingEventArgs> Idling
        {
            add => application.Idling += value;
            remove => application.Idling -= value;
        }
    }
}
