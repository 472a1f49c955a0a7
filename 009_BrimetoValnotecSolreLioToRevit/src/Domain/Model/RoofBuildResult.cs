namespace Brimeto.Valnotec.SolreLioToRevit.Domain.Model;

/// <summary>The outcome of building one roof's native representation.</summary>
/// <param name="Built">Whether the roof was built.</param>
/// <param name="Reason">Why the roof was skipped, empty when <paramref name="Built"/> holds.</param>
/// <param name="Summary">A human reading of what the roof is, or empty when it could not be built.</param>
public sealed record RoofBuildResult(bool Built, string Reason, string Summary)
{
    /// <summary>The number of roofs placed.</summary>
    public int Roofs { get; init; }

    /// <summary>The roof was built; one roof was placed.</summary>
    public static RoofBuildResult Success(string summary) => new(true, string.Empty, summary) { Roofs = 1 };

    /// <summary>The roof could not be placed, and <paramref name="reason"/> says why.</summary>
    public static RoofBuildResult NotBuilt(string reason) => new(false, reason, string.Empty);
}
