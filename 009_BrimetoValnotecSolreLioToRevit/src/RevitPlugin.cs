/*
 * Acts as the Revit add-in's entry point and sets the plugin up in OnStartup, then takes it down
 * again in OnShutdown. Startup logs the build version and applies the Revit UI language. It then
 * sets the texture-cache limit, starts texture maintenance, begins following the Revit theme and
 * queues idle asset pre-loading. After that it registers the external requests, the login flow,
 * both dockable panels and the ribbon, and finally reports a session start. Each optional step is
 * wrapped so that its failure is logged and startup continues. Shutdown removes the event
 * subscriptions, disposes the ribbon and shuts the services down, releasing the authentication
 * service last.
 */
using System;
using System.Reflection;
using System.Windows;
using Autodesk.Revit.UI;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB.Events;
using Microsoft.Extensions.DependencyInjection;
using Brimeto.Valnotec.SolreLioToRevit.Data.Analytics;
using Brimeto.Valnotec.SolreLioToRevit.Domain;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Analytics;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Localization;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Theme;
using Brimeto.Valnotec.SolreLioToRevit.Infrastructure.DependencyInjection;
using Brimeto.Valnotec.SolreLioToRevit.Presentation;
using Brimeto.Valnotec.SolreLioToRevit.Presentation.Commands;
using Brimeto.Valnotec.SolreLioToRevit.Presentation.Dockable;
using Brimeto.Valnotec.SolreLioToRevit.Presentation.EventHandler;
using Brimeto.Valnotec.SolreLioToRevit.Presentation.Ribbon;
using Brimeto.Valnotec.SolreLioToRevit.Presentation.Theme;

namespace Brimeto.Valnotec.SolreLioToRevit
{
    public class RevitPlugin : IExternalApplication
    {
        /// <summary>
        /// Set in OnStartup. OnShutdown clears it before disposing, so a second shutdown pass finds
        /// null and does not dispose the ribbon twice.
        /// </summary>
        private ValnoTecRibbon _ribbon;
        /// <summary>
        /// Non-null only while the ApplicationInitialized subscription is pending. Both
        /// OnApplicationInitialized and OnShutdown clear it, so null means there is nothing left to
        /// unsubscribe.
        /// </summary>
        private ControlledApplication _controlledApplication;

        public Result OnStartup(UIControlledApplication application)
        {
            // If the assembly carries no informational-version attribute, the banner shows
            // "(unknown)" instead of failing.
            var version = typeof(RevitPlugin).Assembly
                .GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()
                ?.InformationalVersion ?? "(unknown)";
            Domain.Log.Info("*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*");
            Domain.Log.Info("* Build Version: " + version);
            Domain.Log.Info("*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*");

            // Runs before the panels and ribbon are created, and it never throws, so a culture
            // failure cannot stop startup.
            InitializeUiCulture(application);

            try
            {
                // Apply the configured texture-cache size before the background
                // maintenance starts.
                TextureStore.Default.MaxBytes = TextureStore.GigabytesToBytes(
                    Brimeto.Valnotec.SolreLioToRevit.Data.Revit.Settings.RevitImportSettings.ReadTextureCacheLimitGb());
            }
            catch (Exception ex)
            {
                // When this fails, the store keeps whatever MaxBytes it already had, and
                // maintenance below still starts.
                Log.Warning("[TEXTURE-STORE] Could not apply the saved size limit: " + ex.Message);
            }

            // Starts whether or not the saved limit above could be applied.
            TextureStore.StartMaintenanceInBackground(Utils.GetTempPath());

            InitializeTheme(application);

            AssetPreloader.RegisterIdlingHandler(application);

            // The external requests and the login flow are registered before the panels and ribbon
            // that come after them.
            ConnectTrbImportExternalRequest.Register();
            ConnectTrbPublishExternalRequest.Register();
            WarehouseMaterialImportExternalRequest.Register();
            LoginFlow.Register();

            try
            {
                // Each panel registration has its own try block, so if one panel fails, the other
                // panel and the ribbon are still created.
                ConnectPanelController.Register(application);
            }
            catch (Exception ex)
            {
                Log.Error("ConnectPanelController.Register failed.", ex);
            }

            try
            {
                ValnoTecPanelController.RegisterPanel(application);
            }
            catch (Exception ex)
            {
                Log.Error("ValnoTecPanelController.RegisterPane failed.", ex);
            }

            _ribbon = new ValnoTecRibbon();
            // This value becomes the return value of OnStartup, so only the ribbon decides whether
            // Revit sees the startup as succeeded. Panel failures above are only logged.
            var result = _ribbon.Create(application);

            if (result == Result.Succeeded)
            {
                Log.Info("Startup complete.");
            }
            else
            {
                Log.Warning($"Startup incomplete: ribbon.Create() returned {result}");
            }

            // Runs even when the ribbon returned a non-success result.
            TryReportSessionStarted(application);

            return result;
        }

