using System.Diagnostics.CodeAnalysis;
using Tekla.Common.Geometry;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Geometry;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Model;
using static Brimeto.Valnotec.SolreLioToRevit.Domain.Geometry.ArcFitting;

namespace Brimeto.Valnotec.SolreLioToRevit.Domain.BIM;

/// <summary>
/// Derives a curtain wall that bends between flat panels - at joints and in circular arcs - by
/// cutting it into pieces that each lie in one plane, deriving each piece with
/// <see cref="IfcCurtainWallDeriver"/>, and gluing the pieces back together.
/// </summary>
public static class FacetedCurtainWallDeriver
{
    /// <remarks>Feet per metre.</remarks>
    private const double FeetPerMetre = 3.280839895013123;

    /// <summary>One degree, in radians.</summary>
    private static readonly double Degree = Math.PI / 180;

    /// <remarks>Two facets are the same one if their centres are this close: 1/100 of a metre.</remarks>
    private const double SameFacetFt = 0.01 * FeetPerMetre;

    /// <remarks>Two facets agree on their glass width to 5/1000 of a metre - a facet's is its median.</remarks>
    private const double SameWidthFt = 0.5 * 0.01 * FeetPerMetre;

    /// <remarks>Two facets read as facing one way to a half of a degree.</remarks>
    private static readonly double SameHeading = 0.5 * Degree;

    /// <remarks>Two pieces agree on a bar or a level to 5/1000 of a metre.</remarks>
    private const double SameBarFt = 0.5 * 0.01 * FeetPerMetre;

    /// <remarks>At most 15 cm between the ends of two neighbouring facets.</remarks>
    private const double ReachFt = 0.4921259842519684;

    /// <remarks>A flat wall is within a degree of its mean heading.</remarks>
    private static readonly double FlatAngle = 1 * Degree;

    /// <remarks>Two facets are parallel to a degree.</remarks>
    private static readonly double AlignedCosine = Math.Cos(Degree);

    /// <remarks>Two facets are not one plane, at a degree.</remarks>
    private static readonly double SquareSine = Math.Sin(Degree);

    /// <remarks>10 cm thick at most.</remarks>
    private const double MaxSlabThicknessFt = 0.32808398950131235;

    /// <remarks>16 steps around each arc piece when it is written into the wall.</remarks>
    private const double ArcSamples = 16;

    /// <remarks>Turning slack either side of an arc: nothing fits if the wall turns less than this.</remarks>
    private const double TurnSlackDeg = 0.5;

    /// <remarks>The refusal when the facets are not one open chain.</remarks>
    private const string ChainRefusal = "its glass facets do not form one open chain";

    /// <summary>
    /// Derives the curtain wall when its glass is faceted, the wall bending at joints and in
    /// arcs; <see langword="false"/> with <paramref name="refusal"/> when its glass is flat or its
    /// parts cannot be read so.
    /// </summary>
    public static bool TryDerive(
        IReadOnlyList<CurtainWallPart> parts,
        [NotNullWhen(true)] out CurtainWallDerivation? derivation,
        out string refusal)
    {
        derivation = null;

        // Only panels are read as glass; bars are taken later from the full list of parts.
        var panels = parts.Where(p => p.Kind == CurtainWallPartKind.Panel).ToList();
        if (panels.Count == 0)
        {
            refusal = "it has no glass panels";
            return false;
        }

        var slabs = new List<Slab>();
        foreach (var part in panels)
        {
            if (!TryReadSlab(part, out var slab))
            {
                refusal = "a glass panel is not a flat vertical slab";
                return false;
            }
            slabs.Add(slab);
        }
        // Glass that is flat to within a degree is left to be read as a straight wall.
        if (IsFlat(slabs.Select(s => s.Heading).ToList()))
        {
            refusal = "its glass is flat, so it is read as a straight wall";
            return false;
        }
        // Ordering sets each facet's start, end and direction, and the chain needs all three to
        // place its joints.
        if (!TryGroupIntoFacets(slabs, out var facets, out refusal) ||
            !TryOrder(facets, out refusal))
        {
            return false;
        }

        var chain = new Chain(facets);
        if (!TrySplitIntoPieces(chain, out var pieces, out refusal) ||
            !TryAssignBars(parts, chain, out var rails, out var bars, out refusal))
        {
            return false;
        }
        var wallGlass = MaterialOfMostArea(slabs);

        var results = new List<CurtainWallDerivation>();
        for (var i = 0; i < pieces.Count; i++)
        {
            var piece = pieces[i];
            var pieceParts = new List<CurtainWallPart>();
            // A piece spans facets First to Last - 1, so its joints run from First to Last.
            for (var facet = piece.First; facet < piece.Last; facet++)
            {
                pieceParts.AddRange(
                    chain.Facets[facet].Slabs.Select(slab => Unfold(slab.Part, chain.Facets[facet])));
            }
            pieceParts.AddRange(rails.Where(rail => rail.Facet >= piece.First && rail.Facet < piece.Last)
                .Select(rail => Unfold(rail.Part, chain.Facets[rail.Facet])));
            var isLast = i == pieces.Count - 1;
            // An upright at a joint shared by two pieces goes to the later piece only; only the
            // last piece keeps the upright at its own far joint. This way every upright is derived
            // exactly once.
            pieceParts.AddRange(bars
                .Where(bar => bar.Joint >= piece.First && (bar.Joint < piece.Last || (isLast && bar.Joint == piece.Last)))
                .Select(bar => Unfold(bar.Part, chain.Facets[bar.Facet])));

            if (!IfcCurtainWallDeriver.TryDerive(pieceParts, out var result, out var pieceRefusal,
                    wallGlass))
            {
                refusal = $"piece {i + 1} of {pieces.Count}: {pieceRefusal}";
                return false;
            }
            // A segment that comes back with an outline is not a rectangle, and only rectangles
            // can be bent back into plan.
            if (result.Geometry.CurtainWallSegments[0].Outline != null)
            {
                refusal = $"piece {i + 1} of {pieces.Count} is not a rectangle";
                return false;
            }
            results.Add(result);
        }
        // Only the first piece's frame is carried into the joined wall, so every piece must agree
        // with it.
        if (!HaveTheSameBars(results.Select(r => r.Geometry.Frame).ToList()))
        {
            refusal = "its pieces do not all have the same bars";
            return false;
        }
        // Pieces at different heights or with different rails could not be joined into one wall.
        if (!HaveTheSameRows(results))
        {
            refusal = "its pieces do not all have the same height and rails";
            return false;
        }

        derivation = Assemble(chain, pieces, results, wallGlass);
        refusal = string.Empty;
        return true;
    }

