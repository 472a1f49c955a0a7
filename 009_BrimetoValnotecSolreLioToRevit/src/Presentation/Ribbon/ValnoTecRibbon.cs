using Autodesk.Revit.UI;
using Microsoft.Extensions.DependencyInjection;
using Brimeto.Valnotec.SolreLioToRevit.Domain;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Authentication;
using Brimeto.Valnotec.SolreLioToRevit.Infrastructure.DependencyInjection;

namespace Brimeto.Valnotec.SolreLioToRevit.Presentation.Ribbon;

/// <summary>
/// Puts the add-in's ribbon (<see cref="RibbonLayout"/>) into Revit at startup and keeps the Login
/// button's label on the sign-in state until <see cref="Dispose"/>.
/// </summary>
internal sealed class ValnoTecRibbon : IDisposable
{
    private ILoginService? _loginService;
    private PushButton? _loginButton;

    public Result Create(UIControlledApplication application)
    {
        try
        {
            _loginService = TryGetLoginService();
            var buttons = RibbonLayout.AddButtons(application, _loginService?.IsLoggedIn ?? false);
            _loginButton = buttons.First(button => button.Name == RibbonLayout.LoginButtonName);
            RibbonIcons.SetBlank(buttons);

            if (_loginService != null)
            {
                _loginService.OnLoginChanged += OnLoginChanged;
            }
            return Result.Succeeded;
        }
        catch (Exception ex)
        {
            Log.Error("Creating the ValnoTec ribbon failed.", ex);
            return Result.Failed;
        }
    }

    private void OnLoginChanged(object? sender, bool isLoggedIn)
    {
        if (_loginButton != null)
        {
            _loginButton.ItemText = RibbonLayout.LoginLabel(isLoggedIn);
        }
    }

    /// <summary>Without a login service the button keeps the Login label; the ribbon is made all the same.</summary>
    private static ILoginService? TryGetLoginService()
    {
        try
        {
            return ServiceContainer.AuthenticationServiceProvider().GetService<ILoginService>();
        }
        catch (Exception ex)
        {
            Log.Error("The ribbon could not resolve the login service; the Login button does not follow the sign-in.", ex);
            return null;
        }
    }

    public void Dispose()
    {
        if (_loginService != null)
        {
            _loginService.OnLoginChanged -= OnLoginChanged;
        }
        _loginService = null;
        _loginButton = null;
    }
}
