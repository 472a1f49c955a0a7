using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Microsoft.Extensions.DependencyInjection;
using Brimeto.Valnotec.SolreLioToRevit.Domain;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Analytics;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Authentication;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Localization;
using Brimeto.Valnotec.SolreLioToRevit.Presentation.ExternalEvenetHandler;
using Brimeto.Valnotec.SolreLioToRevit.Infrastructure.DependencyInjection;

namespace Brimeto.Valnotec.SolreLioToRevit.Presentation.Commands;

[Transaction(TransactionMode.Manual)]
public class LoginFileCommand : IExternalCommand
{
    public Result Execute(
        ExternalCommandData commandData,
        ref string message,
        ElementSet elements)
    {
        // The login flow surfaces its results as Revit task dialogs, which need the UI thread.
        LoginFlow.Register();
        // The task is not awaited, so the command returns at once and Revit stays responsive while
        // the browser sign-in runs.
        LoginFlow.RunAsync();
        return Result.Succeeded;
    }
}

/// <summary>
/// Runs one sign-in or sign-out and reports the outcome, on a background thread.
/// </summary>
internal static class LoginFlow
{
    /// <summary>Marshals dialogs onto Revit's UI thread.</summary>
    private static UiHandler? _uiHandler;

    /// <summary>
    /// Creates the handler if it does not exist yet. Without it the login flow still runs,
    /// but its result dialogs are not shown.
    /// </summary>
    public static void Register() => _uiHandler ??= new UiHandler();

    /// <summary>Releases the handler.</summary>
    public static void Shutdown()
    {
        // After this, a later Register creates a fresh handler; a flow already running keeps the
        // reference it captured.
        _uiHandler?.Dispose();
        _uiHandler = null;
    }

    /// <summary>
    /// Fire-and-forget entry point for the sign-in or sign-out button.
    ///
    /// Result dialogs are marshalled back to Revit's UI thread through UiHandler.
    /// </summary>
    public static Task RunAsync()
    {
        // Services are resolved on the calling thread, so a missing login service throws here,
        // inside the command, not on the background task.
        var serviceProvider = ServiceContainer.AuthenticationServiceProvider();
        var loginService = serviceProvider.GetRequiredService<ILoginService>();
        var analytics = serviceProvider.GetService<IAnalyticsService>();
        // Captured once so a concurrent Shutdown cannot null the handler mid-flow; the flow then
        // still uses the disposed one.
        var uiHandler = _uiHandler;
        if (uiHandler is null)
        {
            Log.Warning("The login flow was started before it was registered; its result dialogs will not be shown.");
        }

        return Task.Run(async () =>
        {
            Action? dialogAction = null;

            try
            {
                Log.Info($"authentication process, current state: {loginService.IsLoggedIn}");

                // The current state decides the action: logged out signs in, logged in signs out,
                // so each button press toggles.
                if (!loginService.IsLoggedIn)
                {
                    analytics?.TrackLoginInitiated();

                    var result = await loginService.LoginAsync();

                    // Each outcome maps to a deferred dialog rather than showing it here, because
                    // TaskDialog must run on Revit's UI thread, not this pool thread.
                    dialogAction = result switch
                    {
                        LoginResult.Success => () => TaskDialog.Show(
                            UiStrings.LoginSuccessTitle,
                            UiStrings.LoginSuccess),

                        LoginResult.NoLicense => () => TaskDialog.Show(
                            UiStrings.LoginLicenseRequiredTitle,
                            UiStrings.LoginNoLicense),

                        LoginResult.NetworkError => () => TaskDialog.Show(
                            UiStrings.LoginConnectionProblemTitle,
                            UiStrings.LoginNetworkError),

                        // The user closed the browser; nothing went wrong, so no dialog.
                        LoginResult.Cancelled => null,

                        _ => () => TaskDialog.Show(
                            UiStrings.LoginFailedTitle,
                            UiStrings.LoginFailedGeneric)
                    };
                }
                else
                {
                    analytics?.TrackLogoutInitiated();

                    // False means the sign-out did not complete, and the user is told so rather
                    // than seeing nothing.
                    if (await loginService.LogoutAsync())
                    {
                        dialogAction = () => TaskDialog.Show(
                            UiStrings.LoginLogoutSuccessTitle,
                            UiStrings.LoginLogoutSuccess);
                    }
                    else
                    {
                        dialogAction = () => TaskDialog.Show(
                            UiStrings.LoginLogoutFailedTitle,
                            UiStrings.LoginLogoutFailed);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception from either path, including analytics calls, ends here and is
                // shown as a generic authentication error.
                Log.Error("Authentication failed", ex);
                // Sign-in did not complete — tell the user instead of failing silently.
                dialogAction = () => TaskDialog.Show(
                    UiStrings.LoginAuthErrorTitle,
                    UiStrings.LoginAuthError);
            }
            finally
            {
                // Runs after success and failure alike; a null action (a cancelled sign-in) shows
                // nothing.
                if (dialogAction != null)
                {
                    // Without a registered handler the dialog is silently dropped; the warning
                    // logged earlier is the only trace.
                    uiHandler?.Invoke(dialogAction);
                }
            }
        });
    }
}
