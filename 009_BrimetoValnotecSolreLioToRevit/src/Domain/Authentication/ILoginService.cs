/*
 * Contract for asynchronous login and logout, exposing the current state and a change event
 * carrying a bool.
 */
using System;
using System.Threading.Tasks;

namespace Brimeto.Valnotec.SolreLioToRevit.Domain.Authentication;

public interface ILoginService
{
  bool IsLoggedIn { get; }

  event EventHandler<bool> OnLoginChanged;

  Task<LoginResult> LoginAsync();

  Task<bool> LogoutAsync();
}
