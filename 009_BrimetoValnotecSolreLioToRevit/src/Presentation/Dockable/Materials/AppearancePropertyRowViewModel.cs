using Brimeto.Valnotec.SolreLioToRevit.Domain.Materials;

namespace Brimeto.Valnotec.SolreLioToRevit.Presentation.Dockable.Materials;

using System;
using System.Collections.Generic;
using System.Linq;
using AppearanceEdit = Brimeto.Valnotec.SolreLioToRevit.Domain.Materials.AppearancePropertyEdit;
using AppearanceKind = Brimeto.Valnotec.SolreLioToRevit.Domain.Materials.AppearancePropertyKind;
using System.Windows.Media;


/// <summary>
/// View model for one 3dsMax Parameters rollout row. The same view model is used across every
/// schema — only <see cref="Kind"/> decides which editor the row renders, and the
/// <see cref="AppearancePropertyTemplateSelector"/> looks up a pre-defined template by that kind name.
///
/// Edits raise <see cref="AppearancePropertyRowViewModel.PropertyChanged"/> via the backing
/// field setters and notify the main panel through `onLiveChange` so the Revit parameter is
/// set immediately. The host panel is responsible for multi-select guarding and preview
/// filter selection — the row itself is dumb per column of state.
/// </summary>
public sealed class AppearancePropertyRowViewModel : Presentation.Mvvm.ViewModelBase
{
	/// <summary>
	/// Called on every user edit, with no arguments, so the host must read the new value back from
	/// the row, for example through ToEdit.
	/// </summary>
	private readonly Action _onLiveChange;
	private double _doubleValue;
	private bool _boolValue;
	private int _intValue;
	private byte _colorR;
	private byte _colorG;
	private byte _colorB;
	private string _textureImagePath = string.Empty;

	/// <summary>
	/// Creates a new row from a schema descriptor and the value read off the current
	/// selection. Kind and numeric bounds come from the descriptor (schema-driven, not
	/// heuristic).
	/// </summary>
	public AppearancePropertyRowViewModel(
		SchemaPropertyDescriptor descriptor,
		AppearancePropertyValue initialValue,
		Action onLiveChange)
	{
		Descriptor = descriptor;
		_onLiveChange = onLiveChange;
		ApplyValue(initialValue);
	}

	/// <summary>Static schema metadata — name, bounds, display scale, etc.</summary>
	public SchemaPropertyDescriptor Descriptor { get; }

	/// <summary>The editor kind (string, bounded number, enum, color, boolean, …).</summary>
	public AppearanceKind Kind => Descriptor.Kind;

	/// <summary>Row label, resolved from the descriptor's label factory.</summary>
	public string DisplayLabel => Descriptor.DisplayLabel;

	/// <summary>Numeric lower bound in the DISPLAYED unit (after <see cref="SchemaPropertyDescriptor.DisplayScale"/>).</summary>
	public double Min => Descriptor.Min;

	/// <summary>Numeric upper bound in the DISPLAYED unit (after <see cref="SchemaPropertyDescriptor.DisplayScale"/>).</summary>
	public double Max => Descriptor.Max;

	/// <summary>
	/// Slider tick size derived from the bounds — 1 % of the range.
	/// </summary>
	public double SliderSmallChange => (Max - Min) / 100.0;

	/// <summary>Page-up / page-down step derived from the range — 10 % of the range.</summary>
	public double SliderLargeChange => (Max - Min) / 10.0;

	/// <summary>
	/// Non-null, possibly empty list of enum labels. Non-empty iff the descriptor supplies
	/// enum labels. `Array.Empty&lt;string&gt;()` for rows that aren't enums, so
	/// XAML bindings can iterate without null checks.
	/// </summary>
	public IReadOnlyList<string> EnumLabelOptions => Descriptor.EnumLabels ?? Array.Empty<string>();

	/// <summary>True when the row has at least one enum label — used by the data template to pick the radio-button editor.</summary>
	public bool HasEnumLabels => EnumLabelOptions.Count > 0;

	/// <summary>Current number-box / slider value, in the DISPLAYED unit (after <see cref="SchemaPropertyDescriptor.DisplayScale"/>).</summary>
	public double DoubleValue
	{
		get => _doubleValue;
		set
		{
			// FormattedValue and the live change are raised only when the value actually changes,
			// so re-entering the same number does not push a redundant write to Revit.
			if (SetProperty(ref _doubleValue, value))
			{
				OnPropertyChanged(nameof(FormattedValue));
				_onLiveChange();
			}
		}
	}

	/// <summary>
	/// Pre-formatted string of <see cref="DoubleValue"/> using the descriptor's
	/// <see cref="SchemaPropertyDescriptor.NumberFormat"/>. Exposed so the XAML number box
	/// can bind `Text` one-way and stop clobbering the user's in-progress edit on every keystroke.
	/// </summary>
	public string FormattedValue
	{
		get => Domain.Localization.UiFormat.Number(_doubleValue, Descriptor.NumberFormat);
	}

	/// <summary>Boolean toggle value, for <see cref="AppearanceKind.Boolean"/> rows.</summary>
	public bool BoolValue
	{
		get => _boolValue;
		set { if (SetProperty(ref _boolValue, value)) _onLiveChange(); }
	}

	/// <summary>Selected enum ordinal, for <see cref="AppearanceKind.Integer"/> rows rendered as radio buttons.</summary>
	public int IntValue
	{
		get => _intValue;
		set { if (SetProperty(ref _intValue, value)) _onLiveChange(); }
	}

