using System;
using System.Collections.Generic;
using System.Linq;
using Tekla.Common.Geometry;

namespace Brimeto.Valnotec.SolreLioToRevit.Domain.BIM;

/// <summary>
/// Two profiles over one span, as one outline: <c>head</c> runs along the upper
/// edge, <c>foot</c> along the lower, each in ascending order.
/// </summary>
public static class WallProfileOutline
{
	public static WallProfileShape? Build(IReadOnlyList<Vector2>? head, IReadOnlyList<Vector2>? foot,
		double from, double to, double bottom, double top)
		=> Build(head, foot, from, to, bottom, top, out _);

	/// <summary>The least height the head keeps above the foot.</summary>
	const double MinHeight = 0.1;

	/// <summary>How far a profile may stray from its bound and still count as level with it.</summary>
	const double LevelTolerance = 0.05;

	/// <summary>Steps in a profile narrower than this are made vertical.</summary>
	const double StepWidth = 0.005;

	/// <summary>The shortest edge the outline keeps.</summary>
	const double MinEdge = 0.01;

	/// <summary>How far a corner may lie off the line through its neighbours and still
	/// count as on it.</summary>
	const double OnALine = 1e-06;

	/// <summary>The least distance a curve must keep from the outline's edges to count
	/// as enclosed.</summary>
	const double Clearance = 0.01;

	/// <summary>The height difference under which the head counts as standing on the foot,
	/// and the rise over which a foot or a lifted head counts as raised.</summary>
	const double RaisedFootTolerance = 0.05;

	/// <summary>How far in from an insert's ends the test starts.</summary>
	const double Inset = 0.01;

	/// <summary>Two points at the same x: identical, give or take floating point.</summary>
	const double SameAlong = 1e-09;

	/// <summary>
	/// <paramref name="head"/> and <paramref name="foot"/> as one outline — the foot going
	/// out, the head coming back — clamped to <paramref name="from"/>..<paramref name="to"/>,
	/// or <c>null</c> when there's no span, a profile has under two points, both profiles
	/// lie at their bounds, or the outline cannot be tidied (then
	/// <paramref name="unmakeable"/> is set). A missing profile stands level at its bound.
	/// </summary>
	public static WallProfileShape? Build(IReadOnlyList<Vector2>? head, IReadOnlyList<Vector2>? foot,
		double from, double to, double bottom, double top, out bool unmakeable)
	{
		unmakeable = false;
		// The negated comparison also rejects NaN bounds. A null profile passes the check and is
		// replaced by a level line below.
		if (!(to > from) || head is { Count: < 2 } || foot is { Count: < 2 })
			return null;

		var headCurve = head is null ? Level(from, to, top) : Prepare(head, from, to);
		var footCurve = foot is null ? Level(from, to, bottom) : Prepare(foot, from, to);
		// Both profiles at their bounds: nothing to build.
		if (headCurve.All(p => Math.Abs(p.Y - top) <= LevelTolerance)
			&& footCurve.All(p => Math.Abs(p.Y - bottom) <= LevelTolerance))
			return null;

		// An end where the head comes down onto the foot is pinned to the foot.
		bool holdFromFoot = headCurve[0].Y - footCurve[0].Y <= RaisedFootTolerance;
		// Each end is tested on its own, so one end can be pinned while the other stays clear.
		bool holdToFoot = headCurve[headCurve.Count - 1].Y - footCurve[footCurve.Count - 1].Y <= RaisedFootTolerance;
		if (holdFromFoot)
			headCurve[0] = new Vector2(headCurve[0].X, footCurve[0].Y);
		if (holdToFoot)
			headCurve[headCurve.Count - 1] = new Vector2(headCurve[headCurve.Count - 1].X, footCurve[footCurve.Count - 1].Y);

		// The foot in order, then the head's corners back the other way.
		var (steps, raisedFoot) = HoldAboveFoot(headCurve, footCurve, holdFromFoot, holdToFoot);
		// The foot runs ascending in x. Appending the head reversed closes the loop back toward
		// from.
		var outline = footCurve.Select(p => new Corner(p.X, p.Y, false)).ToList();
		foreach (var point in Enumerable.Reverse(steps))
			outline.Add(point);

		var tidy = Tidy(outline, from, to);
		if (tidy is null)
		{
			unmakeable = true;
			return null;
		}

		// Start at the first foot corner following a head corner.
		var builder = Enumerable.Range(0, tidy.Count)
			.FirstOrDefault(i => !tidy[i].OnHead && tidy[(i + tidy.Count - 1) % tidy.Count].OnHead);

		return new WallProfileShape(
			Enumerable.Range(0, tidy.Count)
				.Select(k => tidy[(builder + k) % tidy.Count])
				.Select(c => new Vector2(Math.Clamp(c.X, from, to), c.Y))
				.ToList(),
			raisedFoot);
	}

