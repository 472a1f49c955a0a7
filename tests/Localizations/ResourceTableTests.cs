/*
 * Checks that the generated resource properties return real texts: a format fills its placeholder,
 * a toast keeps its {0} slot, another is non-empty.
 */
using WelleVia.Localizations.Resources;
using Xunit;

namespace Brimeto.Tests.Localizations
{
    public class ResourceTableTests
    {
        [Fact]
        public void Designer_properties_read_their_texts_from_the_shipped_tables()
        {
            Assert.Equal("Site A", string.Format(Strings.STR_HIERARCHY_NODE_SITE_FORMAT, "A"));
            Assert.Contains("{0}", ToastMessages.TRBTRAN_SHARED_COORD_TOO_FAR);
            Assert.False(string.IsNullOrEmpty(ToastMessages.TCRVT_LOW_MEMORY));
        }
    }
}
