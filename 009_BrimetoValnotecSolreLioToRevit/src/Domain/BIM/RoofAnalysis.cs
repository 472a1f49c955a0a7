using System.Collections.Generic;

using Brimeto.Valnotec.SolreLioToRevit.Domain.Model;

namespace Brimeto.Valnotec.SolreLioToRevit.Domain.BIM
{
/// <summary>The analyst's verdict on one shell.</summary>
/// <remarks>
/// A supported result carries <see cref="Plan"/>; an unsupported one carries <see cref="Rejection"/>
/// and <see cref="Detail"/>.
/// </remarks>
internal sealed record RoofAnalysis
{
    /// <summary>Gets the plan built from the shell, if any.</summary>
    public RoofPlan Plan { get; init; }

    /// <summary>Gets why nothing was built, if anything.</summary>
    public RoofRejection? Rejection { get; init; }

    /// <summary>Gets the detail that goes with the rejection.</summary>
    public string Detail { get; init; } = string.Empty;

    /// <summary>Gets the parts of an assembly.</summary>
    public IReadOnlyList<RoofPart> Parts { get; init; } = System.Array.Empty<RoofPart>();

    /// <summary>Gets the fallback parts.</summary>
    public IReadOnlyList<RoofPart> Fallback { get; init; } = System.Array.Empty<RoofPart>();

    /// <summary>Gets whether a plan was built.</summary>
    public bool IsSupported => Plan != null;

    /// <param name="plan">The plan built from the shell.</param>
    /// <returns>A supported result.</returns>
    public static RoofAnalysis Supported(RoofPlan plan)
    {
        // IsSupported looks only at Plan, so passing a null plan here gives a result that reads as
        // unsupported and carries no rejection.
        return new RoofAnalysis { Plan = plan };
    }

    /// <param name="parts">The parts of the assembly.</param>
    /// <returns>A supported result carrying the first part's plan and all the parts.</returns>
    public static RoofAnalysis Assembly(System.Collections.Generic.IReadOnlyList<Domain.Model.RoofPart> parts)
    {
        // The list must hold at least one part, because indexing an empty list throws. Plan and
        // IsSupported then reflect only the first part, and the order of the parts decides which
        // one that is.
        return new RoofAnalysis { Plan = parts[0].Plan, Parts = parts };
    }

    /// <param name="reason">Why nothing was built.</param>
    /// <param name="detail">The detail that goes with the reason.</param>
    /// <returns>An unsupported result.</returns>
    public static RoofAnalysis Unsupported(RoofRejection reason, string detail)
    {
        // Plan stays null, so IsSupported is false. Parts and Fallback stay empty unless they are
        // set through a with expression.
        return new RoofAnalysis { Rejection = reason, Detail = detail };
    }
}
}
