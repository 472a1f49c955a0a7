using System;
using System.Linq;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB.Visual;
using Brimeto.Valnotec.SolreLioToRevit.Domain;

namespace Brimeto.Valnotec.SolreLioToRevit.Presentation
{
    /// <summary>
    /// Pre-loads Revit appearance assets once, during idle time.
    /// </summary>
    public static class AssetPreloader
    {
        /// <summary>
        /// Registers for Idling event to start asset pre-loading.
        /// </summary>
        public static void RegisterIdlingHandler(UIControlledApplication application)
        {
            application.Idling += OnIdling;
            Log.Info("AssetPreloader: Registered for Idling event");
        }

        /// <summary>
        /// Unregisters from Idling event.
        /// </summary>
        public static void UnregisterIdlingHandler(UIControlledApplication application)
        {
            application.Idling -= OnIdling;
            Log.Info("AssetPreloader: Unregistered from Idling event");
        }

        /// <summary>
        /// Handles Idling event to pre-load assets.
        /// </summary>
        private static void OnIdling(object sender, Autodesk.Revit.UI.Events.IdlingEventArgs e)
        {
            // Unsubscribe immediately to ensure it only runs once
            // The sender argument 'sender' is the UIApplication
            if (sender is UIApplication uiApp)
            {
                // The handler is removed before any work, so a failure cannot make it run on later
                // idle events. If the sender is not a UIApplication, the handler stays subscribed
                // until OnShutdown.
                uiApp.Idling -= OnIdling;

                try
                {
                    Log.Info("AssetPreloader: Starting asset pre-loading during idle...");

                    // Pre-load generic appearance assets
                    var assets = uiApp.Application.GetAssets(AssetType.Appearance);
                    // The lookup result is discarded; only the side effect of fetching the assets
                    // matters. If no asset is named "Generic", that is not an error.
                    _ = assets.FirstOrDefault(a => a.Name == "Generic");

                    Log.Info("AssetPreloader: Pre-loading complete.");
                }
                catch (Exception ex)
                {
                    // The handler is already unsubscribed, so the pre-load is not retried.
                    Log.Error("AssetPreloader: Error during pre-loading; it is not retried in this session", ex);
                }
            }
        }
    }
}
