/*
 * Backs the appearance editor panel: it holds editable copies of a material's appearance values,
 * fills them from a MaterialDetailModel, and sends the user's changes back as
 * AppearanceEditRequest objects through IMaterialsService. Loading runs with
 * AppearLoadingSuppressEvents set, so filling the fields neither marks the panel dirty nor raises
 * AppearanceDataChanged. User edits set IsDirty and raise that event. ApplyAppearanceEdits stamps
 * each request with a rising sequence number, and OnAppearanceEditConfirmed drops confirmations
 * older than the latest number issued. InitializeServices and SetSelectedSwatchResolver must be
 * called first; without them, applying edits and confirmations stop early.
 */
namespace Brimeto.Valnotec.SolreLioToRevit.Presentation.Dockable.Materials;

using System.Runtime.CompilerServices;
using System.Windows.Input;
using System.Windows.Media;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Materials;
using Brimeto.Valnotec.SolreLioToRevit.Presentation.Mvvm;

public class AppearanceViewModel : ViewModelBase
{
	private IMaterialsService? _materialsService;
	private Func<MaterialSwatchViewModel?>? _resolveSelectedSwatch;

	private string _appearGenericImagePath = "";
	private byte _appearGenericR;
	private byte _appearGenericG;
	private byte _appearGenericB;
	private double _appearGenericImageFade;
	private double _appearGlossiness;
	private bool _appearIsMetal;

	/// <summary>
	/// Combo index of the custom refraction slot. The refraction setter skips the preset lookup for
	/// this index, so an IOR the user typed is kept.
	/// </summary>
	private const int CustomRefractionIndex = 5;
	private int _appearRefractionTypeIndex;
	private double _appearRefractionValue = 1.0;
	/// <summary>
	/// Luminance restored when self-illumination is switched back on while the current luminance is
	/// at or below 0.001. Only PopulateFromMaterialDetail and ResetForEmptyState write it.
	/// </summary>
	private double _lastNonzeroSiLuminance;

	private bool _appearSelfIllumEnabled;
	private byte _appearSiFilterR;
	private byte _appearSiFilterG;
	private byte _appearSiFilterB;
	private double _appearSiLuminance;
	private int _appearColorTempTypeIndex;
	private int _appearSiLuminanceTypeIndex;

	/// <summary>
	/// Schema id that Sections was last built for; null means none. PopulateSections compares
	/// against it to reuse section view models instead of recreating them.
	/// </summary>
	private string? _sectionsBuiltForSchemaId;
	/// <summary>
	/// Lets PopulateFromMaterialDetail tell a new selection apart from a refresh of the same
	/// material.
	/// </summary>
	private long? _lastPopulatedMaterialId;

	private string _schemaDisplayName = string.Empty;
	private string _schemaId = AppearanceSchemaRegistry.Raw.SchemaId;
	private IReadOnlyList<NameValuePair> _rawProperties = Array.Empty<NameValuePair>();

	/// <summary>Sections of the active schema. Populated when the schema changes.</summary>
	public System.Collections.ObjectModel.ObservableCollection<AppearanceSectionViewModel> Sections { get; } = new();

	private string _appearanceName = "";
	private string _appearanceDescription = "";
	private string _appearanceKeywords = "";
	/// <summary>
	/// Set by OnAppearanceDataChanged. Cleared after a load and just before a request is sent.
	/// </summary>
	private bool _isDirty;
	private bool _appearLoadingSuppressEvents;
	/// <summary>
	/// Advanced once per built request. OnAppearanceEditConfirmed compares incoming sequences
	/// against it.
	/// </summary>
	private long _editSequenceCounter;

	public AppearanceViewModel()
	{
		this.InitializeCommands();
	}

	/// <summary>
	/// Without a service, ApplyAppearanceEdits still builds a request, which advances the sequence,
	/// and then returns without sending it.
	/// </summary>
	public void InitializeServices(IMaterialsService materialsService)
	{
		this._materialsService = materialsService;
	}

	/// <summary>Lets the parent supply a resolver for the currently selected swatch. Indirection only.</summary>
	public void SetSelectedSwatchResolver(Func<MaterialSwatchViewModel?> resolver)
	{
		this._resolveSelectedSwatch = resolver;
	}

	// Generic diffuse color
	public byte AppearGenericR
	{
		get => this._appearGenericR;
		// SetColorByte raises change for the channel and for AppearGenericColor, then marks the
		// data changed.
		set => this.SetColorByte(ref this._appearGenericR, value, nameof(AppearGenericColor));
	}

