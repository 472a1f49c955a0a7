/*
 * Holds a label, a keep flag and a detail text for a hosted orientation.
 */
namespace Brimeto.Valnotec.SolreLioToRevit.Data.Revit.FamilyRepository;

internal readonly record struct HostedOrientation(string Label, bool Keep, string Detail);
