/*
 * Checks language choice and the string tables. Resolve maps a Revit language name, even padded
 * and lower case, to its culture with source Revit. An unknown or null name gets en-US as a
 * fallback. Reflection over UiStrings' public static string properties finds any whose value
 * equals its own name, which the test treats as unresolved.
 */
using System.Globalization;
using System.Linq;
using System.Reflection;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Localization;
using Xunit;

namespace Brimeto.Tests.Domain
{
    public class UiLanguageResolverTests
    {
        [Fact]
        public void A_Revit_language_maps_to_its_culture_and_anything_else_to_English()
        {
            var german = UiLanguageResolver.Resolve(" german ");
            var czech = UiLanguageResolver.Resolve("Czech");
            var none = UiLanguageResolver.Resolve(null);

            Assert.Equal(("de", UiLanguageSource.Revit), (german.Culture.Name, german.Source));
            Assert.Equal(("en-US", UiLanguageSource.Fallback), (czech.Culture.Name, czech.Source));
            Assert.Equal(("en-US", UiLanguageSource.Fallback), (none.Culture.Name, none.Source));
        }

        [Fact]
        public void Every_UI_string_resolves_from_the_neutral_table_and_fills_its_arguments()
        {
            // A property that returns its own name is taken as a key that found no text in the
            // neutral table.
            var unresolved = typeof(UiStrings).GetProperties(BindingFlags.Public | BindingFlags.Static)
                .Where(p => p.PropertyType == typeof(string))
                .Where(p => (string)p.GetValue(null) == p.Name)
                .Select(p => p.Name)
                .ToList();

            Assert.Empty(unresolved);
            // ImportFailed places its three arguments, in order, into the formatted message.
            Assert.Equal("Import failed: house.trb, no walls, 00:01:02", UiStrings.ImportFailed("house.trb", "no walls", "00:01:02"));
        }

        [Fact]
        public void English_is_always_available_and_a_language_without_a_table_is_not()
        {
            // Any English culture and the invariant culture count as translated, while de has no
            // table even though Resolve maps German to it.
            Assert.True(UiStrings.IsTranslationAvailable(CultureInfo.GetCultureInfo("en-GB")));
            Assert.True(UiStrings.IsTranslationAvailable(CultureInfo.InvariantCulture));
            Assert.False(UiStrings.IsTranslationAvailable(CultureInfo.GetCultureInfo("de")));
        }
    }
}
