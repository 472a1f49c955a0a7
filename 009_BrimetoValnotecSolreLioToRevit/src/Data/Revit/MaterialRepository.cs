/*
 * Returns a Revit material for a SolreLio material: a project material whose name matches ignoring
 * case is reused, and otherwise a new one gets its shading color and transparency and is linked to
 * an appearance asset. That asset is found by name or created from the application's "Generic"
 * asset, which is looked up once and cached in a field. The asset is then edited inside an
 * AppearanceAssetEditScope. With a texture path, it gets diffuse and cutout bitmaps, bitmap size
 * and placement, glossiness and a metal flag; without one, it gets a flat diffuse color and
 * transparency. Failures while setting properties are logged rather than thrown, so a partly
 * configured material can still be returned.
 */
using System.Diagnostics;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Visual;
using Brimeto.Valnotec.SolreLioToRevit.Data.Revit.Extensions;
using Brimeto.Valnotec.SolreLioToRevit.Domain;
using SolreLioMaterial = Brimeto.Valnotec.SolreLioToRevit.Domain.Model.Material;
using Utils = Brimeto.Valnotec.SolreLioToRevit.Domain.Utils;

namespace Brimeto.Valnotec.SolreLioToRevit.Data.Revit;

/// <summary>
/// Turns <see cref="SolreLioMaterial"/>s into Revit materials with an appearance asset,
/// including the texture when there is one.
/// </summary>
public class MaterialRepository
{
    private readonly Autodesk.Revit.ApplicationServices.Application _application;

    // The application's "Generic" appearance asset, used as the base for new appearance assets.
    private Asset? _genericAppearanceAsset;

    public MaterialRepository(Autodesk.Revit.ApplicationServices.Application application)
    {
        _application = application;
    }

    /// <summary>
    /// The familyName parameter is not read here; the result depends only on the document and the
    /// SolreLio material.
    /// </summary>
    public Material GetOrCreateMaterial(Document document, string? familyName, SolreLioMaterial material)
    {
        Stopwatch stopwatch = Stopwatch.StartNew();
        // Only a null TexturePath counts as untextured, so an empty string still takes the texture
        // branch. The flag also picks the wording of the error log.
        bool hasTexture = material.TexturePath is not null;

        // An existing material is returned untouched; its color and appearance are not updated
        // from the SolreLio material.
        Material? existing = FindExistingMaterial(document, material.Name);
        if (existing is not null)
        {
            return existing;
        }

        // Creation sits outside the try, so any exception here reaches the caller; only the later
        // property steps are caught and logged.
        ElementId materialId = Material.Create(document, material.Name); //create material
        Material revitMaterial = (Material)document.GetElement(materialId);

        try
        {
            SetBasicMaterialProperties(revitMaterial, material);

            // For example, "Oak" gets an asset named "Oak Appearance". The name lookup ignores
            // case, so a later material with the same name reuses that asset.
            string appearanceAssetName = material.Name + " Appearance";
            AppearanceAssetElement appearanceAsset = FindOrCreateAppearanceAsset(document, appearanceAssetName);
            // The asset is linked first and edited afterwards through its element id, so the
            // material picks up whatever the edit scope commits.
            revitMaterial.AppearanceAssetId = appearanceAsset.Id;

            if (hasTexture)
            {
                // TexturePath is known non-null here because of hasTexture. The color's alpha is
                // passed in so textured materials get the same transparency rule.
                ApplyTextureRoughnessMetalnessToAppearanceAsset(document, appearanceAsset, material.TexturePath, material.CutoutPath, material.Roughness,
                    material.Metalness, material.TextureSize, material.Transform, material.Color.A);
            }
            else
            {
                SetMaterialAssetProperties(document, appearanceAsset, material);
            }

            // Makes shaded views use the appearance asset's color or texture instead of the plain
            // material color.
            revitMaterial.UseRenderAppearanceForShading = true;

            stopwatch.Stop();
        }
        catch (Exception ex)
        {
            // The exception is swallowed and the half-configured material below is still returned.
            Domain.Log.Error($"Error creating/updating {(hasTexture ? "textured " : "")}material: {ex.Message}", ex);
        }

        return revitMaterial;
    }