    /// <summary>
    /// Turns one glass panel into the straight run it hangs in: its plane and its two ends.
    /// </summary>
    private static bool TryReadSlab(CurtainWallPart part, [NotNullWhen(true)] out Slab? slab)
    {
        slab = null;
        var length = 0.0;
        var cx = 0.0;
        var cy = 0.0;
        foreach (var face in part.Faces)
        {
            var normal = Normal(face);
            // Of the faces whose normal lies within about 11.5 degrees of level (|Z| under a fifth
            // of its length), keeps the largest by area as the glass face; a face has to be
            // strictly larger to replace it, so the first of equal faces wins.
            if (normal.Norm <= length || Math.Abs(normal.Z) >= 0.2 * Math.Sqrt(
                    normal.X * normal.X + normal.Y * normal.Y + normal.Z * normal.Z))
            {
                continue;
            }
            (cx, cy, length) = (normal.X, normal.Y, normal.Norm);
        }
        var across = Math.Sqrt(cx * cx + cy * cy);
        // No qualifying face, or one of zero area, leaves no plan direction to read the panel by.
        if (length <= 0 || across < 1e-12)
        {
            return false;
        }
        var leaf = new Pt(cx / across, cy / across);
        var along = new Pt(-leaf.Y, leaf.X);
        var aligned = 0;
        foreach (var face in part.Faces)
        {
            var normal = Normal(face);
            if (normal.Norm <= 0)
            {
                continue;
            }
            // Every other face must be either parallel to the glass face to within a degree
            // (counted) or square to it to within a degree (its cosine under sin 1°); a face at
            // any angle in between means the panel is not a box standing upright.
            switch (Math.Abs(normal.X * leaf.X + normal.Y * leaf.Y) / Math.Sqrt(
                normal.X * normal.X + normal.Y * normal.Y + normal.Z * normal.Z))
            {
                case var cos when cos >= AlignedCosine:
                    aligned++;
                    break;
                case var cos when cos > SquareSine:
                    return false;
            }
        }
        var vertices = part.Faces.SelectMany(face => face).ToList();
        // Exactly two parallel faces are wanted: the two sides of the glass.
        if (aligned != 2 || vertices.Count == 0)
        {
            return false;
        }
        var endA = vertices.Min(v => along.X * v.X + along.Y * v.Y);
        var endB = vertices.Max(v => along.X * v.X + along.Y * v.Y);
        var facingA = vertices.Min(v => leaf.X * v.X + leaf.Y * v.Y);
        var facingB = vertices.Max(v => leaf.X * v.X + leaf.Y * v.Y);
        // A panel thicker than 10 cm is not read as glass.
        if (facingB - facingA > MaxSlabThicknessFt)
        {
            return false;
        }
        var centre = along * ((endA + endB) / 2) + leaf * ((facingA + facingB) / 2);
        slab = new Slab(
            part,
            WrapHalfTurn(Math.Atan2(along.Y, along.X)),
            centre,
            endB - endA,
            vertices.Min(v => v.Z),
            vertices.Max(v => v.Z));
        return true;
    }
    /// <summary>
    /// Whether the facets' headings agree: within a degree of their circular mean.
    /// </summary>
    private static bool IsFlat(IReadOnlyList<double> headings)
    {
        // Doubling each angle makes a heading and its reverse the same before averaging; halving
        // brings the mean back. For example, 89° and -89° double to 178° and -178°, average to
        // 180°, and halve to 90°, which lies within a degree of both once wrapped.
        var mean = 0.5 * Math.Atan2(headings.Sum(a => Math.Sin(2 * a)), headings.Sum(a => Math.Cos(2 * a)));
        return headings.All(a => Math.Abs(WrapHalfTurn(a - mean)) <= FlatAngle);
    }
    /// <summary>
    /// Groups the glass into facets: slabs of one plane and one heading, which must all be of one
    /// width.
    /// </summary>
    private static bool TryGroupIntoFacets(
        IReadOnlyList<Slab> slabs,
        [NotNullWhen(true)] out List<Facet>? facets,
        out string refusal)
    {
        refusal = string.Empty;
        facets = [];

        foreach (var slab in slabs)
        {
            // A slab joins the first facet that lies within 1 cm and half a degree of it; during
            // this loop a facet's centre is still its first slab's, because centres are averaged
            // only afterwards.
            var match = facets.FirstOrDefault(facet =>
                facet.Centre.DistanceTo(slab.Centre) <= SameFacetFt &&
                Math.Abs(WrapHalfTurn(facet.Heading - slab.Heading)) <= SameHeading);
            if (match == null)
            {
                facets.Add(new Facet(slab));
            }
            else
            {
                match.Slabs.Add(slab);
            }
        }

        foreach (var facet in facets)
        {
            // The width is the median, so one odd panel cannot shift it, and any panel more than 5
            // mm from it refuses the whole wall.
            facet.Length = Median(facet.Slabs.Select(s => s.Length));
            if (facet.Slabs.Any(s => Math.Abs(s.Length - facet.Length) > SameWidthFt))
            {
                refusal = "the glass of one facet is not all of one width";
                return false;
            }
            facet.Centre = new Pt(facet.Slabs.Average(s => s.Centre.X), facet.Slabs.Average(s => s.Centre.Y));
        }
        return true;
    }
    /// <summary>
    /// Orders the facets along the wall as one open chain, gives each the end it is entered at and
    /// the end it is left at, and turns the chain to run from its lower X end.
    /// </summary>
    private static bool TryOrder(List<Facet> facets, out string refusal)
    {
        refusal = ChainRefusal;
        var count = facets.Count;
        // Which end is From depends only on the heading's sign; the end the chain enters at is
        // settled later by Side.
        var ends = facets.Select(f => (
            From: f.Centre - Direction(f.Heading) * (f.Length / 2),
            To: f.Centre + Direction(f.Heading) * (f.Length / 2))).ToList();
        var neighbours = Enumerable.Range(0, count).Select(_ => new List<int>()).ToList();
        for (var i = 0; i < count; i++)
        {
            for (var j = i + 1; j < count; j++)
            {
                if (Gap(i, j) <= ReachFt)
                {
                    neighbours[i].Add(j);
                    neighbours[j].Add(i);
                }
            }
        }
        // A facet touching three others is a branch, not a chain.
        if (neighbours.Any(list => list.Count > 2))
        {
            return false;
        }
        // When every facet has two neighbours the facets close on themselves. Two facets joined to
        // each other have one neighbour each, so they are left to the open-chain check.
        if (count > 2 && neighbours.All(list => list.Count == 2))
        {
            refusal = "its glass facets close a loop";
            return false;
        }
        var chainEnds = Enumerable.Range(0, count).Where(i => neighbours[i].Count == 1).ToList();
        // An open chain has exactly two ends. A lone facet, or facets in separate groups, gives
        // some other count.
        if (chainEnds.Count != 2)
        {
            return false;
        }

        var order = new List<int>();
        var previous = -1;
        // The walk stops at the far end, where next is -1, or once it has taken more steps than
        // there are facets.
        for (var facet = chainEnds[0]; facet >= 0 && order.Count <= count;)
        {
            order.Add(facet);
            // Steps to the neighbour it did not come from.
            var next = neighbours[facet].Where(i => i != previous).Cast<int?>().FirstOrDefault() ?? -1;
            previous = facet;
            facet = next;
        }
        // Any facet not reached by the walk lies off the chain.
        if (order.Count != count)
        {
            return false;
        }
        var ordered = order.Select(i => facets[i]).ToList();
        for (var i = 0; i < count; i++)
        {
            var facet = order[i];
            int start;
            int end;
            if (i == 0)
            {
                // The first facet is left at its end nearer the second facet and entered at the
                // other.
                end = Side(facet, order[1]);
                start = 1 - end;
            }
            else if (i == count - 1)
            {
                // The last facet is entered at its end nearer the one before it and left at the
                // other.
                start = Side(facet, order[i - 1]);
                end = 1 - start;
            }
            else
            {
                start = Side(facet, order[i - 1]);
                end = Side(facet, order[i + 1]);
                // An inner facet whose two neighbours both lie nearest the same one of its ends
                // folds back on itself.
                if (start == end)
                {
                    return false;
                }
            }
            ordered[i].Start = start == 0 ? ends[facet].From : ends[facet].To;
            ordered[i].End = end == 0 ? ends[facet].From : ends[facet].To;
            ordered[i].Direction = (ordered[i].End - ordered[i].Start).Unit();
        }

        var begins = ordered[0].Start;
        var finish = ordered[^1].End;
        // The chain is turned to run from its lower X end, with ties (within 1e-9 ft) broken by
        // lower Y, so the same wall is always read in the same direction.
        if (begins.X > finish.X + 1e-9 || (Math.Abs(begins.X - finish.X) <= 1e-9 && begins.Y > finish.Y))
        {
            ordered.Reverse();
            foreach (var facet in ordered)
            {
                (facet.Start, facet.End) = (facet.End, facet.Start);
                facet.Direction = facet.Direction * -1;
            }
        }
        facets.Clear();
        facets.AddRange(ordered);
        refusal = string.Empty;
        return true;

        // The gap between two facets is the shortest of the four end-to-end distances.
        double Gap(int a, int b) => new[]
        {
            ends[a].From.DistanceTo(ends[b].From),
            ends[a].From.DistanceTo(ends[b].To),
            ends[a].To.DistanceTo(ends[b].From),
            ends[a].To.DistanceTo(ends[b].To)
        }.Min();

        // Returns 0 when this facet's From end is the one nearer the other facet, and 1 otherwise.
        int Side(int own, int other) =>
            Math.Min(ends[own].From.DistanceTo(ends[other].From), ends[own].From.DistanceTo(ends[other].To)) <=
            Math.Min(ends[own].To.DistanceTo(ends[other].From), ends[own].To.DistanceTo(ends[other].To))
                ? 0
                : 1;
    }
    /// <summary>
    /// Fits the chain's joints with straight runs and arcs, and cuts the chain into one piece per
    /// fitted run, each from one joint to a later one.
    /// </summary>
    /// <param name="chain">The facets, in order along the wall.</param>
    /// <param name="pieces">The pieces, with the arc - if there is one - each was fitted as.</param>
    /// <param name="refusal">Why the chain cannot be cut; empty when nothing is wrong.</param>
    private static bool TrySplitIntoPieces(
        Chain chain, [NotNullWhen(true)] out List<Piece>? pieces, out string refusal)
    {
        refusal = ChainRefusal;
        pieces = null;

        // The chain has n + 1 joints, from the first facet's start to the last facet's end.
        var points = chain.Joints.Select(joint => new Vector2(joint.X, joint.Y)).ToList();
        var facets = chain.Facets.Count;

        var path = ArcFitting.FitPath(points, false, TurnSlackDeg);

        var found = new List<Piece>();
        foreach (var element in path)
        {
            int JointAt(Vector2 point)
            {
                var joint = Enumerable.Range(0, points.Count)
                    .OrderBy(i => DistanceVector2.DistanceTo(points[i], point))
                    .First();
                // A fitted end counts only if it lands within 1e-6 ft of a joint; otherwise it
                // gives -1.
                return DistanceVector2.DistanceTo(points[joint], point) <= 1e-6 ? joint : -1;
            }
            var first = JointAt(element.Start);
            var last = JointAt(element.End);
            // Each run has to move forward along the chain and begin at the joint where the one
            // before it ended.
            if (first < 0 || last <= first || (found.Count > 0 && found[^1].Last != first))
            {
                return false;
            }
            found.Add(new Piece(first, last, element as FittedArc));
        }
        // Taken together, the pieces have to cover the chain from joint 0 to joint n.
        if (found.Count == 0 || found[0].First != 0 || found[^1].Last != facets)
        {
            return false;
        }
        pieces = found;
        return true;
    }
    /// <summary>
    /// Takes the bars: an upright at one of the joints, a rail along one facet.
    /// </summary>
    private static bool TryAssignBars(
        IReadOnlyList<CurtainWallPart> parts,
        Chain chain,
        [NotNullWhen(true)] out List<Rail>? rails,
        [NotNullWhen(true)] out List<UprightBar>? bars,
        out string refusal)
    {
        rails = [];
        bars = [];
        refusal = string.Empty;

        foreach (var bar in parts.Where(p => p.Kind == CurtainWallPartKind.Bar))
        {
            var vertices = bar.Faces.SelectMany(face => face).ToList();
            if (vertices.Count == 0)
            {
                refusal = "a bar has no geometry";
                return false;
            }
            var center = new Pt(vertices.Average(v => v.X), vertices.Average(v => v.Y));
            var height = vertices.Max(v => v.Z) - vertices.Min(v => v.Z);
            var span = Math.Max(
                vertices.Max(v => v.X) - vertices.Min(v => v.X),
                vertices.Max(v => v.Y) - vertices.Min(v => v.Y));
            // A bar counts as upright when it is at least three times as tall as it is wide in
            // plan, and as a rail when it is at least three times as long as it is tall. For
            // example, a bar 0.2 ft by 0.2 ft and 3 ft tall is upright, and a bar 0.8 ft by 0.8 ft
            // and 1 ft tall is neither.
            if (height >= 3 * span)
            {
                // An upright stands at a joint.
                var joint = Enumerable.Range(0, chain.Joints.Length)
                    .OrderBy(k => chain.Joints[k].DistanceTo(center)).First();
                // An upright has to stand within 15 cm of the nearest joint.
                if (chain.Joints[joint].DistanceTo(center) > ReachFt)
                {
                    refusal = "a bar stands away from the joints of the glass";
                    return false;
                }
                var facet = FacetOfBar(bar, joint, chain);
                if (facet < 0)
                {
                    refusal = "a bar is not square to the facets it stands between";
                    return false;
                }
                bars.Add(new UprightBar(bar, joint, facet));
            }
            else if (span >= 3 * height)
            {
                // A transom lies along one facet.
                var facet = Enumerable.Range(0, chain.Facets.Count)
                    .OrderBy(k => chain.Facets[k].Centre.DistanceTo(center)).First();
                // A rail's centre has to lie within half the width of the facet whose centre is
                // nearest to it.
                if (chain.Facets[facet].Centre.DistanceTo(center) > chain.Facets[facet].Length / 2)
                {
                    refusal = "a rail does not lie along one facet";
                    return false;
                }
                rails.Add(new Rail(bar, facet));
            }
            else
            {
                refusal = "a bar is neither vertical nor horizontal";
                return false;
            }
        }
        return true;
    }
    /// <summary>
    /// The facet an upright at a joint is square to: the facet that begins or the one that ends at
    /// the joint, whichever its broadest side face is squarer to; -1 if neither is within a degree.
    /// </summary>
    private static int FacetOfBar(CurtainWallPart bar, int joint, Chain chain)
    {
        var length = 0.0;
        double cx = 0, cy = 0;
        foreach (var face in bar.Faces)
        {
            var normal = Normal(face);
            // Of the bar's faces whose normal is near level, the largest is taken as its broadest
            // side, in the same way as for glass.
            if (normal.Norm <= length || Math.Abs(normal.Z) >= 0.2 * Math.Sqrt(
                    normal.X * normal.X + normal.Y * normal.Y + normal.Z * normal.Z))
            {
                continue;
            }
            (cx, cy, length) = (normal.X, normal.Y, normal.Norm);
        }
        if (length <= 0)
        {
            return -1;
        }
        var angle = Math.Atan2(cy, cx);

        var candidates = new List<int>();
        // Joint k begins facet k and ends facet k - 1. The first joint therefore has only facet 0
        // to choose from, and the last joint only facet n - 1.
        if (joint < chain.Facets.Count)
        {
            candidates.Add(joint);
        }
        if (joint > 0)
        {
            candidates.Add(joint - 1);
        }
        var facet = candidates.OrderBy(i => Angle(chain.Facets[i])).First();
        // Wrapping into a quarter turn lets the side face be either along the facet or square to
        // it; the bar is tested only against a 90° grid, to within a degree.
        return Angle(chain.Facets[facet]) <= FlatAngle ? facet : -1;

        double Angle(Facet f) => Math.Abs(WrapQuarterTurn(
            angle - Math.Atan2(f.Direction.Y, f.Direction.X)));
    }
    /// <summary>
    /// A part set in the flat: its X runs along the wall, its Y across it, its Z the height.
    /// </summary>
    private static CurtainWallPart Unfold(CurtainWallPart part, Facet facet) => part with
    {
        Faces = part.Faces.Select(face => (IReadOnlyList<Vector3>)face.Select(vertex =>
        {
            var offset = new Pt(vertex.X, vertex.Y) - facet.Centre;
            // X is the distance along the unfolded chain and Y is the signed distance to the left
            // of the facet; the height is kept.
            return new Vector3(facet.Offset + offset.Dot(facet.Direction), offset.Dot(facet.Left), vertex.Z);
        }).ToList()).ToList()
    };