        // Applies the Revit UI language to the plugin's own strings. Never
        // rethrows: the plugin starts regardless.
        private static void InitializeUiCulture(UIControlledApplication application)
        {
            try
            {
                var revitLanguage = application.ControlledApplication.Language.ToString();
                var resolution = UiLanguageResolver.Resolve(revitLanguage);
                UiCulture.Initialize(resolution, System.Globalization.CultureInfo.CurrentCulture);

                // A missing translation file only logs a warning. UiCulture.Language stays as
                // resolved, and the text states that the UI falls back to English.
                if (!UiStrings.IsTranslationAvailable(UiCulture.Language))
                {
                    Log.Warning(
                        $"[UiCulture] Translation '{CultureLabel(UiCulture.Language)}' not found next to " +
                        $"{typeof(UiStrings).Assembly.Location}; the UI falls back to English.");
                }

                var format = UiCulture.Format;
                // The cast gives null if the WPF default is not an XmlLanguage, and the log then
                // prints "(unknown)".
                var wpfDefault = FrameworkElement.LanguageProperty.DefaultMetadata.DefaultValue as System.Windows.Markup.XmlLanguage;
                Log.Info(
                    $"[UiCulture] revitLanguage={revitLanguage} source={resolution.Source} " +
                    $"ui={CultureLabel(UiCulture.Language)} format={CultureLabel(format)} " +
                    $"decimal='{format.NumberFormat.NumberDecimalSeparator}'" +
                    $" group='{format.NumberFormat.NumberGroupSeparator}'" +
                    $" thread.culture={CultureLabel(System.Globalization.CultureInfo.CurrentCulture)} " +
                    $"thread.uiCulture={CultureLabel(System.Globalization.CultureInfo.CurrentUICulture)} " +
                    $"os.uiCulture={CultureLabel(System.Globalization.CultureInfo.InstalledUICulture)} " +
                    $"wpf.defaultLanguage={wpfDefault?.IetfLanguageTag ?? "(unknown)"}");
            }
            catch (Exception ex)
            {
                Log.Error("[UiCulture] Initialization failed; the UI stays in English.", ex);
            }
        }

        /// <summary>
        /// The invariant culture has an empty Name, so it is labelled "(invariant)". Any other
        /// culture, for example "de-DE", is shown by its name.
        /// </summary>
        private static string CultureLabel(System.Globalization.CultureInfo culture)
            => culture.Name.Length == 0 ? "(invariant)" : culture.Name;

        private void InitializeTheme(UIControlledApplication application)
        {
            try
            {
                // The host reader is installed before Current is logged, so the logged theme is
                // read after the reader is in place.
                ThemeService.Instance.UseHostReader(RevitThemeReader.Read);
                Log.Info($"[THEME] Started in {ThemeService.Instance.Current}");

                application.ThemeChanged += OnRevitThemeChanged;

                // The handler itself is unsubscribed after the first firing, so
                // its own reference to the controlled application is cleared there too.
                _controlledApplication = application.ControlledApplication;
                // The theme is read a second time once Revit finishes initializing, in case it was
                // not yet final during OnStartup.
                _controlledApplication.ApplicationInitialized += OnApplicationInitialized;
            }
            catch (Exception ex)
            {
                Log.Warning(
                    $"[THEME] Initialization failed; the theme is not followed " +
                    $"({ex.GetType().Name}: {ex.Message}).");
            }
        }

