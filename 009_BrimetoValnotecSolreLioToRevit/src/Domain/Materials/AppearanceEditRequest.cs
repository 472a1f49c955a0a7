/*
 * Holds the requested appearance of one material as settable properties with no logic: description
 * and keywords, generic surface values, self-illumination values, and a list of individual
 * property edits. Values that are not set keep the defaults declared below, such as a mid-gray
 * generic color and a white filter color.
 */
namespace Brimeto.Valnotec.SolreLioToRevit.Domain.Materials;

/// <summary>
/// Requested appearance values for one material: the generic surface settings,
/// self-illumination settings and individual property edits.
/// </summary>
public class AppearanceEditRequest
{
    public long MaterialId { get; set; }
    public long EditSequence { get; set; }

    public string AppearanceDescription { get; set; } = string.Empty;
    public string AppearanceKeywords { get; set; } = string.Empty;

    public bool GenericIsMetal { get; set; }
    public byte GenericColorR { get; set; } = 128;
    public byte GenericColorG { get; set; } = 128;
    public byte GenericColorB { get; set; } = 128;
    public double GenericImageFade { get; set; } = 1.0;
    public double GenericGlossiness { get; set; } = 0.5;
    public double TransparencyRefractionValue { get; set; } = 1.5;

    public bool SelfIlluminationEnabled { get; set; }
    public byte SiFilterColorR { get; set; } = 255;
    public byte SiFilterColorG { get; set; } = 255;
    public byte SiFilterColorB { get; set; } = 255;
    /// <summary>
    /// Luminance is the only numeric setting without an explicit default, so it starts at zero.
    /// </summary>
    public double SiLuminance { get; set; }
    public double SiColorTemperature { get; set; } = 6500.0;

    public List<AppearancePropertyEdit> Edits { get; set; } = [];
}