    /// <summary>
    /// The 3D point of an unfolded one, set back through the facet of the piece its X falls in.
    /// </summary>
    private static Vector3 ToWorld(Vector3 unfolded, Chain chain, Piece piece)
    {
        // The clamp keeps points that lie past a piece's end joints on that piece's own end
        // facets.
        var facet = chain.Facets[Math.Clamp(chain.IndexAt(unfolded.X), piece.First, piece.Last - 1)];
        var point = facet.Centre + facet.Direction * (unfolded.X - facet.Offset) + facet.Left * unfolded.Y;
        return new Vector3(point.X, point.Y, unfolded.Z);
    }

    /// <summary>
    /// Whether the frames agree on their bar widths and heights, border bars, depth and material,
    /// or are all missing.
    /// </summary>
    private static bool HaveTheSameBars(IReadOnlyList<CurtainWallFrame> frames)
    {
        // Expects at least one frame; results always hold one per piece, and there is at least one
        // piece.
        var first = frames[0];
        // All frames must be missing, or all must be present and agree; a missing border width
        // counts as the plain bar width.
        return frames.All(frame => (frame is null) == (first is null) && (frame is null || (
            Math.Abs(frame.VerticalWidthFt - first!.VerticalWidthFt) <= SameBarFt &&
            Math.Abs(frame.HorizontalHeightFt - first.HorizontalHeightFt) <= SameBarFt &&
            Math.Abs(frame.DepthFt - first.DepthFt) <= SameBarFt &&
            Math.Abs((frame.BorderVerticalWidthFt ?? frame.VerticalWidthFt) -
                     (first.BorderVerticalWidthFt ?? first.VerticalWidthFt)) <= SameBarFt &&
            Math.Abs((frame.BorderHorizontalHeightFt ?? frame.HorizontalHeightFt) -
                     (first.BorderHorizontalHeightFt ?? first.HorizontalHeightFt)) <= SameBarFt &&
            frame.Material?.Name == first.Material?.Name)));
    }
    /// <summary>
    /// Whether the pieces agree on their base level, their height and the levels of their rails.
    /// </summary>
    private static bool HaveTheSameRows(IReadOnlyList<CurtainWallDerivation> results)
    {
        var first = results[0].Geometry;
        var firstSegment = first.CurtainWallSegments[0];
        var firstRails = (first.Transoms ?? []).Select(rail => rail.ElevationFt).Order().ToList();
        return results.All(result =>
        {
            var segment = result.Geometry.CurtainWallSegments[0];
            var rails = (result.Geometry.Transoms ?? []).Select(rail => rail.ElevationFt).Order().ToList();
            // Rail levels are compared in sorted order, so only their heights count, not the order
            // they came in.
            return Math.Abs(segment.Start.Z - firstSegment.Start.Z) <= SameBarFt &&
                   Math.Abs(segment.Height - firstSegment.Height) <= SameBarFt &&
                   rails.Count == firstRails.Count &&
                   Enumerable.Zip(rails, firstRails).All(pair => Math.Abs(pair.First - pair.Second) <= SameBarFt);
        });
    }
    /// <summary>
    /// Assembles the wall from its pieces: each piece's segment set back into plan - along its arc
    /// when it has one - with its posts, transoms and cells, and the first piece's frame.
    /// </summary>
    private static CurtainWallDerivation Assemble(
        Chain chain,
        IReadOnlyList<Piece> pieces,
        IReadOnlyList<CurtainWallDerivation> results,
        Material? wallGlass)
    {
        var segments = new List<CurtainWallSegment>();
        var posts = new List<CurtainWallMullionPost>();
        var transoms = new List<CurtainWallTransom>();
        var emptyCells = new List<CurtainWallEmptyCell>();
        var glassCells = new List<CurtainWallGlassCell>();
        var corners = new List<Vector3>();
        var descriptions = new List<string>();

        for (var i = 0; i < pieces.Count; i++)
        {
            var piece = pieces[i];
            var derived = results[i].Geometry.CurtainWallSegments[0];
            var isLast = i == pieces.Count - 1;

            Vector3 Env(double angle) => ArcMath.PointOnCircle(piece.Arc!.Center, piece.Arc.Radius, angle)
                .As3D(derived.Start.Z);
            var outline = new List<Vector3>();
            if (piece.Arc is { } arc)
            {
                var turn = Math.Sign(arc.SignedSweepRadians);
                // The derived segment can reach past the piece's joints. That excess, measured
                // along the unfolded chain, is turned into an angle through the radius; for
                // example, a start 0.5 ft before the joint on a 10 ft radius moves the start angle
                // 0.05 rad back against the turn.
                var start = ArcMath.AngleOf(arc.Center, arc.Start) -
                            turn * (chain.UnfoldedJoints[piece.First] - derived.Start.X) / arc.Radius;
                var end = ArcMath.AngleOf(arc.Center, arc.Start) + arc.SignedSweepRadians +
                          turn * (derived.End.X - chain.UnfoldedJoints[piece.Last]) / arc.Radius;
                segments.Add(new CurtainWallSegment(Env(start), Env(end), derived.Height, derived.LevelOffset,
                    Env((start + end) / 2), isLast));
                // The steps run from 0 to 16 inclusive, giving 17 points that include both ends.
                for (var step = 0; step <= ArcSamples; step++)
                {
                    outline.Add(Env(start + (end - start) * step / ArcSamples));
                }
                descriptions.Add($"an arc of radius {arc.Radius / FeetPerMetre:F2} m and " +
                                 $"{Math.Abs(arc.SignedSweepRadians) / Degree:F1} degrees");
            }
            else
            {
                segments.Add(new CurtainWallSegment(
                    ToWorld(derived.Start, chain, piece), ToWorld(derived.End, chain, piece), derived.Height,
                    derived.LevelOffset, null, isLast));
                outline.Add(segments[^1].Start);
                outline.Add(segments[^1].End);
                descriptions.Add("a straight run");
            }
            corners.AddRange(outline);

            var geometry = results[i].Geometry;
            posts.AddRange((geometry.MullionPosts ?? []).Select(post => post with
            {
                Position = ToWorld(post.Position, chain, piece)
            }));
            transoms.AddRange((geometry.Transoms ?? [])
                .Where(transom => transoms.All(known => Math.Abs(known.ElevationFt - transom.ElevationFt) > 1e-3))
                .Select(transom => transom with { Position = ToWorld(transom.Position, chain, piece) }));
            emptyCells.AddRange((geometry.EmptyCells ?? []).Select(cell => cell with
            {
                Centre = ToWorld(cell.Centre, chain, piece)
            }));
            glassCells.AddRange((geometry.GlassCells ?? []).Select(cell => cell with
            {
                Centre = ToWorld(cell.Centre, chain, piece)
            }));
        }

        // The plan extent comes from the arc samples and segment ends, and the height extent from
        // the segment bases and tops.
        var box = new AxisAlignedBox3(
            new Vector3(corners.Min(p => p.X), corners.Min(p => p.Y), segments.Min(s => s.Start.Z)),
            new Vector3(corners.Max(p => p.X), corners.Max(p => p.Y), segments.Max(s => s.Start.Z + s.Height)));

        var wallGeometry = new CurtainWallGeometry(
            Tekla.Common.Geometry.AffineTransform3.Identity,
            GeometryType.CurtainWall,
            wallGlass ?? results[0].Geometry.Material,
            string.Empty,
            box,
            1,
            segments,
            posts,
            transoms,
            results[0].Geometry.Frame,
            emptyCells.Count > 0 ? emptyCells : null,
            glassCells.Count > 0 ? glassCells : null);

        var summary = $"{chain.Facets.Count} glass facet(s) in {pieces.Count} piece(s): " +
                      string.Join("; ", pieces.Select((piece, i) =>
                          $"{descriptions[i]} of {piece.Last - piece.First} facet(s), {results[i].Summary}"));
        return new CurtainWallDerivation(
            wallGeometry, results.SelectMany(r => r.UsedPartIds).Distinct().ToList(), summary);
    }
    /// <summary>The material of most of the glass, by area; null if none of it has one.</summary>
    private static Material? MaterialOfMostArea(IEnumerable<Slab> slabs) =>
        slabs.Where(slab => slab.Part.Material != null)
            .GroupBy(slab => slab.Part.Material!.Name)
            .OrderByDescending(group => group.Sum(slab => slab.Length * (slab.Z1 - slab.Z0)))
            .Select(group => group.First().Part.Material)
            .FirstOrDefault();