	public byte AppearGenericG
	{
		get => this._appearGenericG;
		set => this.SetColorByte(ref this._appearGenericG, value, nameof(AppearGenericColor));
	}

	public byte AppearGenericB
	{
		get => this._appearGenericB;
		set => this.SetColorByte(ref this._appearGenericB, value, nameof(AppearGenericColor));
	}

	public Color AppearGenericColor => Color.FromRgb(this.AppearGenericR, this.AppearGenericG, this.AppearGenericB);

	public double AppearGenericImageFade
	{
		get => this._appearGenericImageFade;
		set { if (this.SetProperty(ref this._appearGenericImageFade, value)) this.OnAppearanceDataChanged(); }
	}

	public double AppearGlossiness
	{
		get => this._appearGlossiness;
		set { if (this.SetProperty(ref this._appearGlossiness, value)) this.OnAppearanceDataChanged(); }
	}

	public bool AppearIsMetal
	{
		get => this._appearIsMetal;
		set { if (this.SetProperty(ref this._appearIsMetal, value)) this.OnAppearanceDataChanged(); }
	}

	public string AppearGenericImagePath
	{
		get => this._appearGenericImagePath;
		// Plain SetProperty: changing the path does not mark the panel dirty, and
		// TryBuildEditRequest does not send it.
		set => this.SetProperty(ref this._appearGenericImagePath, value);
	}

	/// <summary>
	/// Refraction preset. Selecting a preset sets the value automatically;
	/// selecting <see cref="CustomRefractionIndex"/> enables the IOR text box.
	/// </summary>
	public int AppearRefractionTypeIndex
	{
		get => this._appearRefractionTypeIndex;
		set
		{
			// Any preset writes the backing field directly, so the AppearRefractionValue setter
			// does not raise a second data change. For example, index 1 sets 1.333. The custom
			// index leaves the current value alone.
			if (!this.SetProperty(ref this._appearRefractionTypeIndex, value)) return;
			if (value != CustomRefractionIndex)
			{
				this._appearRefractionValue = GetRefractionValue(value);
			}

			this.OnPropertyChanged(nameof(AppearRefractionValue));
			this.OnPropertyChanged(nameof(IsCustomRefraction));
			this.OnAppearanceDataChanged();
		}
	}

	public bool IsCustomRefraction => this.AppearRefractionTypeIndex == CustomRefractionIndex;

	public double AppearRefractionValue
	{
		get => this._appearRefractionValue;
		set { if (this.SetProperty(ref this._appearRefractionValue, value)) this.OnAppearanceDataChanged(); }
	}

	public bool AppearSelfIllumEnabled
	{
		get => this._appearSelfIllumEnabled;
		set
		{
			if (!this.SetProperty(ref this._appearSelfIllumEnabled, value)) return;
			// A luminance at or below 0.001 counts as zero. Assigning AppearSiLuminance raises its
			// own data change before this setter raises another.
			if (value && this.AppearSiLuminance <= 0.001 && this._lastNonzeroSiLuminance > 0.001)
			{
				this.AppearSiLuminance = this._lastNonzeroSiLuminance;
			}
			this.OnAppearanceDataChanged();
		}
	}

	public byte AppearSiFilterR
	{
		get => this._appearSiFilterR;
		set => this.SetColorByte(ref this._appearSiFilterR, value, nameof(AppearSiFilterColor));
	}

	public byte AppearSiFilterG
	{
		get => this._appearSiFilterG;
		set => this.SetColorByte(ref this._appearSiFilterG, value, nameof(AppearSiFilterColor));
	}

	public byte AppearSiFilterB
	{
		get => this._appearSiFilterB;
		set => this.SetColorByte(ref this._appearSiFilterB, value, nameof(AppearSiFilterColor));
	}

	public Color AppearSiFilterColor => Color.FromRgb(this.AppearSiFilterR, this.AppearSiFilterG, this.AppearSiFilterB);

	public double AppearSiLuminance
	{
		get => this._appearSiLuminance;
		set { if (this.SetProperty(ref this._appearSiLuminance, value)) this.OnAppearanceDataChanged(); }
	}

	/// <summary>Color temperature preset.</summary>
	public int AppearColorTempTypeIndex
	{
		get => this._appearColorTempTypeIndex;
		set
		{
			if (!this.SetProperty(ref this._appearColorTempTypeIndex, value)) return;
			this.OnPropertyChanged(nameof(AppearColorTempValueDisplay));
			this.OnAppearanceDataChanged();
		}
	}