        private void OnRevitThemeChanged(object sender, Autodesk.Revit.UI.Events.ThemeChangedEventArgs e)
        {
            try
            {
                // Exceptions are logged as warnings and never thrown back into Revit's event
                // dispatch.
                ThemeService.Instance.Refresh();
            }
            catch (Exception ex)
            {
                Log.Warning($"[THEME] Handling ThemeChanged failed ({ex.GetType().Name}: {ex.Message}).");
            }
        }

        private void OnApplicationInitialized(object sender, ApplicationInitializedEventArgs e)
        {
            try
            {
                // Works on a local copy because the field is cleared right after. If OnShutdown
                // has already nulled it, the handler only refreshes the theme.
                var controlled = _controlledApplication;
                if (controlled != null)
                {
                    controlled.ApplicationInitialized -= OnApplicationInitialized;
                    _controlledApplication = null;
                }

                // The refresh runs whether or not the unsubscribe above happened.
                ThemeService.Instance.Refresh();
            }
            catch (Exception ex)
            {
                Log.Warning(
                    $"[THEME] Re-reading the theme after Revit initialized failed " +
                    $"({ex.GetType().Name}: {ex.Message}).");
            }
        }

        private static void TryReportSessionStarted(UIControlledApplication application)
        {
            try
            {
                // GetRequiredService throws if AnalyticsEnrichment is missing, and the empty catch
                // absorbs that. A missing IAnalyticsService is skipped through the
                // null-conditional call.
                var authSp = ServiceContainer.AuthenticationServiceProvider();
                authSp.GetRequiredService<AnalyticsEnrichment>().SetRevitVersion(application.ControlledApplication.VersionNumber);
                authSp.GetService<IAnalyticsService>()?.TrackSessionStarted();
            }
            catch (Exception)
            {
                // Session reporting is best-effort.
            }
        }

        public Result OnShutdown(UIControlledApplication application)
        {
            // Covers the case where the one-shot idle handler never fired during this session.
            AssetPreloader.UnregisterIdlingHandler(application);

            // A failure to unsubscribe from an event must not abort the rest
            // of shutdown.
            try
            {
                application.ThemeChanged -= OnRevitThemeChanged;
            }
            catch (Exception ex)
            {
                Log.Warning(
                    $"[THEME] Unsubscribing from ThemeChanged failed " +
                    $"({ex.GetType().Name}: {ex.Message}).");
            }

            try
            {
                // The handler may already have removed itself when it fired. The removal is
                // attempted again anyway, inside its own try block.
                application.ControlledApplication.ApplicationInitialized -= OnApplicationInitialized;
            }
            catch (Exception ex)
            {
                Log.Warning(
                    $"[THEME] Unsubscribing from ApplicationInitialized failed " +
                    $"({ex.GetType().Name}: {ex.Message}).");
            }

            // Cleared even if the unsubscribe above threw, so the field cannot hold the
            // application after shutdown.
            _controlledApplication = null;

            try
            {
                // The field is swapped to null before Dispose, so it is already empty even if
                // Dispose throws.
                var ribbonToDispose = _ribbon;
                _ribbon = null;
                ribbonToDispose?.Dispose();
            }
            catch (Exception ex)
            {
                Log.Warning($"Disposing the ValnoTec ribbon failed ({ex.GetType().Name}: {ex.Message}).");
            }

            // The panels are shut down first, then the external requests and the login flow. The
            // authentication service is disposed last, after everything that could use it.
            ValnoTecPanelController.Shutdown(application);
            ConnectPanelController.Shutdown(application);
            ConnectTrbImportExternalRequest.Shutdown();
            ConnectTrbPublishExternalRequest.Shutdown();
            WarehouseMaterialImportExternalRequest.Shutdown();
            LoginFlow.Shutdown();
            ServiceContainer.DisposeAuthenticationService();

            Log.Info("*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*");
            Log.Info($"* Plugin shutdown complete");
            Log.Info("*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*");


            // Returns Succeeded even when earlier steps only logged warnings.
            return Result.Succeeded;
        }
    }
}
