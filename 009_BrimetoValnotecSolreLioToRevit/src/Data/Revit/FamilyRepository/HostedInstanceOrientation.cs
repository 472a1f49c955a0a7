using System;
using System.Linq;
using Autodesk.Revit.DB;
using Brimeto.Valnotec.SolreLioToRevit.Data.Revit.Diagnostics;
using Brimeto.Valnotec.SolreLioToRevit.Domain;
using Brimeto.Valnotec.SolreLioToRevit.Domain.BIM;
using Tekla.Common.Geometry;
using Log = Brimeto.Valnotec.SolreLioToRevit.Domain.Log;

namespace Brimeto.Valnotec.SolreLioToRevit.Data.Revit.FamilyRepository
{
  /// <summary>
  /// Aligns a placed family instance's hand and facing with the hosting opening,
  /// flipping where the instance reads reversed.
  /// </summary>
  /// <remarks>
  /// <i>Hand</i> is corrected before <i>facing</i>. The document is regenerated after each
  /// flip and the instance's axes are read again, and the final axes are verified against
  /// the opening.
  /// </remarks>
  internal static class HostedInstanceOrientation
  {
    /// <summary>
    /// Aligns the placed <paramref name="instance"/> with the hosting opening recorded in
    /// <paramref name="frame"/> and returns what it found and did.
    /// </summary>
    public static HostedOrientation Normalize(
        Document document,
        FamilyInstance instance,
        HostedOpeningFrame frame)
    {
      // Regenerating first makes the geometry read next reflect the instance as just placed, not a
      // stale state.
      document.Regenerate();

      var initialAxes = ReadAxes(instance);

      bool handFlipped = false;
      // Null axes skip both flips, so an instance whose frame cannot be read is left as placed.
      if (initialAxes.HasValue && frame.HandIsReversed(initialAxes.Value.BasisX))
        handFlipped = TryFlip(instance, hand: true);

      // The hand flip changes the composed transform; without regenerating, the facing test below
      // would read the pre-flip axes.
      if (handFlipped) document.Regenerate();

      // Axes are re-read only when a flip happened; otherwise the earlier reading is still
      // current.
      var axesAfterHand = handFlipped ? ReadAxes(instance) : initialAxes;

      bool facingFlipped = false;
      // Facing is flipped when the measured facing says it is reversed; Revit's own flag is not
      // consulted, so an instance whose axes look right is left as it is.
      if (axesAfterHand.HasValue &&
          frame.FacingIsReversed(axesAfterHand.Value.Facing))
        facingFlipped = TryFlip(instance, hand: false);

      if (facingFlipped) document.Regenerate();

      var finalAxes = facingFlipped ? ReadAxes(instance) : axesAfterHand;
      // Alignment is judged on the final axes, so a refused or failed flip shows up here as
      // "unaligned".
      bool aligned = frame.Keeps(finalAxes);
      // Null final axes give "unchecked", which takes precedence over the aligned result.
      string outcome = finalAxes == null ? "unchecked"
                                         : aligned ? HostedFrameOutcome.AfterFlips(
                                                         handFlipped,
                                                         facingFlipped)
                                                   : "unaligned";

      return new HostedOrientation(
          outcome,
          aligned,
          Describe(instance, initialAxes, finalAxes, handFlipped, facingFlipped));
    }

    // ---- geometry queries -------------------------------------------------