	/// <summary>
	/// Shows the preset's kelvin, not a stored value. For example, index 2 shows "3000 K".
	/// </summary>
	public string AppearColorTempValueDisplay =>
		Domain.Localization.UiFormat.Number(GetColorTemperature(this.AppearColorTempTypeIndex), "F0") + " K";

	/// <summary>Luminance hint preset.</summary>
	public int AppearSiLuminanceTypeIndex
	{
		get => this._appearSiLuminanceTypeIndex;
		// Plain SetProperty: this preset neither marks the panel dirty nor goes into the edit
		// request.
		set => this.SetProperty(ref this._appearSiLuminanceTypeIndex, value);
	}

	/// <summary>Display name of the active schema. Used for the readout chip.</summary>
	public string SchemaDisplayName
	{
		get => this._schemaDisplayName;
		set => this.SetProperty(ref this._schemaDisplayName, value);
	}

	/// <summary>Canonical registry id of the active schema.</summary>
	public string SchemaId
	{
		get => this._schemaId;
		set => this.SetProperty(ref this._schemaId, value);
	}

	/// <summary>Every appearance property under the active schema.</summary>
	public IReadOnlyList<NameValuePair> RawProperties
	{
		get => this._rawProperties;
		set { if (this.SetProperty(ref this._rawProperties, value)) this.OnPropertyChanged(nameof(HasRawProperties)); }
	}

	public bool HasRawProperties => this._rawProperties.Count > 0;

	public string AppearanceName
	{
		get => this._appearanceName;
		// Unlike description and keywords, the name does not mark the panel dirty and is not sent
		// in the edit request.
		set => this.SetProperty(ref this._appearanceName, value);
	}

	public string AppearanceDescription
	{
		get => this._appearanceDescription;
		set { if (this.SetProperty(ref this._appearanceDescription, value)) this.OnAppearanceDataChanged(); }
	}

	public string AppearanceKeywords
	{
		get => this._appearanceKeywords;
		set { if (this.SetProperty(ref this._appearanceKeywords, value)) this.OnAppearanceDataChanged(); }
	}

	public event System.EventHandler? AppearanceDataChanged;

	private void OnAppearanceDataChanged()
	{
		// Stops field assignments made during a load or reset from marking the panel dirty or
		// starting saves.
		if (this.AppearLoadingSuppressEvents) return;
		this.IsDirty = true;
		this.AppearanceDataChanged?.Invoke(this, EventArgs.Empty);
	}

	public bool IsDirty
	{
		get => this._isDirty;
		private set => this.SetProperty(ref this._isDirty, value);
	}

	public bool AppearLoadingSuppressEvents
	{
		get => this._appearLoadingSuppressEvents;
		set => this.SetProperty(ref this._appearLoadingSuppressEvents, value);
	}

	private void SetColorByte(ref byte field, byte value, string compositePropertyName, [CallerMemberName] string propertyName = "")
	{
		if (this.SetProperty(ref field, value, propertyName))
		{
			this.OnPropertyChanged(compositePropertyName);
			this.OnAppearanceDataChanged();
		}
	}

	public ICommand AppearColorSwatchCommand { get; private set; } = null!;

	private void InitializeCommands()
	{
		this.AppearColorSwatchCommand = new RelayCommand(p => this.OnAppearColorSwatchClicked(p as string));
	}

	/// <summary>
	/// Interlocked increment, so the first request gets sequence 1.
	/// </summary>
	internal long AdvanceEditSequence() => Interlocked.Increment(ref this._editSequenceCounter);

	public void ApplyAppearanceEdits()
	{
		// Ignores calls made while a load is filling the fields.
		if (this.AppearLoadingSuppressEvents) return;

		AppearanceEditRequest? request = this.TryBuildEditRequest();
		if (request == null) return;

		if (this._materialsService == null)
		{
			// Design-time/test path without a service.
			return;
		}

		// Cleared before sending because PopulateFromMaterialDetail skips same-material refreshes
		// while dirty. Clearing it lets the confirmed echo repopulate the panel unless the user
		// edits again in the meantime.
		this.IsDirty = false;
		this._materialsService.RequestAppearanceEdit(request);
	}

