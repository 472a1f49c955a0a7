using Brimeto.Valnotec.SolreLioToRevit.Domain.BIM;
using Xunit;

namespace Brimeto.Tests.Domain
{
    /// <summary>The level tolerance setting: its accepted range and what a stored value outside it becomes.</summary>
    public class SettingLimitTests
    {
        [Fact]
        public void A_level_tolerance_outside_0_to_1000_mm_is_invalid_and_clamped()
        {
            Assert.True(LevelAssignment.IsValidToleranceMm(1000));
            Assert.False(LevelAssignment.IsValidToleranceMm(1001));
            Assert.False(LevelAssignment.IsValidToleranceMm(-1));
            Assert.Equal(1000, LevelAssignment.ClampToleranceMm(5000));
            Assert.Equal(0, LevelAssignment.ClampToleranceMm(-20));
        }

        [Fact]
        public void An_object_a_little_below_a_level_belongs_to_it_but_the_allowance_stops_halfway_to_the_level_below()
        {
            var low = new LevelCandidate(1, "Low", 0);
            var high = new LevelCandidate(2, "High", 2);
            // 5000 mm is clamped to 1000 mm (3.28 ft), and the 2 ft storey caps the allowance at 1 ft.
            var rule = new LevelAssignment(new[] { high, low }, low, toleranceMm: 5000);

            Assert.Equal(high, rule.Choose(1.2).Level);
            Assert.Equal(low, rule.Choose(0.9).Level);
            Assert.True(rule.Choose(-4).UsedFallback);
        }
    }
}
