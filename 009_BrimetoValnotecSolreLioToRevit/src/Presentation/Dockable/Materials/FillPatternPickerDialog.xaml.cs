using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using Brimeto.Valnotec.SolreLioToRevit.Presentation.Localization;
using Brimeto.Valnotec.SolreLioToRevit.Presentation.Theme;

namespace Brimeto.Valnotec.SolreLioToRevit.Presentation.Dockable.Materials;

/// <summary>
/// Modal picker listing Revit fill patterns (or drafting patterns).
/// </summary>
public partial class FillPatternPickerDialog : Window
{
    public FillPatternPickerViewModel ViewModel { get; }

    public FillPatternModel? SelectedPattern => ViewModel.SelectedPattern;
    public bool ClearedPattern => ViewModel.ClearedPattern;

    public FillPatternPickerDialog()
    {
        WpfCulture.Apply(this);

        InitializeComponent();

        WpfTheme.Apply(this);

        ViewModel = new FillPatternPickerViewModel();
        // Setting DialogResult on a window opened with ShowDialog closes it and becomes the return
        // value.
        ViewModel.CloseAction = result =>
        {
            DialogResult = result;
        };

        DataContext = ViewModel;
    }

    /// <summary>
    /// Populates the list with the given patterns. Called right after
    /// constructing this dialog and before <c>ShowDialog()</c>.
    /// </summary>
    public void LoadPatterns(IReadOnlyList<FillPatternModel> patterns) =>
        ViewModel.LoadPatterns(patterns);

    private void PatternList_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Goes through OkCommand so a double-click follows the same CanExecute rule as the OK
        // button.
        if (ViewModel.OkCommand.CanExecute(null))
            ViewModel.OkCommand.Execute(null);
    }
}
