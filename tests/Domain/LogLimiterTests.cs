/*
 * Checks LogLimiter. It lets through at most maxPerTemplate messages per template, where a
 * template is the message with ids, names and GUIDs masked, and it counts the rest as suppressed.
 * Describe summarises the dropped lines, or returns null when none were dropped.
 */
using System.Linq;
using Brimeto.Valnotec.SolreLioToRevit.Domain;
using Xunit;

namespace Brimeto.Tests.Domain
{
    public class LogLimiterTests
    {
        [Fact]
        public void Messages_differing_only_in_ids_names_and_guids_share_one_limit()
        {
            var limiter = new LogLimiter(maxPerTemplate: 2);

            var allowed = Enumerable.Range(1, 5)
                .Select(i => limiter.Allow($"'Wall {i}' unsupported (id {i}, {System.Guid.NewGuid()})"))
                .ToList();

            // All five messages share one template, so with a limit of 2 the first two pass and
            // three are suppressed; a different template then passes on its own count.
            Assert.Equal(new[] { true, true, false, false, false }, allowed);
            Assert.True(limiter.Allow("another warning 7"));
            Assert.Equal(3, limiter.SuppressedCount);
        }

        [Fact]
        public void The_summary_names_the_most_repeated_kinds_and_is_absent_when_nothing_was_dropped()
        {
            var limiter = new LogLimiter(maxPerTemplate: 1);
            Assert.Null(limiter.Describe());

            // Worked counts: four roof lines at limit 1 drop 3, two floor lines drop 1, so 4 are
            // dropped in all, and the numbers show as # in the summary.
            foreach (var i in Enumerable.Range(0, 4)) limiter.Allow("roof " + i + " refused");
            limiter.Allow("floor 1 refused");
            limiter.Allow("floor 2 refused");

            Assert.Equal(
                "4 repeated warning line(s) were left out after the first 1 of each kind; most repeated: \"roof # refused\" x3; \"floor # refused\" x1",
                limiter.Describe());
        }
    }
}
