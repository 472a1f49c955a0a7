using System.Collections.Generic;
using Tekla.Common.Geometry;

namespace Brimeto.Valnotec.SolreLioToRevit.Domain.Geometry;

/// <summary>
/// Pairs fitted arcs that share a centre and have opposite sweep directions — the two faces of a
/// curved-wall ring.
/// </summary>
/// <remarks>
/// GENERIC, and PURELY GEOMETRIC on purpose: it returns index-free value pairs and says nothing
/// about which edge or tree belongs to which pair.
/// </remarks>
public static class ConcentricArcPairing
{
	/// <summary>Maximum centre distance for two arcs to count as concentric (feet).</summary>
	public const double CenterToleranceFt = 0.1;

	/// <summary>Minimum radius separation for the outer/inner arcs of one wall ring (feet).</summary>
	public const double MinRingThicknessFt = 0.05;

	/// <summary>
	/// Finds pairs of arcs that are concentric and wind in opposite directions, assigning the
	/// larger radius to the outer arc of each pair. Each arc belongs to at most one pair; the
	/// partner is the first unpaired arc that satisfies all three conditions.
	/// </summary>
	public static PairingResult Pair(IReadOnlyList<ArcFitting.FittedArc> arcs)
	{
		var pairs = new List<(ArcFitting.FittedArc Outer, ArcFitting.FittedArc Inner)>();
		// Marks arcs already paired so that none is used in two pairs; the outcome depends on
		// input order.
		var used = new HashSet<int>();

		for (int i = 0; i < arcs.Count; i++)
		{
			if (used.Contains(i))
			{
				continue;
			}

			for (int j = i + 1; j < arcs.Count; j++)
			{
				if (used.Contains(j))
				{
					continue;
				}

				ArcFitting.FittedArc a = arcs[i];
				ArcFitting.FittedArc b = arcs[j];
				if (DistanceVector2.DistanceTo(a.Center, b.Center) > CenterToleranceFt)
				{
					continue;
				}

				if (System.Math.Abs(a.Radius - b.Radius) < MinRingThicknessFt)
				{
					continue;
				}

				// Sign of zero is 0, so a zero-sweep arc can pair with either direction.
				if (System.Math.Sign(a.SignedSweepRadians) == System.Math.Sign(b.SignedSweepRadians))
				{
					continue;
				}

				// On equal radii the first arc would be outer, but the thickness check above
				// already rules that case out.
				ArcFitting.FittedArc outer = a.Radius >= b.Radius ? a : b;
				ArcFitting.FittedArc inner = a.Radius >= b.Radius ? b : a;
				pairs.Add((outer, inner));
				used.Add(i);
				used.Add(j);
				break;
			}
		}

		return new PairingResult(pairs);
	}

	/// <summary>Outcome of <see cref="Pair"/> — outer/inner value pairs.</summary>
	public sealed record PairingResult(IReadOnlyList<(ArcFitting.FittedArc Outer, ArcFitting.FittedArc Inner)> Pairs);
}
