/*
 * Code-behind for the outliner panel section. While the view is loaded, it subscribes to the view
 * model's dialog-request events and property changes, shows the requested input or file dialog,
 * and passes the chosen text back through the view model's callback. It also remembers the tree's
 * vertical scroll offset and, when the view model replaces Nodes, restores that offset on a
 * background dispatcher pass. The remaining handlers forward tree selection, F2 rename, filter
 * dialog results and search-box state to the view model.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Localization;
using Brimeto.Valnotec.SolreLioToRevit.Presentation.Localization;
using Microsoft.Win32;

namespace Brimeto.Valnotec.SolreLioToRevit.Presentation.Dockable.Outliner
{
    public partial class OutlinerSectionView : ValnoTecPanelSectionUserControl
    {
        /// <summary>
        /// The view model whose events are currently subscribed, or null when none is wired.
        /// OnLoaded and DetachViewModel use this to decide whether to act.
        /// </summary>
        private OutlinerViewModel? _wiredVm;
        /// <summary>
        /// The tree's inner ScrollViewer. It is captured from the first ScrollChanged event whose
        /// source is templated by OutlinerTree, so it stays null until the tree has raised one.
        /// </summary>
        private ScrollViewer? _treeScroller;
        private double _treeVerticalOffset;
        /// <summary>
        /// True while a restore is queued, so scroll events raised by the restore itself do not
        /// overwrite the saved offset.
        /// </summary>
        private bool _restoringTreeScroll;

        private OutlinerViewModel VM => (OutlinerViewModel)DataContext;

        public override Expander Expander => OutlinerExpander;

        public OutlinerSectionView()
        {
            InitializeComponent();
            DataContextChanged += OnDataContextChanged;
            Unloaded += OnUnloaded;
            Loaded += OnLoaded;
        }

        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Detaching first prevents the old view model from keeping handlers on this view.
            // AttachViewModel leaves nothing wired when the new context is not an
            // OutlinerViewModel.
            DetachViewModel();
            AttachViewModel(e.NewValue);
        }

        private void OnUnloaded(object sender, RoutedEventArgs e) => DetachViewModel();

        // Unloaded detached the view model; shown again with the same DataContext, it is wired again.
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            if (_wiredVm == null)
                AttachViewModel(DataContext);
        }

        private void AttachViewModel(object dataContext)
        {
            _wiredVm = dataContext as OutlinerViewModel;
            if (_wiredVm == null)
                return;

            _wiredVm.InputDialogRequested += OnViewModelInputDialogRequested;
            _wiredVm.FileDialogRequested += OnViewModelFileDialogRequested;
            _wiredVm.PropertyChanged += OnViewModelPropertyChanged;
        }

        private void DetachViewModel()
        {
            if (_wiredVm == null)
                return;
            _wiredVm.InputDialogRequested -= OnViewModelInputDialogRequested;
            _wiredVm.FileDialogRequested -= OnViewModelFileDialogRequested;
            _wiredVm.PropertyChanged -= OnViewModelPropertyChanged;
            _wiredVm = null;
        }

        private void OutlinerTree_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            if (_treeScroller == null
                && e.OriginalSource is ScrollViewer sv
                && sv.TemplatedParent == OutlinerTree)
            {
                _treeScroller = sv;
            }

            if (_restoringTreeScroll)
                return;
            // A change in extent height means the content grew or shrank, for example during a
            // Nodes rebuild, rather than the user scrolling. Skipping it keeps the earlier offset
            // for RestoreTreeScroll.
            if (e.ExtentHeightChange != 0)
                return;

            _treeVerticalOffset = e.VerticalOffset;
        }

        private void OnViewModelPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(OutlinerViewModel.Nodes))
                return;
            RestoreTreeScroll();
        }

        private void RestoreTreeScroll()
        {
            // Nothing is restored before the scroller has been captured, or when the saved offset
            // is at the top.
            if (_treeScroller == null || _treeVerticalOffset <= 0)
                return;
            // The offset is copied now, so the queued action restores the value saved when Nodes
            // changed.
            var target = _treeVerticalOffset;
            _restoringTreeScroll = true;
            // Background priority lets the rebuilt tree lay out before scrolling, so the extent
            // can reach the target. The finally block clears the flag even if
            // ScrollToVerticalOffset throws.
            Dispatcher.BeginInvoke(
                System.Windows.Threading.DispatcherPriority.Background,
                new Action(() =>
                {
                    try
                    {
                        _treeScroller.ScrollToVerticalOffset(target);
                    }
                    finally
                    {
                        _restoringTreeScroll = false;
                    }
                }));
        }

        private void OnViewModelInputDialogRequested(string prompt, string title, string defaultText,
            Action<string> callback)
        {
            var result = ShowInputDialog(prompt, title, defaultText);
            // A null result means the dialog was cancelled, so the callback is not called.
            if (result != null)
                callback(result);
        }

        private void OnViewModelFileDialogRequested(string title, string filter, string fileName, bool isSave,
            Action<string> callback)
        {
            Microsoft.Win32.FileDialog dialog;
            // Only the save dialog gets a suggested file name; for open, fileName is ignored.
            if (isSave)
            {
                var sfd = new Microsoft.Win32.SaveFileDialog
                {
                    Title = title,
                    Filter = filter,
                    FileName = fileName,
                };
                dialog = sfd;
            }
            else
            {
                var ofd = new Microsoft.Win32.OpenFileDialog
                {
                    Title = title,
                    Filter = filter,
                };
                dialog = ofd;
            }

            // The callback receives the chosen path only when the host reports the dialog as
            // accepted.
            if (HostPanel.ShowFileDialogWithOwner(dialog))
                callback(dialog.FileName);
        }

        /// <summary>
        /// Builds a small themed modal prompt in code. It returns the typed text on OK, and null on
        /// Cancel, Escape or closing the window. For example, with defaultText "Level 1" and OK
        /// pressed unedited, it returns "Level 1".
        /// </summary>
        public static string? ShowInputDialog(string prompt, string title, string defaultText = "")
        {
            var dialog = new Window
            {
                Title = title,
                Width = 300,
                Height = 150,
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                ResizeMode = ResizeMode.NoResize,
                ShowInTaskbar = false,
            };
            WpfCulture.Apply(dialog);
            Presentation.Theme.WpfTheme.Apply(dialog);
            dialog.SetResourceReference(Control.BackgroundProperty, "Theme.Surface.FFFFFF");
            dialog.SetResourceReference(Control.ForegroundProperty, "Theme.TextPrimary.000000");

            var panel = new StackPanel { Margin = new Thickness(12) };
            var promptLabel = new Label
            {
                Content = prompt,
                Padding = new Thickness(0),
            };
            promptLabel.SetResourceReference(Control.ForegroundProperty, "Theme.TextPrimary.000000");
            var input = new TextBox { Text = defaultText, Margin = new Thickness(0, 4, 0, 8) };
            var buttonRow = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
            };
            var okBtn = new Button { Content = UiStrings.CommonOK, Width = 72, Margin = new Thickness(0, 0, 6, 0), IsDefault = true };
            var cancelBtn = new Button { Content = UiStrings.CommonCancel, Width = 72, IsCancel = true };

            string? result = null;
            // Only OK stores the text. Cancel is the IsCancel button, so it closes with
            // DialogResult false and result stays null.
            okBtn.Click += (_, _) => { result = input.Text; dialog.DialogResult = true; };

            buttonRow.Children.Add(okBtn);
            buttonRow.Children.Add(cancelBtn);
            panel.Children.Add(promptLabel);
            panel.Children.Add(input);
            panel.Children.Add(buttonRow);
            dialog.Content = panel;

            return dialog.ShowDialog() == true ? result : null;
        }

        private void OutlinerFilterBtn_Click(object sender, RoutedEventArgs e)
        {
            // The filter window gets the current filter state and flat item list. Its edited state
            // is applied back only when ShowDialogWithOwner returns true.
            var win = new OutlinerFilterWindow(VM.BuildOutlinerFilterStateForDialog(), VM.FlatItemsForFilterDialog);
            if (HostPanel.ShowDialogWithOwner(win))
                VM.ApplyOutlinerFilterState(win.FilterState);
        }

        private void OutlinerSearchClear_Click(object sender, RoutedEventArgs e)
        {
            // Clearing raises TextChanged, which collapses the clear button through
            // SyncSearchClearButton.
            OutlinerSearchBox.Clear();
        }

        private static void SyncSearchClearButton(string text, UIElement? clearBtn)
        {
            if (clearBtn != null)
                clearBtn.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
        }

        private void OutlinerSearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            SyncSearchClearButton(OutlinerSearchBox.Text, OutlinerSearchClearBtn);
        }

        private void OutlinerTree_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.F2)
                return;
            // F2 is marked handled even when nothing is selected, so it never reaches other key
            // handlers.
            e.Handled = true;
            if (OutlinerTree.SelectedItem != null)
                VM.RenameCommand.Execute(OutlinerTree.SelectedItem);
        }

        private void OutlinerTree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            VM.SelectedOutlinerNode = e.NewValue;
        }

        private void OutlinerDisplayModeCombo_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            var combo = (ComboBox)sender;
            // The first press on a closed combo opens its drop-down and swallows the click. Once
            // it is open, presses pass through so an item can be picked.
            if (!combo.IsDropDownOpen)
            {
                combo.IsDropDownOpen = true;
                e.Handled = true;
            }
        }
    }
}