	/// <summary>
	/// The lowest and highest the outline's foot stands over <c>from..to</c>, or
	/// <c>null</c> where the outline does not reach there.
	/// </summary>
	public static (double Bottom, double Top)? FootBetween(IReadOnlyList<Vector2> outline, double from, double to)
		=> Between(outline, from, to, head: false);

	public static (double Bottom, double Top)? HeadBetween(IReadOnlyList<Vector2> outline, double from, double to)
		=> Between(outline, from, to, head: true);

	/// <summary>
	/// How far <c>level</c> stands outside <c>range</c>, or <c>0</c> inside it.
	/// </summary>
	public static double Outside((double Bottom, double Top) range, double level)
		=> level > range.Top ? level - range.Top
			: level < range.Bottom ? level - range.Bottom
			: 0;

	/// <summary>
	/// Whether <paramref name="outline"/> surrounds <c>curve</c>: every stretch of the curve
	/// keeps more than <see cref="Clearance"/> from every edge of the outline, and its first
	/// point lies inside. An empty <c>curve</c> is enclosed.
	/// </summary>
	public static bool Encloses(IReadOnlyList<Vector2> outline, IReadOnlyList<Vector2> curve)
	{
		if (curve.Count == 0)
			return true;
		if (outline.Count < 3)
			return false;
		// A single-point curve is tested as one zero-length stretch from the point to itself.
		for (int i = 0; i < Math.Max(1, curve.Count - 1); i++)
		{
			var from = curve[i];
			var to = curve[Math.Min(i + 1, curve.Count - 1)];
			// This checks every outline edge, including the closing one from the last corner back
			// to the first.
			for (int j = 0; j < outline.Count; j++)
				if (SegmentDistance(from, to, outline[j], outline[(j + 1) % outline.Count]) <= Clearance)
					return false;
		}
		return Contains(outline, curve[0]);
	}

	/// <summary>
	/// Whether <paramref name="insert"/> reaches below the outline's foot where that foot,
	/// at its highest between the insert's ends, stands above <paramref name="bottom"/>.
	/// </summary>
	public static bool InsertOverRaisedFoot(IReadOnlyList<Vector2> outline, double bottom, WallInsertExtent insert)
	{
		double from = insert.From + Inset;
		double to = insert.To - Inset;
		// An insert narrower than twice Inset is tested at its middle alone.
		if (from > to)
			from = to = (insert.From + insert.To) / 2;
		(double Bottom, double Top)? between = FootBetween(outline, from, to);

		// Only the highest foot between the ends is compared. The insert must dip more than the
		// tolerance below it.
		return between is (_, { } foot) && foot > bottom + RaisedFootTolerance && insert.Bottom < foot - RaisedFootTolerance;
	}

	static List<Vector2> Level(double from, double to, double level) =>
		[new(from, level), new(to, level)];

