/*
 * Loads the .addin manifest from the folder of the built add-in assembly and checks that its AddIn
 * element points back at that assembly. The element must be of type Application, name the assembly
 * file, give a class in it that implements IExternalApplication, and carry an AddInId that parses
 * as a Guid.
 */
using System.IO;
using System.Xml.Linq;
using Autodesk.Revit.UI;
using Xunit;
using Brimeto.Valnotec.SolreLioToRevit;

namespace Brimeto.Tests.Startup
{
    /// <summary>The host starts the add-in from the .addin manifest that ships beside the built assembly.</summary>
    public class ManifestTests
    {
        [Fact]
        public void TheManifestBesideTheAssemblyNamesRevitPluginInIt()
        {
            var assembly = typeof(RevitPlugin).Assembly;
            string manifest = Path.Combine(Path.GetDirectoryName(assembly.Location), "Brimeto.Valnotec.SolreLioToRevit.addin");

            XElement addIn = XDocument.Load(manifest).Root.Element("AddIn");

            Assert.Equal("Application", (string)addIn.Attribute("Type"));
            Assert.Equal(Path.GetFileName(assembly.Location), (string)addIn.Element("Assembly"));
            // When the named class is not in the assembly, GetType returns null, and
            // IsAssignableFrom(null) is false, so the next assertion fails.
            var start = assembly.GetType((string)addIn.Element("FullClassName"));
            Assert.True(typeof(IExternalApplication).IsAssignableFrom(start));
            Assert.True(System.Guid.TryParse((string)addIn.Element("AddInId"), out _));
        }
    }
}
