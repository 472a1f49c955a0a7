using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

using Brimeto.Valnotec.SolreLioToRevit.Domain.Model;

using Brimeto.Technology.SolreLio.Tools.AttributeStorage;

namespace Brimeto.Valnotec.SolreLioToRevit.Domain.BIM
{
    /// <summary>
    /// Settles the sill height of one window: the value read from the source window's
    /// attributes when there is one, otherwise the height of the opening above the wall base.
    /// </summary>
    /// <remarks>
    /// A setting the source does not define stays absent: the resolver then falls back to the
    /// opening and records why.
    /// </remarks>
    public static class WindowSillResolver
    {
        /// <summary>
        /// Resolves the sill height of one window, fitting it so the window stays within the wall.
        /// </summary>
        /// <remarks>
        /// A value read from the source is measured from the host level (the wall base when no
        /// host level is given). The opening-derived default is measured from the wall base and
        /// is clamped to zero and below the wall top.
        /// </remarks>
        public static WindowSill Resolve(
            SillHeightReading reading,
            bool hasOpening,
            double openingBottomZ,
            double wallBaseZ,
            double? openingHeight,
            double wallHeight,
            double? hostLevelZ = null)
        {
            var clamps = new List<string>();

            // A value read from the source wins over the opening; the opening is consulted only
            // when the reading has no feet.
            if (reading.Feet is { } feet)
            {
                var hostLevel = hostLevelZ ?? wallBaseZ;
                var sillInHostFeet = hostLevel + feet;
                var wallTop = wallBaseZ + wallHeight;

                // The sill is folded back so the window fits under the wall top. Every fold is
                // reported, because a fold the user cannot see is a size change they cannot
                // account for.
                if (openingHeight is { } window && sillInHostFeet + window > wallTop)
                {
                    // The fit never pushes the sill below the wall base: with base 0, height 10
                    // and a 12 ft window, the sill becomes 0 and the window still overruns the
                    // top.
                    var fitted = Math.Max(wallBaseZ, wallTop - window);
                    clamps.Add(string.Create(CultureInfo.InvariantCulture,
                        $"Sill Height from the source ({feet:F4}) + window height "
                        + $"({window:F4}) exceeds wall height ({wallHeight:F4}), "
                        + $"fitting sill to {fitted - hostLevel:F4}"));
                    sillInHostFeet = fitted;
                }

                return new WindowSill(
                    Feet: sillInHostFeet - hostLevel,
                    Source: SillHeightSource.Property,
                    FallbackReason: null,
                    clamps,
                    PlacementBottomZ: sillInHostFeet);
            }

            // This reason is attached to every default result, with or without an opening, so the
            // fallback can always be explained.
            var why = reading.Problem is { } problem
                ? $"the Sill Height on the source window cannot be used ({problem})"
                : "the source window carries no Sill Height";

            if (!hasOpening)
            {
                // With no opening there is nothing to measure from, so the sill is zero and no
                // clamp is recorded.
                return new WindowSill(0.0, SillHeightSource.Geometry, why, clamps);
            }

            var sill = openingBottomZ - wallBaseZ;
            if (sill < 0)
            {
                clamps.Add(FormattableString.Invariant($"Calculated sill height is negative ({sill:F4}), clamping to 0"));
                sill = 0.0;
            }
            // The negative clamp runs first, so the fit starts from a sill of at least zero.
            if (openingHeight is { } height && sill + height > wallHeight)
            {
                // Example: wall 9 ft, sill 7 ft, window 4 ft gives 11 ft, so the sill becomes 5
                // ft; a window taller than the wall gives 0.
                var fitted = Math.Max(0.0, wallHeight - height);
                clamps.Add(FormattableString.Invariant(
                    $"Sill height ({sill:F4}) + window height ({height:F4}) exceeds wall height ({wallHeight:F4}), clamping sill to {fitted:F4}"));
                sill = fitted;
            }

            return new WindowSill(sill, SillHeightSource.Geometry, why, clamps);
        }
    }

    /// <summary>
    /// The settled sill height of one window - or the reason it is the default.
    /// </summary>
    public sealed record WindowSill(
        double Feet,
        SillHeightSource Source,
        string? FallbackReason,
        IReadOnlyList<string> Warnings,
        double? PlacementBottomZ = null)
    {
        /// <summary>
        /// The default sill height, which must never be negative: a window that insists
        /// on a negative sill is itself the defect.
        /// </summary>
        public double DefaultFeet => Math.Max(0.0, Feet);
    }