    /// <summary>A heading, as a unit vector along it.</summary>
    private static Pt Direction(double heading) => new(Math.Cos(heading), Math.Sin(heading));
    /// <summary>A face's Newell normal, whose length is twice its area, and the area itself.</summary>
    private static (double X, double Y, double Z, double Norm) Normal(IReadOnlyList<Vector3> face)
    {
        var ax = 0.0; var ay = 0.0; var az = 0.0;
        for (var i = 0; i < face.Count; i++)
        {
            var a = face[i];
            var b = face[(i + 1) % face.Count];
            // Newell's sum works for any planar polygon, convex or not, and for either winding,
            // which sets only the normal's sign.
            ax += (a.Y - b.Y) * (a.Z + b.Z);
            ay += (a.Z - b.Z) * (a.X + b.X);
            az += (a.X - b.X) * (a.Y + b.Y);
        }
        // Half the normal's length is the face's area.
        return (ax, ay, az, Math.Sqrt(ax * ax + ay * ay + az * az) / 2);
    }
    /// <summary>An angle wrapped into [-π/2, π/2].</summary>
    private static double WrapHalfTurn(double angle) => angle - Math.PI * Math.Round(angle / Math.PI);
    /// <summary>An angle wrapped into [-π/4, π/4].</summary>
    private static double WrapQuarterTurn(double angle) => angle - Math.PI / 2 * Math.Round(angle / (Math.PI / 2));
    /// <summary>The median of the values: the upper middle one when their count is even.</summary>
    private static double Median(IEnumerable<double> values)
    {
        var ordered = values.OrderBy(v => v).ToList();
        // Never called on an empty set here, since every facet is made with one slab.
        return ordered[ordered.Count / 2];
    }