	/// <summary>Red byte of the colour swatch — setter is constrained to in-widget updates via <see cref="SetColor"/>.</summary>
	public byte ColorR => _colorR;

	/// <summary>Green byte of the colour swatch.</summary>
	public byte ColorG => _colorG;

	/// <summary>Blue byte of the colour swatch.</summary>
	public byte ColorB => _colorB;

	/// <summary>Read-only bridge producing a <see cref="Color"/> for WPF binding consumers (converters, swatch background).</summary>
	public Color Color => Color.FromRgb(_colorR, _colorG, _colorB);

	/// <summary>
	/// Update the R/G/B bytes and fire live-change. Accepts bytes rather than a WPF
	/// <see cref="Color"/> so Domain/ViewModel call sites don't need a WPF reference.
	/// </summary>
	public void SetColor(byte r, byte g, byte b)
	{
		// All three bytes are written before any notification goes out, so the Color binding never
		// sees a half-updated swatch; live change runs on every call, even when the colour is
		// unchanged.
		_colorR = r;
		_colorG = g;
		_colorB = b;
		OnPropertyChanged(nameof(ColorR));
		OnPropertyChanged(nameof(ColorG));
		OnPropertyChanged(nameof(ColorB));
		OnPropertyChanged(nameof(Color));
		_onLiveChange();
	}

	/// <summary>Stringified texture file path for <see cref="AppearanceKind.Texture"/> rows (empty string for other kinds).</summary>
	public string TextureImagePath
	{
		get => _textureImagePath;
		// The setter is private and has no live-change hook; the path only changes through
		// ApplyValue, which raises HasTextureImage alongside it.
		private set => SetProperty(ref _textureImagePath, value);
	}

	/// <summary>True when <see cref="TextureImagePath"/> is non-empty — gates the thumbnail-vs-placeholder switch in the texture cell.</summary>
	public bool HasTextureImage => !string.IsNullOrEmpty(_textureImagePath);

	/// <summary>
	/// Refresh the row from a fresh reader result. Writes the backing fields directly
	/// (not through the property setters) to avoid firing OnLiveChange on every load —
	/// reload is not a user edit.
	/// </summary>
	public void ApplyValue(AppearancePropertyValue value)
	{
		// Stored values are in the schema unit and shown multiplied by DisplayScale; with a scale
		// of 100, a stored 0.35 displays as 35. ToEdit divides by the same scale, so the scale
		// must not be zero.
		_doubleValue = (value.NumberValue ?? 0) * Descriptor.DisplayScale;
		// Missing values fall back to false, zero, black or an empty path, so a row always has
		// something to show even when the reader returned nothing for that field.
		_boolValue = value.BoolValue ?? false;
		_intValue = value.IntValue ?? 0;
		_colorR = value.ColorR ?? 0;
		_colorG = value.ColorG ?? 0;
		_colorB = value.ColorB ?? 0;
		_textureImagePath = value.TextureImagePath ?? string.Empty;

		// Notifications are raised for every field regardless of Kind, because the backing fields
		// were written directly and bindings would otherwise keep showing the previous selection's
		// values.
		OnPropertyChanged(nameof(DoubleValue));
		OnPropertyChanged(nameof(FormattedValue));
		OnPropertyChanged(nameof(BoolValue));
		OnPropertyChanged(nameof(IntValue));
		OnPropertyChanged(nameof(ColorR));
		OnPropertyChanged(nameof(ColorG));
		OnPropertyChanged(nameof(ColorB));
		OnPropertyChanged(nameof(Color));
		OnPropertyChanged(nameof(TextureImagePath));
		OnPropertyChanged(nameof(HasTextureImage));
	}

	/// <summary>
	/// Silent double setter used to revert on-screen edits back to a known-good value.
	/// Bypasses the property setter so the revert doesn't push the value back
	/// through Revit as a spurious live-change. No-op when the value already matches.
	/// </summary>
	internal void RestoreDoubleSilently(double value)
	{
		// The 0.0001 tolerance stops a float round-trip, such as a value scaled and then unscaled,
		// from raising notifications when nothing visible has changed.
		if (Math.Abs(_doubleValue - value) < 0.0001) return;
		_doubleValue = value;
		OnPropertyChanged(nameof(DoubleValue));
		OnPropertyChanged(nameof(FormattedValue));
	}

	/// <summary>
	/// Convert the view model's typed value into the Domain edit type that the Applicator
	/// module consumes. Only the field matching the row's kind is filled; the others stay null,
	/// and kinds without an editable value carry just the property name and kind.
	/// </summary>
	public AppearanceEdit ToEdit() => Descriptor.Kind switch
	{
		AppearanceKind.Double    => new AppearanceEdit(Descriptor.RevitPropertyName, Descriptor.Kind, DoubleValue: DoubleValue / Descriptor.DisplayScale),
		AppearanceKind.Boolean   => new AppearanceEdit(Descriptor.RevitPropertyName, Descriptor.Kind, BoolValue: BoolValue),
		AppearanceKind.Color4    => new AppearanceEdit(Descriptor.RevitPropertyName, Descriptor.Kind, ColorR: ColorR, ColorG: ColorG, ColorB: ColorB),
		AppearanceKind.Integer   => new AppearanceEdit(Descriptor.RevitPropertyName, Descriptor.Kind, IntValue: IntValue),
		_                        => new AppearanceEdit(Descriptor.RevitPropertyName, Descriptor.Kind),
	};
}
