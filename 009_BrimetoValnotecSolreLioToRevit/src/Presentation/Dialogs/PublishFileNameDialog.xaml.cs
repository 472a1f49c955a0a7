using System.Windows;
using Brimeto.Valnotec.SolreLioToRevit.Presentation.Localization;
using Brimeto.Valnotec.SolreLioToRevit.Presentation.Theme;

namespace Brimeto.Valnotec.SolreLioToRevit.Presentation.Dialogs;

/// <summary>
/// Modal dialog asking for the name under which a model is published to Trimble Connect.
/// </summary>
public partial class PublishFileNameDialog : Window
{
    public PublishFileNameDialog(string defaultFileName)
    {
        WpfCulture.Apply(this);
        InitializeComponent();
        WpfTheme.Apply(this);
        // A null default name becomes an empty box rather than failing.
        FileNameTextBox.Text = defaultFileName ?? string.Empty;
    }

    /// <summary>The file name the user confirmed, without surrounding whitespace.</summary>
    public string TrimmedFileName => FileNameTextBox.Text.Trim();

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        // Selecting all on load lets typing replace the suggested name at once.
        FileNameTextBox.Focus();
        FileNameTextBox.SelectAll();
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // Setting DialogResult closes the modal dialog and is what ShowDialog returns.
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}
