/*
 * Binds the product information parameters so the import can write them on the elements it makes.
 * The user's shared parameter file setting is saved first and Revit is pointed at the add-in's own
 * file, created empty if missing. Its group is fetched or created, and every category that allows
 * bound parameters is gathered into one instance binding. Inside one transaction, each missing
 * definition is created and each unbound one inserted. Any failure is only logged as a warning,
 * and the saved setting is put back in every case.
 */
using System.IO;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Brimeto.Valnotec.SolreLioToRevit.Domain;

namespace Brimeto.Valnotec.SolreLioToRevit.Data.Revit.FamilyRepository
{
    /// <summary>
    /// Binds the product information parameters (<see cref="EntityProductInformationParameters"/>)
    /// to every model category of the project as shared text parameters, so the import can write
    /// them on the elements it makes. The definitions live in the add-in's own shared parameter
    /// file; the user's shared parameter file setting is put back afterwards.
    /// </summary>
    public class SharedParameterService
    {
        private const string GroupName = "ValnoTec";

        /// <summary>The add-in's shared parameter file.</summary>
        public static string SharedParameterFilePath => ProductFolders.UserDataFile("ValnoTecSharedParameters.txt");

        public void EnsureBindings(UIApplication uiApplication, Document document)
        {
            var application = uiApplication.Application;
            // Saved before any change, so the finally block can restore it after an early return
            // or an exception.
            var previousFile = application.SharedParametersFilename;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(SharedParameterFilePath)!);
                // An empty file is enough for Revit to open; the definitions are added to it by
                // the Create calls below.
                if (!File.Exists(SharedParameterFilePath))
                    File.WriteAllText(SharedParameterFilePath, string.Empty);

                application.SharedParametersFilename = SharedParameterFilePath;
                var definitionFile = application.OpenSharedParameterFile();
                if (definitionFile == null)
                {
                    Log.Warning("[PARAMETERS] The shared parameter file could not be opened; product information is not written.");
                    return;
                }

                // Fetching before creating lets a later run reuse the group already in the file.
                var group = definitionFile.Groups.get_Item(GroupName) ?? definitionFile.Groups.Create(GroupName);
                var categories = application.Create.NewCategorySet();
                foreach (Category category in document.Settings.Categories)
                {
                    if (category.AllowsBoundParameters)
                        categories.Insert(category);
                }

                // This single binding is shared by all eight parameters.
                var binding = application.Create.NewInstanceBinding(categories);
                using var transaction = new Transaction(document, "Bind Product Information Parameters");
                transaction.Start();
                foreach (var name in EntityProductInformationParameters.All)
                {
                    var definition = group.Definitions.get_Item(name)
                        ?? group.Definitions.Create(new ExternalDefinitionCreationOptions(name, SpecTypeId.String.Text));
                    // A parameter already bound in this document is left as it is, so repeated
                    // runs do not insert it twice.
                    if (!document.ParameterBindings.Contains(definition))
                        document.ParameterBindings.Insert(definition, binding, GroupTypeId.IdentityData);
                }
                transaction.Commit();
            }
            catch (Exception ex)
            {
                Log.Warning($"[PARAMETERS] The product information parameters could not be bound: {ex.Message}");
            }
            finally
            {
                application.SharedParametersFilename = previousFile;
            }
        }
    }
}
