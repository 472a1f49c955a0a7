/*
 * Dialog that hosts the outliner filter view model. It applies the culture, builds the XAML,
 * applies the theme, then creates the view model from the given state and items and binds it. OK
 * closes the window with a true dialog result.
 */
using System.Collections.Generic;
using System.Windows;
using Brimeto.Valnotec.SolreLioToRevit.Presentation.Localization;
using Brimeto.Valnotec.SolreLioToRevit.Presentation.Theme;

namespace Brimeto.Valnotec.SolreLioToRevit.Presentation.Dockable.Outliner;

public partial class OutlinerFilterWindow : Window
{
    // Exposed so the opener can read the applied state after the dialog closes.
    public OutlinerFilterViewModel ViewModel { get; }
    /// <summary>
    /// Built anew from the rows' UserIntent on every read, so reading it after close gives the
    /// state the dialog closed with.
    /// </summary>
    public OutlinerFilterState FilterState => ViewModel.GetCurrentState();

    public OutlinerFilterWindow(OutlinerFilterState currentState, IReadOnlyList<OutlinerItemModel>? flatItems = null)
    {
        WpfCulture.Apply(this);
        InitializeComponent();
        WpfTheme.Apply(this);

        ViewModel = new OutlinerFilterViewModel(currentState, flatItems);
        ViewModel.CloseAction = result =>
        {
            DialogResult = result;
            Close();
        };
        // Reuses OutlinerSectionView's input prompt.
        ViewModel.RequestInputFunc = OutlinerSectionView.ShowInputDialog;
        DataContext = ViewModel;
    }
}