    /// <summary>
    /// The project's existing material with this name, or null.
    /// </summary>
    private Material? FindExistingMaterial(Document document, string materialName)
    {
        // Takes the first material whose name equals the requested one ignoring case, so "oak"
        // finds "Oak".
        return document.Query(fec =>
            fec.OfClass(typeof(Material)).Cast<Material>().FirstOrDefault(m => m.Name.Equals(materialName, StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>
    /// The project's existing appearance asset with this name, or a fresh one built from the
    /// application's "Generic" asset.
    /// </summary>
    private AppearanceAssetElement FindOrCreateAppearanceAsset(Document document, string appearanceAssetName)
    {
        AppearanceAssetElement? existing = document.Query(fec =>
            fec.OfClass(typeof(AppearanceAssetElement)).Cast<AppearanceAssetElement>()
                .FirstOrDefault(a => a.Name.Equals(appearanceAssetName, StringComparison.OrdinalIgnoreCase)));
        if (existing is not null)
        {
            return existing;
        }

        // Unlike the lookups by name, this match is case-sensitive. If no "Generic" asset exists,
        // the field stays null and the search runs again on the next creation.
        _genericAppearanceAsset ??= _application.GetAssets(AssetType.Appearance).FirstOrDefault(a => a.Name == "Generic");

        return AppearanceAssetElement.Create(document, appearanceAssetName, _genericAppearanceAsset);
    }

    private void SetBasicMaterialProperties(Material revitMaterial, SolreLioMaterial domainMaterial)
    {
        revitMaterial.Color = new Color(domainMaterial.Color.R, domainMaterial.Color.G, domainMaterial.Color.B);
        // Alpha goes to Revit's transparency through the shared utility, while R, G and B are
        // copied above as they are.
        revitMaterial.Transparency = Utils.CalculateTransparency(domainMaterial.Color.A);
    }

    private void SetMaterialAssetProperties(Document document, AppearanceAssetElement appearanceAsset, SolreLioMaterial domainMaterial)
    {
        try
        {
            using AppearanceAssetEditScope scope = new(document);
            // Edits made to editableAsset only reach the document at Commit; an exception before
            // that skips Commit and is logged below.
            Asset editableAsset = scope.Start(appearanceAsset.Id);

            AssetProperty? diffuseProperty = editableAsset.FindByName("generic_diffuse");
            // Writes only when the property exists, holds four doubles and is not read-only, so an
            // asset lacking it keeps its own diffuse.
            if (diffuseProperty is not null && diffuseProperty.Type == AssetPropertyType.Double4 && diffuseProperty is AssetPropertyDoubleArray4d { IsReadOnly: false } diffuseProp)
            {
                // Each 0–255 byte is scaled to 0–1, e.g. R 128 becomes about 0.502.
                diffuseProp.SetValueAsDoubles([domainMaterial.Color.R / 255.0, domainMaterial.Color.G / 255.0, domainMaterial.Color.B / 255.0, domainMaterial.Color.A / 255.0]);
            }

            AssetProperty? transparencyProperty = editableAsset.FindByName("generic_transparency");
            if (transparencyProperty is not null && transparencyProperty.Type == AssetPropertyType.Double1 && transparencyProperty is AssetPropertyDouble transparencyProp)
            {
                // Transparency is the inverse of alpha: A 255 gives 0 (opaque), A 0 gives 1, A 64
                // gives about 0.749.
                transparencyProp.Value = (255.0 - domainMaterial.Color.A) / 255.0;
            }

            scope.Commit(true);
        }
        catch (Exception ex)
        {
            Domain.Log.Error("Error applying color to generic diffuse", ex);
        }
    }

    private void ApplyTextureRoughnessMetalnessToAppearanceAsset(Document document, AppearanceAssetElement appearanceAsset, string texturePath,
        string? alphaPath, double roughnessValue, double metalnessValue, Domain.Model.TextureSize? textureSize, Domain.Model.TextureTransform? transform, int colorAlpha)
    {
        try
        {
            using AppearanceAssetEditScope scope = new(document);
            Asset editableAsset = scope.Start(appearanceAsset.Id);

            // Diffuse Texture
            SetTexturePath(editableAsset.FindByName("generic_diffuse"), texturePath);

            // The cutout bitmap is set only for a non-empty alpha path; otherwise the asset's
            // existing cutout setting stays.
            if (!string.IsNullOrEmpty(alphaPath))
            {
                SetTexturePath(editableAsset.FindByName("generic_cutout_opacity"), alphaPath);
            }

            // Unlike the color-only path, this checks just the property's runtime type, not its
            // Type value, before writing the alpha-based transparency.
            AssetPropertyDouble? transparencyProperty = editableAsset.FindByName("generic_transparency") as AssetPropertyDouble;
            if (transparencyProperty is not null)
            {
                transparencyProperty.Value = (255.0 - colorAlpha) / 255.0;
            }

            // The ValnoTec texture size and placement, on whichever texture bitmaps the map reaches.
            if (textureSize is Domain.Model.TextureSize size)
            {
                // Runs after the bitmaps are connected above, so the diffuse bitmap exists. A
                // cutout property with no bitmap is skipped inside SetTextureSize.
                SetTextureSize(editableAsset.FindByName("generic_diffuse"), size, transform);
                SetTextureSize(editableAsset.FindByName("generic_cutout_opacity"), size, transform);
            }

            // Roughness - Glossiness
            AssetProperty? glossinessProperty = editableAsset.FindByName("generic_glossiness");
            if (glossinessProperty is not null && glossinessProperty.Type == AssetPropertyType.Double1)
            {
                if (glossinessProperty is AssetPropertyDouble glossinessDoubleProp)
                {
                    // Roughness is turned into glossiness, for example roughness 0.8 stored as
                    // 0.2; this assumes roughness is in the range 0 to 1.
                    glossinessDoubleProp.Value = 1.0 - roughnessValue;
                }
            }

            // Metalness
            AssetProperty? metalnessProperty = editableAsset.FindByName("generic_is_metal");
            // Any metalness above 0 marks the material metallic, e.g. 0.1 gives true while 0 gives
            // false.
            if (metalnessProperty is not null && metalnessProperty.Type == AssetPropertyType.Boolean)
            {
                ((AssetPropertyBoolean)metalnessProperty).Value = metalnessValue > 0;
            }
            scope.Commit(true);
        }
        catch (Exception ex)
        {
            Domain.Log.Error("Error applying texture to generic diffuse", ex);
        }
    }

    /// <summary>
    /// Writes the ValnoTec texture size and placement onto one texture bitmap. Real-world scale
    /// is the size, so the texture keeps its real size whatever the object is scaled to;
    /// repeating is on both ways; the angle and the offsets are the mapped origin's angle and
    /// UV offsets, so the texture lands where ValnoTec put it. Bitmaps without a connected
    /// asset are left alone.
    /// </summary>
    private static void SetTextureSize(AssetProperty? property, Domain.Model.TextureSize size, Domain.Model.TextureTransform? transform)
    {
        // Returns when the property is null or has no single connected asset, so a missing bitmap
        // is not an error.
        if (property?.GetSingleConnectedAsset() is not { } bitmap)
        {
            return;
        }

        // Real-world size only takes effect when the scale lock is off.
        if (bitmap.FindByName(UnifiedBitmap.TextureScaleLock) is AssetPropertyBoolean scaleLock)
        {
            scaleLock.Value = false;
        }

        // Width maps to X and height to Y. Offsets fall back to 0 when no transform is given.
        SetDistance(bitmap, UnifiedBitmap.TextureRealWorldScaleX, size.WidthFeet);
        SetDistance(bitmap, UnifiedBitmap.TextureRealWorldScaleY, size.HeightFeet);
        SetDistance(bitmap, UnifiedBitmap.TextureRealWorldOffsetX, transform?.OffsetXFeet ?? 0);
        SetDistance(bitmap, UnifiedBitmap.TextureRealWorldOffsetY, transform?.OffsetYFeet ?? 0);

        if (bitmap.FindByName(UnifiedBitmap.TextureWAngle) is AssetPropertyDouble angle)
        {
            // A missing transform means a 0-degree angle. A value the property rejects is logged
            // and the angle is left as it was.
            double degrees = transform?.AngleDegrees ?? 0;
            if (angle.IsValidValue(degrees))
            {
                angle.Value = degrees;
            }
            else
            {
                Domain.Log.Warning($"Texture bitmap '{UnifiedBitmap.TextureWAngle}' rejects {degrees} degrees; texture angle not set");
            }
        }

        // Both U and V repeat are switched on so the real-world-sized texture tiles across faces
        // larger than one tile.
        if (bitmap.FindByName(UnifiedBitmap.TextureURepeat) is AssetPropertyBoolean tile)
        {
            tile.Value = true;
        }

        if (bitmap.FindByName(UnifiedBitmap.TextureVRepeat) is AssetPropertyBoolean tileV)
        {
            tileV.Value = true;
        }
    }

    private static void SetDistance(Asset bitmap, string name, double feet)
    {
        // Each distance is optional: a bitmap lacking this property logs a warning and the
        // remaining sizes are still set.
        if (bitmap.FindByName(name) is not AssetPropertyDistance distance)
        {
            Domain.Log.Warning($"Texture bitmap has no '{name}' property; texture size not set");
            return;
        }

        // Converts into the property's own unit, e.g. 2 ft becomes 609.6 if the property is in
        // millimeters.
        double value = UnitUtils.Convert(feet, UnitTypeId.Feet, distance.GetUnitTypeId());
        // Out-of-range values are logged and the property keeps its previous value instead of
        // throwing.
        if (!distance.IsValidValue(value))
        {
            Domain.Log.Warning($"Texture bitmap '{name}' rejects {value} ({feet} ft); texture size not set");
            return;
        }

        distance.Value = value;
    }

    private void SetTexturePath(AssetProperty? property, string texturePath)
    {
        if (property is not null)
        {
            // Get the existing bitmap asset or create a new one
            Asset? uBitmap = property.GetSingleConnectedAsset();
            // With no bitmap yet, a UnifiedBitmapSchema asset is connected and then fetched again.
            if (uBitmap is null)
            {
                property.AddConnectedAsset("UnifiedBitmapSchema");
                uBitmap = property.GetSingleConnectedAsset();
            }

            // The path is written only if the bitmap exposes its bitmap string property; otherwise
            // the bitmap stays without a file.
            if (uBitmap?.FindByName(UnifiedBitmap.UnifiedbitmapBitmap) is AssetPropertyString bitmapString)
            {
                bitmapString.Value = texturePath;
            }
        }
    }
}