    /// <summary>
    /// One glass panel read as a flat vertical slab: its heading along the wall, the middle of its
    /// plan, its width, and the levels of its bottom and top.
    /// </summary>
    private sealed record Slab(CurtainWallPart Part, double Heading, Pt Centre, double Length, double Z0,
        double Z1);

    /// <summary>
    /// A flat facet of the chain: the glass panels that lie in one plane.
    /// </summary>
    private sealed class Facet
    {
        /// <summary>A facet with its first panel; the rest are added as they are matched.</summary>
        public Facet(Slab first)
        {
            Slabs = [first];
            Centre = first.Centre;
            Heading = first.Heading;
            Length = first.Length;
        }
        /// <summary>The panels of this facet.</summary>
        public List<Slab> Slabs
        {
            get;
        }
        /// <summary>The middle of its plan: the mean of its panels'.</summary>
        public Pt Centre
        {
            get; set;
        }
        /// <summary>Its heading along the wall.</summary>
        public double Heading
        {
            get;
        }
        /// <summary>Its glass width: the median of its panels' - they must agree.</summary>
        public double Length
        {
            get; set;
        }
        /// <summary>The end the chain enters it at.</summary>
        public Pt Start
        {
            get; set;
        }
        /// <summary>The end the chain leaves it at.</summary>
        public Pt End
        {
            get; set;
        }
        /// <summary>A unit vector along the wall, pointing the way the chain runs.</summary>
        public Pt Direction
        {
            get; set;
        }
        /// <summary>A unit vector across the wall, to the left of its direction.</summary>
        public Pt Left => new(-Direction.Y, Direction.X);
        /// <summary>Where its middle lies along the unfolded chain.</summary>
        public double Offset
        {
            get; set;
        }
    }