	internal AppearanceEditRequest? TryBuildEditRequest()
	{
		MaterialSwatchViewModel? selected = this._resolveSelectedSwatch?.Invoke();
		if (selected == null) return null;

		// UI percentages become fractions, for example glossiness 75 becomes 0.75. IOR and
		// luminance are sent unchanged. Colour temperature is sent as the preset's kelvin. Edits
		// joins each section's BuildEdits in section order.
		return new AppearanceEditRequest
		{
			MaterialId = selected.MaterialId,
			EditSequence = this.AdvanceEditSequence(),
			GenericColorR = this.AppearGenericR,
			GenericColorG = this.AppearGenericG,
			GenericColorB = this.AppearGenericB,
			GenericImageFade = this.AppearGenericImageFade / 100.0,
			GenericGlossiness = this.AppearGlossiness / 100.0,
			GenericIsMetal = this.AppearIsMetal,
			TransparencyRefractionValue = this.AppearRefractionValue,
			SelfIlluminationEnabled = this.AppearSelfIllumEnabled,
			SiFilterColorR = this.AppearSiFilterR,
			SiFilterColorG = this.AppearSiFilterG,
			SiFilterColorB = this.AppearSiFilterB,
			SiLuminance = this.AppearSiLuminance,
			SiColorTemperature = GetColorTemperature(this.AppearColorTempTypeIndex),
			AppearanceDescription = this.AppearanceDescription,
			AppearanceKeywords = this.AppearanceKeywords,
			Edits = this.Sections.SelectMany(s => s.BuildEdits()).ToList()
		};
	}

	/// <summary>
	/// Maps a preset index to an IOR. Any other index, including the custom index 5, gives 1.5.
	/// </summary>
	private static double GetRefractionValue(int index) => index switch
	{
		0 => 1.0,
		1 => 1.333,
		2 => 1.52,
		3 => 1.55,
		4 => 2.42,
		_ => 1.5,
	};

	/// <summary>
	/// Maps a preset index to kelvin. Index 5 or any unlisted index gives 6500.
	/// </summary>
	private static double GetColorTemperature(int index) => index switch
	{
		0 => 1800,
		1 => 2700,
		2 => 3000,
		3 => 4000,
		4 => 5000,
		_ => 6500,
	};

	/// <summary>
	/// Reverse of GetRefractionValue, using bands around the presets, so 1.333 gives 1. Values
	/// between 1.56 and 2.41, such as 1.8, fall to index 2. It never returns the custom index, so
	/// the loader assigns the exact IOR after setting the index.
	/// </summary>
	private static int GetRefractionIndex(double ior) => ior switch
	{
		<= 1.001 => 0,
		<= 1.4265 => 1,
		<= 1.535 => 2,
		<= 1.56 => 3,
		>= 2.41 => 4,
		_ => 2,
	};

	/// <summary>
	/// Band edges sit between neighbouring presets, such as 2850 between 2700 and 3000. So 3200 K
	/// gives index 2, and anything from 6000 K up gives 5.
	/// </summary>
	private static int GetColorTempIndex(double kelvin) => kelvin switch
	{
		< 2000 => 0,
		< 2850 => 1,
		< 3500 => 2,
		< 4500 => 3,
		< 6000 => 4,
		_ => 5,
	};

	/// <summary>
	/// Carries the swatch tag and its current colour. Passing the tag back to SetAppearColor picks
	/// which RGB triple is written.
	/// </summary>
	public event Action<string, Color>? ColorPickerRequested;

	private void OnAppearColorSwatchClicked(string? tag)
	{
		// Unknown tags open with white, and SetAppearColor ignores them.
		if (tag == null) return;
		Color current = tag switch
		{
			"AppearGeneric" => this.AppearGenericColor,
			"AppearSelfIllum" => this.AppearSiFilterColor,
			_ => Colors.White,
		};
		this.ColorPickerRequested?.Invoke(tag, current);
	}

	public void SetAppearColor(string tag, Color color)
	{
		switch (tag)
		{
			case "AppearGeneric":
				// Each channel setter raises its own change, so one pick can raise
				// AppearanceDataChanged up to three times.
				this.AppearGenericR = color.R;
				this.AppearGenericG = color.G;
				this.AppearGenericB = color.B;
				break;
			case "AppearSelfIllum":
				this.AppearSiFilterR = color.R;
				this.AppearSiFilterG = color.G;
				this.AppearSiFilterB = color.B;
				break;
		}
	}

	/// <summary>
	/// Returns the first Color4 row of the matching section, or null if the section or the row is
	/// absent.
	/// </summary>
	private AppearancePropertyRowViewModel? FindColorRow(AppearanceSection section)
	{
		AppearanceSectionViewModel? sectionVm = this.Sections.FirstOrDefault(s => s.Section == section);
		return sectionVm?.Rows.FirstOrDefault(r => r.Kind == AppearancePropertyKind.Color4);
	}