    /// <summary>
    /// The sill height a SolreLio `.trb` file stores for one window, read from its
    /// `sillheight` property.
    /// </summary>
    public static partial class WindowSillHeightReader
    {
        private const string SillHeightName = "sillheight";

        // A bare number is read as millimetres.
        private const double BareNumberMillimetres = 1.0;
        private const double MillimetresPerInch = 25.4;

        private static readonly Regex s_text = new Regex(
            @"^\s*(?<number>[-+]?[0-9]+(?:[.,][0-9]+)?)\s*(?<unit>mm|cm|m|in|ft|'|"")?\s*$",
            RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>
        /// Reads the window's sill height, trying the groups in ordinal order of their names
        /// until one holds a usable value; otherwise the first rejection is reported.
        /// </summary>
        public static SillHeightReading Read(IReadOnlyDictionary<string, IPropertySet>? properties)
        {
            if (properties is null)
            {
                // A default reading has no feet and no problem, so the resolver reports that the
                // source carries no Sill Height.
                return default;
            }

            string? rejection = null;
            // Ordinal ordering of group names makes the choice among several sillheight properties
            // the same whatever order the dictionary enumerates.
            foreach (var group in properties.OrderBy(pair => pair.Key, StringComparer.Ordinal))
            {
                var names = group.Value?.Properties;
                if (names is null)
                {
                    continue;
                }

                foreach (var property in names)
                {
                    if (property?.Name is null || !IsSillHeightName(property.Name))
                    {
                        continue;
                    }

                    var name = group.Key + "." + property.Name;
                    if (TryToFeet(property, out var feet, out var why))
                    {
                        return new SillHeightReading(feet, name, null);
                    }

                    // Only the first rejection is kept, so a later valid value still wins and the
                    // reported problem stays stable.
                    rejection ??= name + ": " + why;
                }
            }

            return new SillHeightReading(null, null, rejection);
        }

        private static bool TryToFeet(Property property, out double feet, out string why)
        {
            switch (property)
            {
                // Already normalised to millimetres by the source's own unit settings.
                case PropertyLengthMeasure length:
                    return FromMillimetres(length.LengthAsMillimeters ?? double.NaN, out feet, out why);

                // A bare number is read as millimetres.
                case PropertyDoubleValue bare:
                    return FromMillimetres(bare.DoubleValue * BareNumberMillimetres, out feet, out why);

                case PropertyIntValue whole:
                    return FromMillimetres(whole.IntValue * BareNumberMillimetres, out feet, out why);

                // A length written as text: a number with an optional unit.
                case PropertyStringValue text:
                    return FromText(text.StringValue, out feet, out why);

                default:
                    feet = 0;
                    why = "a " + property.GetType().Name + " is not a length";
                    return false;
            }
        }

        private static bool FromText(string? text, out double feet, out string why)
        {
            feet = 0;
            if (string.IsNullOrWhiteSpace(text))
            {
                why = "the text is empty";
                return false;
            }

            var match = s_text.Match(text);
            if (!match.Success || !double.TryParse(
                    match.Groups["number"].Value.Replace(',', '.'),
                    NumberStyles.Float,
                    CultureInfo.InvariantCulture,
                    out var number))
            {
                why = "'" + text + "' is not a length";
                return false;
            }

            // A number with no unit gets an empty group and falls to the default, so "900" is 900
            // mm, which is about 2.95 ft.
            return FromMillimetres(number * MillimetresPerUnit(match.Groups["unit"].Value), out feet, out why);
        }

        private static double MillimetresPerUnit(string unit) => unit.ToLowerInvariant() switch
        {
            "mm" => 1.0,
            "cm" => 10.0,
            "m" => 1000.0,
            "in" or "\"" => MillimetresPerInch,
            "ft" or "'" => UnitConversion.MillimetresPerFoot,
            _ => 1.0,
        };

        private static bool FromMillimetres(double millimetres, out double feet, out string why)
        {
            // Infinite or NaN values, such as a huge number scaled by a unit, are rejected instead
            // of becoming a sill.
            if (!double.IsFinite(millimetres))
            {
                feet = 0;
                why = "the value is not a finite number";
                return false;
            }

            // 304.8 mm per foot: 1219.2 mm becomes exactly 4 ft.
            feet = millimetres / UnitConversion.MillimetresPerFoot;
            why = string.Empty;
            return true;
        }
    }
}