	/// <summary>
	/// A profile as a curve over the wire: sorted, simplified, trimmed to the bounds and
	/// simplified again, with any step narrower than <see cref="StepWidth"/> made vertical.
	/// </summary>
	static List<Vector2> Prepare(IReadOnlyList<Vector2> samples, double from, double to)
	{
		// Sorting comes first because Simplify and Trim rely on ascending x.
		var curve = Simplify(samples.OrderBy(p => p.X).ToList());

		// Trimming adds bound points that can fall on a line with their neighbours, hence the
		// second pass.
		curve = Simplify(Trim(curve, from, to));

		// A step this narrow stands vertical at its middle, each side keeping its height.
		for (int i = 0; i + 1 < curve.Count; i++)
			if (curve[i + 1].X - curve[i].X <= StepWidth)
			{
				// Both ends of the narrow step move to its middle x and keep their own heights.
				// For example, corners at 1.000 and 1.004 both move to 1.002, which leaves a
				// vertical edge.
				double middle = (curve[i].X + curve[i + 1].X) / 2;
				curve[i] = new(middle, curve[i].Y);
				curve[i + 1] = new(middle, curve[i + 1].Y);
			}
		return curve;
	}

	/// <summary>
	/// The head's corners, each lifted to at least <see cref="MinHeight"/> above the foot,
	/// with a corner wherever the head crosses that clearance; and whether any corner was
	/// lifted by more than <see cref="RaisedFootTolerance"/>. Ends pinned to the foot are
	/// left out.
	/// </summary>
	static (List<Corner> Steps, bool Raised) HoldAboveFoot(List<Vector2> head, List<Vector2> foot, bool pointAtFrom, bool pointAtTo)
	{
		// Every x either curve has a corner at, once.
		var xs = new List<double>();
		// The sorted, merged xs from both curves. Points within SameAlong of the previously kept x
		// are folded into it.
		foreach (double x in head.Concat(foot).Select(p => p.X).OrderBy(x => x))
			if (xs.Count == 0 || x - xs[^1] > SameAlong)
				xs.Add(x);
		var steps = new List<Corner>();
		double widest = 0;
		for (int i = 0; i < xs.Count; i++)
		{
			double x = xs[i];
			if (i > 0)
			{
				// Where the head crosses the clearance line between two xs, a corner at the crossing.
				double prev = xs[i - 1];
				double headBefore = LevelAt(head, prev, after: true);
				double headAfter = LevelAt(head, x, after: false);
				double gapBefore = headBefore - LevelAt(foot, prev, after: true) - MinHeight;
				double gapAfter = headAfter - LevelAt(foot, x, after: false) - MinHeight;
				// The product is negative only on a strict change of sign. A head that just
				// touches the clearance line adds no extra corner here.
				if (gapBefore * gapAfter < 0)
				{
					// Fraction of the way from prev to x where the gap reaches zero. For example,
					// a gapBefore of 0.2 and a gapAfter of -0.2 give 0.5, so the corner sits
					// midway and its height is interpolated the same way.
					double at = gapBefore / (gapBefore - gapAfter);
					steps.Add(new Corner(prev + at * (x - prev), headBefore + at * (headAfter - headBefore), true));
				}
			}
			// Pinned ends already sit on the foot. Adding a lifted corner there would put the head
			// back above the foot at that end.
			if ((i == 0 && pointAtFrom) || (i == xs.Count - 1 && pointAtTo))
				continue;
			double fBefore = LevelAt(foot, x, after: false);
			double fAfter = LevelAt(foot, x, after: true);
			double insideTop = Math.Max(fBefore, fAfter) + MinHeight;
			double hBefore = LevelAt(head, x, after: false);
			double hAfter = LevelAt(head, x, after: true);
			// At a corner the head may jump, so the heights just before and just after x are each
			// lifted to insideTop separately. For example, a foot stepping from 1.0 to 1.5 gives
			// an insideTop of 1.6. A head going from 2.0 to 1.55 then yields corners at 2.0 and
			// 1.6, and widest becomes 0.05.
			double outside = Math.Max(hBefore, insideTop);
			double inside = Math.Max(hAfter, insideTop);
			// Only the largest lift counts toward Raised, so one deep lift marks the whole outline
			// as raised.
			widest = Math.Max(widest, Math.Max(outside - hBefore, inside - hAfter));
			steps.Add(new Corner(x, outside, true));
			// A second corner only where the lifted before and after heights differ, which keeps a
			// vertical step at x.
			if (Math.Abs(inside - outside) > SameAlong)
				steps.Add(new Corner(x, inside, true));
		}
		return (steps, widest > RaisedFootTolerance);
	}

