/*
 * Code-behind for the entity info section that turns control events into calls on the view model
 * held in DataContext. Each editing event first checks SuppressEntityApply, so values pushed into
 * the controls in code are not sent back. It then marks EntityDirty and runs ApplyEditsCommand.
 * The family/type picker is a popup: opening it clears and refetches the list, typing filters it
 * through the view model, and picking an item closes the popup and applies the change directly.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Brimeto.Valnotec.SolreLioToRevit.Presentation.Mvvm;

namespace Brimeto.Valnotec.SolreLioToRevit.Presentation.Dockable.EntityInfo;

public partial class EntityInfoSectionView : ValnoTecPanelSectionUserControl
{
  /// <summary>
  /// This is a hard cast, so a DataContext of any other type throws here.
  /// </summary>
  private EntityInfoViewModel VM => (EntityInfoViewModel)DataContext;

  public override Expander Expander => EntityExpander;

  public EntityInfoSectionView()
  {
    InitializeComponent();
  }

  /// <summary>
  /// Guards against apply events fired while values are being pushed
  /// into this section.
  /// </summary>
  public bool SuppressEntityApply { get; set; }

  /// <summary>
  /// Whether the visible values still need to reach the model.
  /// </summary>
  public bool EntityDirty { get; set; }

  // ── Apply event handlers ────────────────────────────────────────────────────

  private void PhaseComboBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
  {
    if (SuppressEntityApply) return;
    EntityDirty = true;
    VM.ApplyEditsCommand?.Execute(null);
  }

  private void CategoryComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
  {
    if (SuppressEntityApply) return;
    EntityDirty = true;
    VM.ApplyEditsCommand?.Execute(null);
  }

  private void FamilyTextBox_LostFocus(object sender, RoutedEventArgs e)
  {
    if (SuppressEntityApply) return;
    EntityDirty = true;
    VM.ApplyEditsCommand?.Execute(null);
  }

  private void TypeTextBox_LostFocus(object sender, RoutedEventArgs e)
  {
    if (SuppressEntityApply) return;
    EntityDirty = true;
    VM.ApplyEditsCommand?.Execute(null);
  }

  private void LevelComboBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
  {
    if (SuppressEntityApply) return;
    EntityDirty = true;
    VM.ApplyEditsCommand?.Execute(null);
  }

  private void LengthParamControl_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
  {
    // Only a mouse-up on a slider thumb or a repeat button applies the edit. Other mouse-ups
    // inside the length control are ignored.
    if (!SuppressEntityApply && e.OriginalSource is System.Windows.Controls.Primitives.Thumb or System.Windows.Controls.Primitives.RepeatButton)
    {
      EntityDirty = true;
      VM.ApplyEditsCommand?.Execute(null);
    }
  }

  private void LengthParamControl_PreviewKeyDown(object sender, KeyEventArgs e)
  {
    // Enter only pushes the text box value into its binding and marks the key handled. No apply
    // command runs here.
    if (SuppressEntityApply || e.Key != Key.Enter || e.OriginalSource is not TextBox tb) return;
    EntityDirty = true;
    tb.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
    e.Handled = true;
  }

  private void FamilyTypeDropdownButton_Click(object sender, RoutedEventArgs e)
  {
    FamilyTypePopup.PlacementTarget = TypeFieldBorder;
    // Clearing the selection first lets the user pick the same entry again and still raise
    // SelectionChanged. The null selection fails the type check in
    // FamilyTypeListBox_SelectionChanged, so clearing applies nothing.
    FamilyTypeListBox.SelectedItem = null;
    FamilyTypeSearchBox.Text = "";
    VM.RequestFamilyTypesFetch();
    FamilyTypePopup.IsOpen = true;
    // Focus is queued at input priority so that it is set after the popup has opened.
    FamilyTypeSearchBox.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, () => FamilyTypeSearchBox.Focus());
  }

  private void FamilyTypeSearchBox_TextChanged(object sender, TextChangedEventArgs e)
  {
    // Each keystroke updates the filter text on the view model.
    VM.FamilyTypeSearchText = FamilyTypeSearchBox.Text;
  }

  private void FamilyTypeListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
  {
    if (FamilyTypeListBox.SelectedItem is not FamilyTypeItemViewModel item) return;
    FamilyTypePopup.IsOpen = false;
    VM.ApplyFamilyTypeChange(item.SymbolId, item.FamilyName, item.TypeName);
  }

  private void EntityTextBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
  {
    if (SuppressEntityApply || e.Key != System.Windows.Input.Key.Enter) return;
    // The text is pushed into its binding first, so the command sees what was just typed.
    if (sender is TextBox tb)
      tb.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
    EntityDirty = true;
    VM.ApplyEditsCommand?.Execute(null);
    e.Handled = true;
  }

  private void EntityPropertiesPanel_MouseLeave(object sender, MouseEventArgs e)
  {
    if (SuppressEntityApply) return;
    // Keep the popup usable while the pointer travels outside the panel.
    if (FamilyTypePopup.IsOpen) return;
    // Commit the focused text box before applying.
    if (System.Windows.Input.Keyboard.FocusedElement is TextBox focusedTextBox)
      focusedTextBox.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
    EntityDirty = false;
    VM.ApplyEditsCommand?.Execute(null);
  }
}
