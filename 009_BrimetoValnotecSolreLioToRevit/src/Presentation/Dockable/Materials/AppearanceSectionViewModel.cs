/*
 * Presents one appearance section of a material as rows of property editors and keeps the
 * section's enabled state in step with the row values. ApplyValues loads incoming values, reusing
 * existing rows by position and adding new ones, then derives Enabled from a checkbox property or
 * from the row contents. When the section has no real enabled property, toggling Enabled snapshots
 * the nonzero values of rows that are zeroed while disabled, and restores them on re-enable.
 * BuildEdits turns the rows into edits and writes zero for those rows while the section is
 * disabled. Setting Enabled to a new value calls the live-change callback, while ApplyValues
 * updates it without calling it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Materials;
using Brimeto.Valnotec.SolreLioToRevit.Presentation.Mvvm;

namespace Brimeto.Valnotec.SolreLioToRevit.Presentation.Dockable.Materials;

public sealed class AppearanceSectionViewModel : ViewModelBase
{
    private readonly Action _onLiveChange;
    private readonly string? _enabledPropertyName;
    /// <summary>
    /// Values are stored already multiplied by DisplayScale (row display units), keyed by Revit
    /// property name. ApplyValues fills them from incoming values and SnapshotNonzeroRows fills
    /// them from the rows.
    /// </summary>
    private readonly Dictionary<string, double> _lastNonzeroByProperty = new();
    /// <summary>
    /// Set when the user enabled the section but no zeroed-when-disabled row had a value to
    /// restore. It keeps Enabled true on reload until such a row gets a value above 0.001.
    /// </summary>
    private bool _userEnabledWithNoStoredValue;
    private bool _enabled;

    public AppearanceSectionViewModel(SchemaSectionDefinition definition, Action onLiveChange)
    {
        Section = definition.Section;
        Header = definition.Header;
        ShowEnabledCheckbox = definition.ShowEnabledCheckbox;
        _enabledPropertyName = definition.EnabledPropertyName;
        _onLiveChange = onLiveChange;

        // Default Enabled = true for sections without a checkbox (row controls their own state).
        if (!ShowEnabledCheckbox)
            _enabled = true;
    }

    public AppearanceSection Section { get; }
    public string Header { get; }
    public bool ShowEnabledCheckbox { get; }
    public ObservableCollection<AppearancePropertyRowViewModel> Rows { get; } = new();

    public bool HasRealEnabledProperty => _enabledPropertyName is not null;

    public bool Enabled
    {
        get => _enabled;
        set
        {
            // SetProperty returns false when the value is unchanged, so assigning the same value
            // neither snapshots nor fires the callback.
            if (!SetProperty(ref _enabled, value)) return;
            // With a real enabled property, the Boolean edit from BuildEdits carries the state, so
            // row values are left untouched.
            if (!HasRealEnabledProperty)
            {
                if (value)
                    RestoreZeroedRows();
                else
                    SnapshotNonzeroRows();
            }
            _onLiveChange();
        }
    }

    public void ApplyValues(IReadOnlyList<AppearancePropertyValue> values, bool isNewMaterial = false)
    {
        if (isNewMaterial)
        {
            _lastNonzeroByProperty.Clear();
            _userEnabledWithNoStoredValue = false;
        }

        var dataRows = new List<AppearancePropertyValue>();
        bool? checkboxState = null;

        foreach (var value in values)
        {
            // A negative Order marks the section's checkbox property, which never becomes a row.
            if (value.Descriptor.Order < 0)
            {
                // Checkbox property — treat as the section's Enabled flag.
                checkboxState = value.BoolValue;
                continue;
            }

            dataRows.Add(value);
            // Values are remembered only while enabled or for a new material, so zeros loaded into
            // a disabled section do not overwrite remembered values.
            if (value.Descriptor.ZeroedWhenSectionDisabled && (isNewMaterial || _enabled))
            {
                if (value.NumberValue is { } numericValue && numericValue > 0.001)
                    _lastNonzeroByProperty[value.Descriptor.RevitPropertyName] = numericValue * value.Descriptor.DisplayScale;
            }
        }

        // Rows are matched by position. For example, 3 existing rows and 4 data rows update rows 0
        // to 2 and add row 3, and any surplus existing rows are kept.
        for (var i = 0; i < dataRows.Count; i++)
        {
            if (i < Rows.Count)
                Rows[i].ApplyValue(dataRows[i]);
            else
                Rows.Add(new AppearancePropertyRowViewModel(dataRows[i].Descriptor, dataRows[i], _onLiveChange));
        }

        if (!ShowEnabledCheckbox) return;

        if (_userEnabledWithNoStoredValue && Rows.Any(r => r.Descriptor.ZeroedWhenSectionDisabled && r.DoubleValue > 0.001))
            _userEnabledWithNoStoredValue = false;

        // The ?? operator binds looser than ||, so a checkbox value wins outright. Otherwise the
        // section is enabled if the user flag is set, any zeroed row exceeds 0.001, or any texture
        // row has an image path.
        bool effective = checkboxState ?? _userEnabledWithNoStoredValue ||
            Rows.Any(r => r.Descriptor.ZeroedWhenSectionDisabled && r.DoubleValue > 0.001) ||
            Rows.Any(r => r.Descriptor.Kind == AppearancePropertyKind.Texture && !string.IsNullOrEmpty(r.TextureImagePath));

        if (_enabled != effective)
        {
            _enabled = effective;
            OnPropertyChanged(nameof(Enabled));
        }
    }

    public IEnumerable<AppearancePropertyEdit> BuildEdits()
    {
        foreach (var row in Rows)
        {
            // Texture rows produce no edit here.
            if (row.Descriptor.Kind == AppearancePropertyKind.Texture) continue;
            yield return row.Descriptor.ZeroedWhenSectionDisabled && !Enabled
                ? new AppearancePropertyEdit(row.Descriptor.RevitPropertyName, row.Descriptor.Kind, DoubleValue: 0d)
                : row.ToEdit();
        }

        if (_enabledPropertyName is not null)
            yield return new AppearancePropertyEdit(_enabledPropertyName, AppearancePropertyKind.Boolean, BoolValue: Enabled);
    }

    private void RestoreZeroedRows()
    {
        var hasZeroedRow = false;
        var anyValueAfterRestore = false;

        foreach (var row in Rows)
        {
            if (!row.Descriptor.ZeroedWhenSectionDisabled) continue;
            hasZeroedRow = true;
            if (_lastNonzeroByProperty.TryGetValue(row.Descriptor.RevitPropertyName, out var remembered))
            {
                row.RestoreDoubleSilently(remembered);
                anyValueAfterRestore = true;
            }
            else if (row.DoubleValue > 0.001)
            {
                anyValueAfterRestore = true;
            }
        }

        // Example: one zeroed row at 0 with no remembered value gives hasZeroedRow true and
        // anyValueAfterRestore false, so the flag is set.
        _userEnabledWithNoStoredValue = hasZeroedRow && !anyValueAfterRestore;
    }

    private void SnapshotNonzeroRows()
    {
        foreach (var row in Rows)
        {
            if (!row.Descriptor.ZeroedWhenSectionDisabled) continue;
            if (row.DoubleValue <= 0.001) continue;
            _lastNonzeroByProperty[row.Descriptor.RevitPropertyName] = row.DoubleValue;
        }
        _userEnabledWithNoStoredValue = false;
    }
}