	/// <summary>
	/// The height <c>line</c> holds at <c>x</c>: at corners there, the last one's when
	/// <c>after</c> and the first one's otherwise; between corners, interpolated; past
	/// either end, that end's height.
	/// </summary>
	static double LevelAt(List<Vector2> line, double x, bool after)
	{
		// With several corners at one x, first and last choose the height on either side of a
		// vertical step.
		int first = -1, last = -1;
		for (int i = 0; i < line.Count; i++)
			if (Math.Abs(line[i].X - x) <= SameAlong)
			{
				if (first < 0)
					first = i;
				last = i;
			}
		if (first >= 0)
			return line[after ? last : first].Y;
		if (x < line[0].X)
			return line[0].Y;
		for (int i = 0; i + 1 < line.Count; i++)
			if (x < line[i + 1].X)
				return line[i].Y + ((line[i + 1].Y - line[i].Y) * (x - line[i].X) / (line[i + 1].X - line[i].X));
		return line[^1].Y;
	}

	/// <summary>
	/// The loop with no corner on a line and no edge shorter than <see cref="MinEdge"/>, or
	/// <c>null</c> where dropping corners would leave it crossing itself or under three corners.
	/// </summary>
	static List<Corner>? Tidy(List<Corner> corners, double from, double to)
	{
		// Every removal restarts the search. If the loop falls below three corners, it cannot be
		// tidied.
		while (corners.Count >= 3)
		{
			int on = FindCornerOnALine(corners);
			if (on < 0)
			{
				int? shortest = FindShortEdge(corners);
				if (shortest is { } i)
				{
					int j = (i + 1) % corners.Count;
					// The edge joins i to j, the next corner along the loop wrapping at the end,
					// and only one of the two is dropped.
					on = CornerToGiveUp(corners[i], corners[j], from, to) ? i : j;

					// Dropping the other corner instead when that one would leave a crossing.
					if (!LeavesSimple(corners, on))
					{
						// Where neither removal keeps the loop simple, the whole outline is given
						// up.
						on = on == i ? j : i;
						if (!LeavesSimple(corners, on))
							return null;
					}
				}
			}
			// Neither a corner on a line nor a short edge is left, so the loop is finished.
			if (on < 0)
				return corners;
			corners.RemoveAt(on);
		}
		return null;
	}

	/// <summary>
	/// A corner lying on the line through its neighbours, or whose neighbours coincide;
	/// <c>-1</c> where there is none.
	/// </summary>
	static int FindCornerOnALine(List<Corner> corners)
	{
		for (int i = 0; i < corners.Count; i++)
		{
			var from = ToVector(corners[(i + corners.Count - 1) % corners.Count]);
			var to = ToVector(corners[(i + 1) % corners.Count]);
			// Coinciding neighbours make the corner a spike out and back, which is dropped like a
			// corner on a line.
			if (from.DistanceTo(to) < SameAlong || DistanceToLine(ToVector(corners[i]), from, to) <= OnALine)
				return i;
		}
		return -1;
	}

	/// <summary>
	/// The shortest edge, where it is shorter than <see cref="MinEdge"/>; otherwise <c>null</c>.
	/// </summary>
	static int? FindShortEdge(List<Corner> corners)
	{
		// Starting at MinEdge means only edges strictly shorter than it are reported, and the
		// shortest of those wins.
		double worst = MinEdge;
		int? at = null;
		for (int i = 0; i < corners.Count; i++)
		{
			double length = ToVector(corners[i]).DistanceTo(ToVector(corners[(i + 1) % corners.Count]));
			if (length >= worst)
				continue;
			worst = length;
			at = i;
		}
		return at;
	}