	/// <summary>
	/// Preview getters fall back to disabled, white or 0 when the section or row is missing.
	/// </summary>
	public bool TintEnabled => this.Sections.FirstOrDefault(s => s.Section == AppearanceSection.Tint)?.Enabled ?? false;
	public Color TintColor => this.FindColorRow(AppearanceSection.Tint)?.Color ?? Colors.White;

	public bool TransparencyEnabled => this.Sections.FirstOrDefault(s => s.Section == AppearanceSection.Transparency)?.Enabled ?? false;
	public double TransparencyAmount => this.Sections
		.FirstOrDefault(s => s.Section == AppearanceSection.Transparency)?
		.Rows.FirstOrDefault(r => r.Descriptor.RevitPropertyName == "generic_transparency")?
		.DoubleValue ?? 0;

	/// <summary>Populate the panel from the cached domain model for the given material.</summary>
	public void PopulateFromMaterialDetail(MaterialDetailModel detail)
	{
		// A refresh of the same material while edits are unsent returns early, so in-progress
		// input is not overwritten.
		bool isNewMaterial = this._lastPopulatedMaterialId != detail.MaterialId;
		if (!isNewMaterial && this.IsDirty) return;

		this._lastPopulatedMaterialId = detail.MaterialId;
		// Suppression must be on before any setter runs, or every assignment below would mark the
		// panel dirty and raise AppearanceDataChanged.
		this.AppearLoadingSuppressEvents = true;
		try
		{
			this.AppearanceName = detail.AppearanceName;
			this.AppearanceDescription = detail.AppearanceDescription;
			this.AppearanceKeywords = detail.AppearanceKeywords;

			this.AppearGenericImagePath = detail.AppearGenericImagePath;
			this.AppearGenericR = detail.AppearGenericColorR;
			this.AppearGenericG = detail.AppearGenericColorG;
			this.AppearGenericB = detail.AppearGenericColorB;
			// The domain stores fade and glossiness as 0 to 1, while the panel shows 0 to 100.
			this.AppearGenericImageFade = detail.AppearGenericImageFade * 100;
			this.AppearGlossiness = detail.AppearGenericGlossiness * 100;
			this.AppearIsMetal = detail.AppearGenericIsMetal;

			// The index goes first because its setter overwrites the value with the preset. The
			// exact stored IOR then replaces it.
			this.AppearRefractionTypeIndex = GetRefractionIndex(detail.AppearTransparencyRefractionValue);
			this.AppearRefractionValue = detail.AppearTransparencyRefractionValue;

			// Capture the restore value before pushing the persisted luminance. The enabled-setter
			// auto-restores from `_lastNonzeroSiLuminance` to help users toggle off and on without
			// losing their value, but on a fresh selection we'd be carrying forward a value from a
			// previously-inspected material that has nothing to do with this one.
			if (isNewMaterial || this.AppearSelfIllumEnabled)
			{
				if (detail.AppearSelfIlluminationLuminanceValue > 0.001)
					this._lastNonzeroSiLuminance = detail.AppearSelfIlluminationLuminanceValue;
				else if (isNewMaterial) this._lastNonzeroSiLuminance = 0.0;
			}

			// This may restore luminance from the captured value, but the persisted luminance is
			// assigned just after anyway.
			this.AppearSelfIllumEnabled = detail.AppearSelfIlluminationEnabled;

			this.AppearSiFilterR = detail.AppearSelfIlluminationFilterColorR;
			this.AppearSiFilterG = detail.AppearSelfIlluminationFilterColorG;
			this.AppearSiFilterB = detail.AppearSelfIlluminationFilterColorB;
			this.AppearSiLuminance = detail.AppearSelfIlluminationLuminanceValue;
			this.AppearColorTempTypeIndex = GetColorTempIndex(detail.AppearSelfIlluminationColorTemperatureValue);

			this.SchemaId = detail.AppearSchemaId;
			this.SchemaDisplayName = detail.AppearSchemaDisplayName;
			this.RawProperties = detail.AppearanceRawProperties;

			// Passes isNewMaterial on so each section knows whether this is a fresh selection.
			this.PopulateSections(detail, isNewMaterial);
		}
		finally
		{
			// Runs even if a setter throws, so the panel never stays stuck with events suppressed.
			this.AppearLoadingSuppressEvents = false;
			this.IsDirty = false;
		}
	}

