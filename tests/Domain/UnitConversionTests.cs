/*
 * Checks WindowSillHeightReader, which reads a sill height from a property set into Revit feet.
 * Strings may carry ft, ', in, ", m or cm and may use a comma decimal; a bare number is
 * millimetres. Length measures and plain doubles count as millimetres. A text that is no length
 * gives no value and a problem naming set, property and text.
 */
using Brimeto.Technology.SolreLio.Tools.AttributeStorage;
using Brimeto.Valnotec.SolreLioToRevit.Domain.BIM;
using Xunit;
using static Brimeto.Tests.Domain.DomainModels;

namespace Brimeto.Tests.Domain
{
    /// <summary>Lengths written on source objects, in any unit, read as Revit feet.</summary>
    public class UnitConversionTests
    {
        /// <summary>
        /// Wraps the one property in a set named Pset and returns the reader's feet, null when it
        /// refuses the value.
        /// </summary>
        private static double? SillFeet(Property property) =>
            WindowSillHeightReader.Read(Properties("Pset", property)).Feet;

        /// <summary>
        /// Every case equals 3 ft, as 36 in, 0.9144 m, 91.44 cm or 914.4 mm; the name here is lower
        /// case yet must still be found.
        /// </summary>
        [Theory]
        [InlineData("3 ft")]
        [InlineData("3'")]
        [InlineData("36 in")]
        [InlineData("36\"")]
        [InlineData("0,9144 m")]
        [InlineData("91.44cm")]
        [InlineData("914.4")]
        public void A_written_length_is_read_in_its_unit_and_a_bare_number_as_millimetres(string text)
        {
            Assert.Equal(3, SillFeet(new PropertyStringValue("sillheight", text)).Value, 9);
        }

        [Fact]
        public void Measures_and_numbers_are_millimetres_and_a_text_that_is_no_length_is_refused()
        {
            // 1219.2 mm divided by 304.8 mm per foot gives 4 ft, and 304.8 mm gives 1 ft.
            Assert.Equal(4, SillFeet(new PropertyLengthMeasure("SillHeight", 1219.2)).Value, 9);
            Assert.Equal(1, SillFeet(new PropertyDoubleValue("SillHeight", 304.8)).Value, 9);

            var refused = WindowSillHeightReader.Read(Properties("Pset", new PropertyStringValue("SillHeight", "ten feet")));
            Assert.Null(refused.Feet);
            Assert.Equal("Pset.SillHeight: 'ten feet' is not a length", refused.Problem);
        }
    }
}