	/// <summary>
	/// Whether <c>a</c> rather than <c>b</c> is the corner to give up: the one off the
	/// span's ends, else the one on the head, else the one further in.
	/// </summary>
	static bool CornerToGiveUp(Corner a, Corner b, double from, double to)
	{
		// A corner within SameAlong of either bound counts as on an end.
		bool onTheEnd(Corner c) => c.X <= from + SameAlong || c.X >= to - SameAlong;
		if (onTheEnd(a) != onTheEnd(b))
			return !onTheEnd(a);

		// Both on one side: keep the one further out, the higher on the head, the
		// lower on the foot.
		if (a.OnHead != b.OnHead)
			return a.OnHead;
		// For equal heights within SameAlong, b is the one given up.
		return !(a.OnHead ? a.Y >= b.Y - SameAlong : a.Y <= b.Y + SameAlong);
	}

	/// <summary>
	/// Whether <c>corners</c> without the <c>drop</c>th corner is still a simple loop: no two
	/// edges crossing and no corner lying on another edge.
	/// </summary>
	static bool LeavesSimple(List<Corner> corners, int drop)
	{
		// The list skips the dropped corner, so its two neighbours are now joined by one edge.
		var insert = corners.Where((_, i) => i != drop).Select(ToVector).ToList();

		// Edges sharing a corner only meet wrongly where a far end lies on the other edge.
		for (int i = 0; i < insert.Count; i++)
			for (int j = i + 1; j < insert.Count; j++)
			{
				var ei = insert[i];
				var ej = insert[(i + 1) % insert.Count];
				var fi = insert[j];
				var fj = insert[(j + 1) % insert.Count];

				// Adjacent edges always share a corner, as do the first and last edges. For these,
				// only a far end lying on the other edge counts as a hit.
				bool hit = j == i + 1 ? OnSegment(fi, fj, ei) || OnSegment(ei, ej, fj)
					: i == 0 && j == insert.Count - 1 ? OnSegment(fi, fj, ej) || OnSegment(ei, ej, fi)
					: Crosses(ei, ej, fi, fj) || OnSegment(ei, ej, fi) || OnSegment(ei, ej, fj) ||
						OnSegment(fi, fj, ei) || OnSegment(fi, fj, ej);
				if (hit)
					return false;
			}
		return true;
	}

	/// <summary>
	/// Values within SameAlong of zero count as zero, so near-collinear points neither cross nor
	/// separate.
	/// </summary>
	static int Sign(double value) => Math.Abs(value) < SameAlong ? 0 : Math.Sign(value);

	static double Side(Vector2 o, Vector2 p, Vector2 q) =>
		(p.X - o.X) * (q.Y - o.Y) - (p.Y - o.Y) * (q.X - o.X);

	/// <summary>Two edges crossing at a point in their middle, not at their ends.</summary>
	static bool Crosses(Vector2 a, Vector2 b, Vector2 c, Vector2 d) =>
		Sign(Side(c, d, a)) * Sign(Side(c, d, b)) < 0 && Sign(Side(a, b, c)) * Sign(Side(a, b, d)) < 0;

	/// <summary>
	/// <paramref name="p"/> lying on <c>a..b</c>, which crossing-at-a-point never catches.
	/// </summary>
	static bool OnSegment(Vector2 a, Vector2 b, Vector2 p)
	{
		double dx = b.X - a.X, dy = b.Y - a.Y;
		double t = Math.Clamp(((p.X - a.X) * dx + (p.Y - a.Y) * dy) / (dx * dx + dy * dy), 0, 1);
		return Math.Sqrt(Math.Pow(p.X - a.X - t * dx, 2) + Math.Pow(p.Y - a.Y - t * dy, 2)) < SameAlong;
	}

	static Vector2 ToVector(Corner corner) => new(corner.X, corner.Y);

