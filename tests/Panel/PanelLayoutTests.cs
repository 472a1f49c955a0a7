/*
 * Round-trips the panel settings through a temporary JSON file and resolves the saved section
 * order against the default one. SettingsPath is static, so it is pointed at a temp file and
 * restored in finally together with deleting that file.
 */
using Brimeto.Valnotec.SolreLioToRevit.Presentation.Dockable;
using Xunit;

namespace Brimeto.Tests.Panel
{
    [Collection("Panel")]
    public class PanelLayoutTests
    {
        [Fact]
        public void The_settings_file_keeps_the_users_order_and_a_section_it_lacks_lands_beside_its_neighbour()
        {
            string saved = ValnoTecPanelSettings.SettingsPath;
            ValnoTecPanelSettings.SettingsPath = Path.Combine(Path.GetTempPath(), $"panel-settings-{Guid.NewGuid():N}.json");
            try
            {
                var settings = new ValnoTecPanelSettings { DockerOrder = new List<string> { "Materials", "Retired", "EntityInfo" } };
                settings.SetCollapsed("Outliner", true);
                settings.Save();

                ValnoTecPanelSettings loaded = ValnoTecPanelSettings.Load();

                // "Retired" is not a known section and is dropped. Outliner, absent from the saved
                // order, is placed between its neighbours Materials and EntityInfo.
                Assert.Equal(new[] { "Materials", "Outliner", "EntityInfo" },
                    ValnoTecPanelLayout.ResolveDockerOrder(loaded.DockerOrder, ValnoTecPanelSectionIds.DefaultOrder));
                Assert.True(loaded.IsCollapsed("Outliner"));
            }
            finally
            {
                File.Delete(ValnoTecPanelSettings.SettingsPath);
                ValnoTecPanelSettings.SettingsPath = saved;
            }
        }
    }
}