    /// <summary>
    /// The ordered facets of one wall and the joints between them.
    /// </summary>
    private sealed class Chain
    {
        /// <summary>The facets in order, with their joints: n + 1 points from the first's start to the last's end.</summary>
        public Chain(IReadOnlyList<Facet> facets)
        {
            Facets = facets;

            // Each inner joint is the middle of the gap between two neighbouring facets' ends.
            var count = facets.Count;
            // The gaps list holds count - 1 entries, one between each pair of neighbouring facets.
            var gaps = Enumerable.Range(0, count - 1)
                .Select(k => facets[k + 1].Start.DistanceTo(facets[k].End)).ToList();
            Joints = new Pt[count + 1];
            Joints[0] = facets[0].Start;
            for (var k = 1; k < count; k++)
            {
                Joints[k] = (facets[k - 1].End + facets[k].Start) * 0.5;
            }
            Joints[count] = facets[^1].End;

            // Unfolded, each facet keeps its width and the gap to the one before it; an inner
            // joint lies in the middle of its gap.
            UnfoldedJoints = new double[count + 1];
            // Joint 0 sits at unfolded 0 and is left at its default value.
            facets[0].Offset = facets[0].Length / 2;
            for (var k = 1; k < count; k++)
            {
                facets[k].Offset = facets[k - 1].Offset + facets[k - 1].Length / 2 + gaps[k - 1] +
                                   facets[k].Length / 2;
                // For example, two facets each 4 ft wide with a 0.1 ft gap have offsets of 2 ft
                // and 6.1 ft, and the joint between them falls at 4.05 ft.
                UnfoldedJoints[k] = facets[k - 1].Offset + facets[k - 1].Length / 2 + gaps[k - 1] / 2;
            }
            UnfoldedJoints[count] = facets[^1].Offset + facets[^1].Length / 2;
        }
        /// <summary>The facets, in order along the wall.</summary>
        public IReadOnlyList<Facet> Facets
        {
            get;
        }
        /// <summary>The joints between them, n + 1 points.</summary>
        public Pt[] Joints
        {
            get;
        }
        /// <summary>Where each joint lands when the chain is unfolded flat.</summary>
        public double[] UnfoldedJoints
        {
            get;
        }
        /// <summary>The facet an unfolded X falls in: the one that begins at the last joint it has passed.</summary>
        public int IndexAt(double unfolded)
        {
            var index = 0;
            // An X lying exactly on a joint belongs to the facet that begins there; an X beyond
            // the last joint stays in the last facet.
            while (index + 1 < Facets.Count && unfolded >= UnfoldedJoints[index + 1])
            {
                index++;
            }
            return index;
        }
    }