	static List<Vector2> Trim(List<Vector2> line, double from, double to)
	{
		// The samples more than Tolerance inside the bounds, between the curve's heights at the bounds.
		var inside = line.Where(p => p.X > from + Tolerance && p.X < to - Tolerance).ToList();
		// The ends are read with LevelAtEnd so that a narrow step at a bound takes the height on
		// the side of the span.
		var curve = new List<Vector2> { new(from, LevelAtEnd(line, from)) };
		curve.AddRange(inside);
		curve.Add(new(to, LevelAtEnd(line, to, upper: true)));
		return curve;
	}

	/// <summary>
	/// The height of <c>line</c> at <c>x</c>, read off the segment around it: the higher end
	/// of a vertical one, on one no wider than <see cref="StepWidth"/> the end <c>x</c> is past
	/// (or, at an <c>upper</c> bound, the end before it), and interpolated otherwise.
	/// </summary>
	static double LevelAtEnd(List<Vector2> line, double x, bool upper = false)
	{
		int i = 0;
		// Stopping at i + 2 < Count keeps i + 1 in range, so this needs at least two points.
		// Simplify always keeps both ends, so Prepare supplies them.
		while (i + 2 < line.Count && x > line[i + 1].X)
			i++;
		Vector2 a = line[i], b = line[i + 1];
		double run = b.X - a.X;
		// On a vertical segment there is no slope to follow, so the higher end is taken.
		if (run < SameAlong)
			return Math.Max(a.Y, b.Y);
		if (run <= StepWidth)
			return upper ? (x < b.X ? a.Y : b.Y) : (x > a.X ? b.Y : a.Y);
		return a.Y + (b.Y - a.Y) * (x - a.X) / run;
	}

	// The Ramer–Douglas–Peucker tolerance, and how far inside the bounds a sample must lie to be kept.
	const double Tolerance = 0.02;

	/// <summary>
	/// Ramer–Douglas–Peucker over <paramref name="points"/>: the ends, and every point standing
	/// off further than <see cref="Tolerance"/>.
	/// </summary>
	static List<Vector2> Simplify(List<Vector2> points)
	{
		var keep = new bool[points.Count];
		keep[0] = keep[^1] = true;
		Mark(points, 0, points.Count - 1, keep);
		return points.Where((_, i) => keep[i]).ToList();
	}

	static void Mark(List<Vector2> points, int first, int last, bool[] keep)
	{
		int worstAt = -1;
		// Points at or within Tolerance of the chord are not kept.
		double worst = Tolerance;
		for (int i = first + 1; i < last; i++)
		{
			double gap = DistanceToLine(points[i], points[first], points[last]);
			if (gap <= worst)
				continue;
			worstAt = i;
			worst = gap;
		}
		if (worstAt < 0)
			return;
		keep[worstAt] = true;
		// The split point is shared by both halves, and each half is simplified on its own.
		Mark(points, first, worstAt, keep);
		Mark(points, worstAt, last, keep);
	}

	/// <summary>The perpendicular distance from <c>p</c> to the line through <c>a</c> and <c>b</c>.</summary>
	static double DistanceToLine(Vector2 p, Vector2 a, Vector2 b)
	{
		double dx = b.X - a.X, dy = b.Y - a.Y;
		double wire = Math.Sqrt((dx * dx) + (dy * dy));
		return wire < 1e-12 ? Math.Sqrt(((p.X - a.X) * (p.X - a.X)) + ((p.Y - a.Y) * (p.Y - a.Y)))
			: Math.Abs(((p.X - a.X) * dy) - ((p.Y - a.Y) * dx)) / wire;
	}

	/// <summary>
	/// The lowest and highest of the outline's head (or foot) over <c>from..to</c>, read at
	/// both ends and at every corner between; <c>null</c> where the outline reaches none of them.
	/// </summary>
	static (double Bottom, double Top)? Between(IReadOnlyList<Vector2> outline, double from, double to, bool head)
	{
		// The ends, and every corner of the outline between them.
		var xs = new List<double> { from, to };
		// Corners exactly at from or to are already covered by the two ends.
		xs.AddRange(outline.Select(p => p.X).Where(x => x > from && x < to));

		double bottom = double.MaxValue, top = double.MinValue;
		foreach (double x in xs)
			if (ExtremeLevelAt(outline, x, head) is { } level)
			{
				bottom = Math.Min(bottom, level);
				top = Math.Max(top, level);
			}
		// If no x reached an edge, bottom stays above top and the result is null.
		return bottom <= top ? (bottom, top) : null;
	}