    /// <summary>
    /// The signed-axis frame of the placed instance, as Revit actually composes it.
    /// </summary>
    /// <remarks>
    /// Read from the first geometry instance the instance produces, with the instance's own
    /// transform as the fallback; null where the axes could not be read.
    /// </remarks>
    private static (Vector3 BasisX, Vector3 Facing)? ReadAxes(FamilyInstance instance)
    {
      try
      {
        // Coarse detail with no references or hidden objects keeps the geometry read minimal; only
        // the transform is used.
        var options = new Options();
        options.ComputeReferences = false;
        options.IncludeNonVisibleObjects = false;
        options.DetailLevel = ViewDetailLevel.Coarse;

        var geometry = instance.get_Geometry(options);
        if (geometry != null)
        {
          foreach (GeometryObject entry in geometry)
          {
            // Only the first geometry instance is measured; later ones are ignored.
            if (entry is GeometryInstance gi)
              return AxesOf(gi.Transform);
          }
        }

        // No geometry instance to measure: the instance's own transform stands in.
        return AxesOf(instance.GetTransform());
      }
      catch (Exception e)
      {
        Log.Warning(
            $"[HOST] Could not read the axes of instance {instance.Id}: {e.Message}");
        // Null here makes Normalize skip flipping rather than act on unknown axes.
        return null;
      }
    }

    private static (Vector3 BasisX, Vector3 Facing) AxesOf(Transform transform)
    {
      var basisX = transform.BasisX;
      var basisY = transform.BasisY;

      // BasisY is taken as the facing direction; Z is dropped.
      return (new Vector3(basisX.X, basisX.Y, basisX.Z),
              new Vector3(basisY.X, basisY.Y, basisY.Z));
    }

    private static bool TryFlip(FamilyInstance instance, bool hand)
    {
      string axis = hand ? "hand" : "facing";
      try
      {
        // Checking CanFlip first turns a non-flippable family into a logged false rather than an
        // exception.
        bool allowed = hand ? instance.CanFlipHand : instance.CanFlipFacing;
        if (!allowed)
        {
          Log.Warning(
              $"[HOST] Instance {instance.Id} cannot flip its {axis}");
          return false;
        }

        bool flipped = hand ? instance.flipHand() : instance.flipFacing();
        if (!flipped)
          Log.Warning(
              $"[HOST] Revit did not flip the {axis} of instance {instance.Id}");
        // False covers refusal, a no-op flip and an exception alike; callers then skip the
        // regenerate and re-read.
        return flipped;
      }
      catch (Exception e)
      {
        Log.Warning(
            $"[HOST] Flipping the {axis} of instance {instance.Id} failed: {e.Message}");
        return false;
      }
    }

    /// <summary>
    /// A one-line account for the log, in the units the rest of the class is spoken in.
    /// </summary>
    /// <remarks>
    /// The determinant and both flags go in because they are the evidence.
    /// </remarks>
    private static string Describe(
        FamilyInstance instance,
        (Vector3 BasisX, Vector3 Facing)? before,
        (Vector3 BasisX, Vector3 Facing)? after,
        bool flippedHand,
        bool flippedFacing)
    {
      string flags;
      try
      {
        var t = instance.GetTransform();
        var hand = instance.HandOrientation;
        var facing = instance.FacingOrientation;
        flags = FormattableString.Invariant(
                    $"handFlipped={instance.HandFlipped} facingFlipped={instance.FacingFlipped} mirrored={instance.Mirrored} ") +
                FormattableString.Invariant(
                    $"det={t.Determinant:F1} hand=({hand.X:F3},{hand.Y:F3}) facing=({facing.X:F3},{facing.Y:F3})");
      }
      catch (Exception e)
      {
        // The log line is still produced when the instance's properties throw.
        flags = "flags unreadable (" + e.GetType().Name + ")";
      }

      return FormattableString.Invariant(
                 $"before {FormatAxes(before)}; flipped hand={flippedHand} facing={flippedFacing}; after {FormatAxes(after)}; {flags}");
    }

    internal static string FormatAxes((Vector3 BasisX, Vector3 Facing)? axes)
    {
      // A null frame prints "unreadable" rather than failing the log line.
      if (axes == null)
        return "unreadable";
      var v = axes.Value;
      return FormattableString.Invariant(
          $"X=({v.BasisX.X:F3},{v.BasisX.Y:F3}) Y=({v.Facing.X:F3},{v.Facing.Y:F3})");
    }

  }
}
