/*
 * Exposes the current UI theme and raises ThemeChanged with the theme value.
 */
using System;

namespace Brimeto.Valnotec.SolreLioToRevit.Domain.Theme;

public interface IThemeService
{
  UiTheme Current { get; }

  event EventHandler<UiTheme> ThemeChanged;
}