	/// <summary>
	/// The outline's highest (head) or lowest (foot) height at <c>x</c> over every edge that
	/// reaches it, or <c>null</c> where none does.
	/// </summary>
	static double? ExtremeLevelAt(IReadOnlyList<Vector2> outline, double x, bool head)
	{
		double? level = null;
		// The first height is taken as it is. Later ones keep the higher for the head or the lower
		// for the foot.
		void Take(double y) => level = level is not { } held ? y : head ? Math.Max(held, y) : Math.Min(held, y);
		for (int i = 0; i < outline.Count; i++)
		{
			var a = outline[i];
			var b = outline[(i + 1) % outline.Count];
			if (Math.Abs(a.X - b.X) <= SameAlong)
			{
				if (Math.Abs(a.X - x) <= SameAlong)
				{
					Take(a.Y);
					Take(b.Y);
				}
			}
			else if (x >= Math.Min(a.X, b.X) - SameAlong && x <= Math.Max(a.X, b.X) + SameAlong)
				Take(a.Y + ((b.Y - a.Y) * Math.Clamp((x - a.X) / (b.X - a.X), 0, 1)));
		}
		return level;
	}

	static bool Contains(IReadOnlyList<Vector2> polygon, Vector2 point)
	{
		bool inside = false;
		for (int i = 0; i < polygon.Count; i++)
		{
			var a = polygon[i];
			var b = polygon[(i + 1) % polygon.Count];
			// Even-odd ray cast to the right of the point. The first condition ensures b.Y differs
			// from a.Y before dividing.
			if (a.Y > point.Y != b.Y > point.Y &&
				point.X < a.X + ((point.Y - a.Y) / (b.Y - a.Y) * (b.X - a.X)))
				inside = !inside;
		}
		return inside;
	}

	static double SegmentDistance(Vector2 a, Vector2 b, Vector2 c, Vector2 d)
	{
		// Edges crossing properly are no distance apart.
		if (CrossesStrictly(a, b, c, d))
			return 0;
		return Math.Min(Math.Min(DistanceToSegment(a, c, d), DistanceToSegment(b, c, d)),
			Math.Min(DistanceToSegment(c, a, b), DistanceToSegment(d, a, b)));
	}

	static bool CrossesStrictly(Vector2 a, Vector2 b, Vector2 c, Vector2 d)
	{
		double d1 = Cross(c, d, a), d2 = Cross(c, d, b), d3 = Cross(a, b, c), d4 = Cross(a, b, d);
		return ((d1 > 0 && d2 < 0) || (d1 < 0 && d2 > 0)) && ((d3 > 0 && d4 < 0) || (d3 < 0 && d4 > 0));
	}

	static double Cross(Vector2 from, Vector2 to, Vector2 point) =>
		(to.X - from.X) * (point.Y - from.Y) - (to.Y - from.Y) * (point.X - from.X);

	static double DistanceToSegment(Vector2 point, Vector2 a, Vector2 b)
	{
		double dx = b.X - a.X, dy = b.Y - a.Y;
		double length2 = dx * dx + dy * dy;
		double t = length2 < SameAlong ? 0 : Math.Clamp(((point.X - a.X) * dx + (point.Y - a.Y) * dy) / length2, 0, 1);
		double gx = a.X + t * dx - point.X, gy = a.Y + t * dy - point.Y;
		return Math.Sqrt(gx * gx + gy * gy);
	}

	/// <summary>
	/// An outline corner at <paramref name="X"/>,<paramref name="Y"/>, and whether it
	/// comes from the head.
	/// </summary>
	readonly record struct Corner(double X, double Y, bool OnHead);
}