    /// <summary>A range of facets the wall runs as one piece - straight, or along one circle.</summary>
    private sealed record Piece(int First, int Last, FittedArc? Arc);

    /// <summary>An upright at a joint, and the facet it is square to.</summary>
    private sealed record UprightBar(CurtainWallPart Part, int Joint, int Facet);

    /// <summary>A rail lying along one facet of the chain: its part and which facet it belongs to.</summary>
    private sealed record Rail(CurtainWallPart Part, int Facet);

    /// <summary>A point or vector in plan, in feet.</summary>
    private readonly record struct Pt(double X, double Y)
    {
        /// <summary>The vector sum of two vectors.</summary>
        public static Pt operator +(Pt a, Pt b) => new(a.X + b.X, a.Y + b.Y);
        /// <summary>The vector difference of two vectors.</summary>
        public static Pt operator -(Pt a, Pt b) => new(a.X - b.X, a.Y - b.Y);
        /// <summary>The vector scaled by a factor.</summary>
        public static Pt operator *(Pt a, double factor) => new(a.X * factor, a.Y * factor);
        /// <summary>The dot product of two vectors.</summary>
        public double Dot(Pt other) => X * other.X + Y * other.Y;
        /// <summary>The vector's length.</summary>
        public double Length => Math.Sqrt(X * X + Y * Y);
        /// <summary>The distance between two points.</summary>
        public double DistanceTo(Pt other) => (this - other).Length;
        /// <summary>The vector one long in the same direction.</summary>
        public Pt Unit() => this * (1 / Length);
    }
}