	private void PopulateSections(MaterialDetailModel detail, bool isNewMaterial)
	{
		// Finds the schema by id in the registry. An unknown id clears every section.
		SchemaDefinition? schema = AppearanceSchemaRegistry.AllInProbeOrder.FirstOrDefault(s => s.SchemaId == detail.AppearSchemaId);
		if (schema == null)
		{
			this.Sections.Clear();
			this._sectionsBuiltForSchemaId = null;
			return;
		}

		// Only rebuild the collection when the schema identity changes.
		if (this._sectionsBuiltForSchemaId != schema.SchemaId)
		{
			// Sections are cleared only on a schema change. For the same schema, existing section
			// view models are reused by position and only their values are reapplied.
			this.Sections.Clear();
			this._sectionsBuiltForSchemaId = schema.SchemaId;
		}

		// Bucket the detail's property values by section so each section VM gets its own list.
		Dictionary<AppearanceSection, IReadOnlyList<AppearancePropertyValue>> byDescriptor = detail.AppearanceProperties
			.GroupBy(v => v.Descriptor.Section)
			.ToDictionary(g => g.Key, g => (IReadOnlyList<AppearancePropertyValue>)g.ToList());

		for (int i = 0; i < schema.Sections.Count; i++)
		{
			SchemaSectionDefinition section = schema.Sections[i];
			if (i >= this.Sections.Count)
			{
				this.Sections.Add(new AppearanceSectionViewModel(section, this.OnAppearanceDataChanged));
			}

			// A section with no values in the detail keeps whatever its rows already held.
			if (byDescriptor.TryGetValue(section.Section, out IReadOnlyList<AppearancePropertyValue>? values))
			{
				this.Sections[i].ApplyValues(values, isNewMaterial);
			}
		}

		// Trim leftover sections if the new schema has fewer.
		while (this.Sections.Count > schema.Sections.Count)
		{
			this.Sections.RemoveAt(this.Sections.Count - 1);
		}
	}

	/// <summary>
	/// Apply a confirmed edit from the bridge without losing in-flight keystrokes. Ignores stale echoes.
	/// </summary>
	public void OnAppearanceEditConfirmed(MaterialDetailModel detail, long editSequence)
	{
		// Drops confirmations for a material that is no longer selected.
		MaterialSwatchViewModel? selected = this._resolveSelectedSwatch?.Invoke();
		if (selected == null || selected.MaterialId != detail.MaterialId) return;
		// Stale echo: if requests 3 and 4 were sent and the confirmation for 3 arrives, 3 is below
		// the counter of 4, so it is ignored.
		if (editSequence < this._editSequenceCounter) return;
		this.PopulateFromMaterialDetail(detail);
	}

	/// <summary>Clear to empty state.</summary>
	public void ResetForEmptyState()
	{
		// Empty state uses white diffuse, a black self-illumination filter, IOR 1.0 and the Raw
		// schema, matching the field initialisers.
		this.AppearLoadingSuppressEvents = true;
		try
		{
			this.AppearanceName = "";
			this.AppearanceDescription = "";
			this.AppearanceKeywords = "";
			this.AppearGenericImagePath = "";
			this.AppearGenericR = 255;
			this.AppearGenericG = 255;
			this.AppearGenericB = 255;
			this.AppearGenericImageFade = 0;
			this.AppearGlossiness = 0;
			this.AppearIsMetal = false;
			this.AppearRefractionTypeIndex = 0;
			this.AppearRefractionValue = GetRefractionValue(0);
			this.AppearSelfIllumEnabled = false;
			this.AppearSiFilterR = 0;
			this.AppearSiFilterG = 0;
			this.AppearSiFilterB = 0;
			this.AppearSiLuminance = 0;
			this.AppearColorTempTypeIndex = 0;
			this._lastNonzeroSiLuminance = 0;
			this.SchemaId = AppearanceSchemaRegistry.Raw.SchemaId;
			this.SchemaDisplayName = string.Empty;
			this.RawProperties = Array.Empty<NameValuePair>();
			this.Sections.Clear();
			this._sectionsBuiltForSchemaId = null;
			// Clearing the id makes the next PopulateFromMaterialDetail a new selection, so any
			// leftover dirty state cannot block it.
			this._lastPopulatedMaterialId = null;
			this.IsDirty = false;
		}
		finally
		{
			this.AppearLoadingSuppressEvents = false;
		}
		// Raised once after suppression ends so listeners see the reset, without marking the panel
		// dirty.
		this.AppearanceDataChanged?.Invoke(this, EventArgs.Empty);
	}
}
