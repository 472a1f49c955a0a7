using System.Collections.Generic;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Localization;

namespace Brimeto.Valnotec.SolreLioToRevit.Presentation.Dialogs.Info;

/// <summary>
/// The related products, as fixed data: six products, in this order, with the
/// address of each one's page. The window offers these and nothing else, so put a
/// product in or take one out here.
/// </summary>
internal static class InfoProducts
{
    /// <summary>
    /// Order here is the order of the cards, so a product's place in this list is the position its
    /// analytics event reports. The fourth argument is a logo path, null where the card has no logo
    /// of its own; the description is a lambda so it is read in the current UI language each time,
    /// not once at startup.
    /// </summary>
    public static IReadOnlyList<InfoProductDefinition> All { get; } =
    [
        new(
            "revit_importer_valnotec",
            "Revit Importer for ValnoTec",
            "https://extensions.modeling.example/extension/83ac914b-cea0-4c1f-8fe0-c18bd741df31/revit-importer",
            null,
            () => UiStrings.InfoProductRevitImporterDesc),
        new(
            "scan_essentials",
            "Scan Essentials",
            "https://modeling.vendor.example/en/products/scan-essentials",
            null,
            () => UiStrings.InfoProductScanEssentialsDesc),
        new(
            "stabicad_revit",
            "Stabicad for Revit",
            "https://www.vendor.example/en/products/stabicad-for-revit",
            "logos/stabicad.png",
            () => UiStrings.InfoProductStabicadDesc),
        new(
            "sysque",
            "Trimble SysQue",
            "https://www.vendor.example/en/products/sysque",
            "logos/trimble-sysque.png",
            () => UiStrings.InfoProductSysQueDesc),
        new(
            "reality_capture",
            "Trimble Reality Capture",
            "https://geospatial.vendor.example/en/products/software/reality-capture",
            "logos/trimble.png",
            () => UiStrings.InfoProductRealityCaptureDesc),
        new(
            "tekla",
            "Tekla",
            "https://www.vendor.example/en/products/tekla",
            "logos/tekla.png",
            () => UiStrings.InfoProductTeklaDesc),
    ];
}
