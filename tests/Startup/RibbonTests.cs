using System.Linq;
using Autodesk.Revit.UI;
using Xunit;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Localization;
using Brimeto.Valnotec.SolreLioToRevit.Presentation.Ribbon;
using RevitApplication = Autodesk.Revit.ApplicationServices.Application;

namespace Brimeto.Tests.Startup
{
    /// <summary>
    /// The ribbon the add-in puts into the host at startup, on a stand-in UIControlledApplication.
    /// ValnoTecRibbon.Create also sets the buttons' blank images, which are WPF bitmaps: here the test
    /// runs what builds the tab, panels and buttons (RibbonLayout.AddButtons, which Create calls).
    /// </summary>
    [Collection("RevitTrbTranslator")]
    public class RibbonTests
    {
        private const string Commands = "Brimeto.Valnotec.SolreLioToRevit.Presentation.Commands.";
        private const string Dockable = "Brimeto.Valnotec.SolreLioToRevit.Presentation.Dockable.";

        [Fact]
        public void EveryButtonStartsItsCommandFromTheAddInAssembly()
        {
            var application = new UIControlledApplication(new UIApplication(new RevitApplication()));

            RibbonLayout.AddButtons(application, signedIn: false);

            var panels = application.GetRibbonPanels(UiStrings.AppName);
            Assert.Equal(new[] { UiStrings.RibbonImportPanelTitle, UiStrings.RibbonManagePanelTitle }, panels.Select(p => p.Name));
            var buttons = panels.Select(p => p.GetItems().Cast<PushButton>().Select(b => (b.ItemText, b.ClassName)).ToArray()).ToArray();
            Assert.Equal(new[]
            {
                (UiStrings.RibbonLocalButton, Commands + "LoadFileCommand"),
                (UiStrings.RibbonTrimbleConnectButton, Dockable + "ToggleTrimbleConnectPanelCommand"),
                ("3D Warehouse", Commands + "OpenWarehouseCommand"),
            }, buttons[0]);
            Assert.Equal(new[]
            {
                (UiStrings.RibbonValnoTecPanelButton, Dockable + "ToggleValnoTecPanelCommand"),
                (UiStrings.RibbonSettingsButton, Commands + "ImportSettingsCommand"),
                (UiStrings.RibbonInfoButton, Commands + "BuildInfoCommand"),
                (UiStrings.RibbonLoginButton, Commands + "LoginFileCommand"),
            }, buttons[1]);
            // The host loads each command by class from the named assembly: each must be an external command there.
            var addIn = typeof(RibbonLayout).Assembly;
            Assert.All(panels.SelectMany(p => p.GetItems()).Cast<PushButton>(), b =>
            {
                Assert.Equal(addIn.Location, b.AssemblyName);
                Assert.True(typeof(IExternalCommand).IsAssignableFrom(addIn.GetType(b.ClassName)), b.ClassName);
            });
        }

        /// <summary>
        /// A file dialog's Filter setter refuses a text that is not "description|pattern" pairs: the Local
        /// button's dialog and the outliner's family dialogs take these texts.
        /// </summary>
        [Fact]
        public void TheFileDialogFiltersArePairsOfDescriptionAndPatternsOfTheFilesTheDialogsTake()
        {
            static string[] Patterns(string filter)
            {
                string[] parts = filter.Split('|');
                Assert.True(parts.Length % 2 == 0 && parts.All(p => p.Trim().Length > 0), filter);
                return parts.Where((_, i) => i % 2 == 1).SelectMany(p => p.Split(';')).ToArray();
            }

            Assert.Equal(new[] { "*.skp", "*.trb" }, Patterns(UiStrings.FileFilterValnoTecAndSolreLio));
            Assert.Equal(new[] { "*.rfa" }, Patterns(UiStrings.OutlinerFamilyFileFilter));
        }

        [Fact]
        public void SignedInTheLoginButtonReadsLogout()
        {
            var application = new UIControlledApplication(new UIApplication(new RevitApplication()));

            var buttons = RibbonLayout.AddButtons(application, signedIn: true);

            Assert.Equal(UiStrings.RibbonLogoutButton, buttons.Single(b => b.Name == RibbonLayout.LoginButtonName).ItemText);
        }
    }
}
