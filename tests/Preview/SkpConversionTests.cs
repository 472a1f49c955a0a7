/*
 * Runs ValnoTecSolreLioConverter.ConvertToTempSolreLio on a throwaway three-byte .skp file and
 * checks the failure result it returns. Without the plugin folder beside the add-in, the error is
 * plugins missing. With a file in that folder, it is a generic converter failure. With an already
 * cancelled token, the run ends as a cancel. The first two cases also require that no temporary
 * .trb named after the input is left behind.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.Loader;
using System.Threading;
using Brimeto.Valnotec.SolreLioToRevit.Data.Converters;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Localization;
using Xunit;

namespace Brimeto.Tests.Preview
{
    /// <summary>
    /// ValnoTecSolreLioConverter on the converter stand-in, which starts a conversion and answers that no reader
    /// for the format is there. The add-in's own loading path runs: the isolated load finds the referenced
    /// converter beside the add-in and loads it in a context of its own.
    /// </summary>
    public class SkpConversionTests
    {
        /// <summary>
        /// The plugin folder sits next to the converter's assembly. Whether it exists with files
        /// decides which error type is reported.
        /// </summary>
        private static readonly string PluginFolder = Path.Combine(
            Path.GetDirectoryName(typeof(ValnoTecSolreLioConverter).Assembly.Location)!, "SolreLioConverter.ValnoTec");

        private static string WriteSkp()
        {
            string path = Path.Combine(Path.GetTempPath(), $"skp-test-{Guid.NewGuid():N}.skp");
            File.WriteAllBytes(path, new byte[] { 1, 2, 3 });
            return path;
        }

        /// <summary>
        /// Temporary outputs are named after the input file followed by an underscore and ending in
        /// .trb, so this pattern finds any that were left over.
        /// </summary>
        private static string[] TempTrbsOf(string skp) =>
            Directory.GetFiles(Path.GetTempPath(), Path.GetFileNameWithoutExtension(skp) + "_*.trb");

        [Fact]
        public void A_failed_conversion_without_plugin_files_is_reported_as_plugins_missing_and_leaves_no_temp_file()
        {
            string skp = WriteSkp();

            var result = new ValnoTecSolreLioConverter().ConvertToTempSolreLio(skp);

            Assert.False(Directory.Exists(PluginFolder));
            Assert.False(result.Success);
            Assert.False(result.Cancelled);
            Assert.Null(result.TrbPath);
            Assert.Equal(("converter_plugins_missing", UiStrings.ConverterPluginsMissing), (result.ErrorType, result.UserMessage));
            Assert.Empty(TempTrbsOf(skp));
            // The private static field is read after the attempt. The converter type it holds must
            // come from a load context other than Default, which shows the isolated load was used.
            var isolated = (Type)typeof(ValnoTecSolreLioConverter).GetField("_isolatedConverterType", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null);
            Assert.NotSame(AssemblyLoadContext.Default, AssemblyLoadContext.GetLoadContext(isolated!.Assembly));
        }

        [Fact]
        public void A_failed_conversion_with_its_plugin_files_in_place_is_a_generic_converter_failure()
        {
            string skp = WriteSkp();
            Directory.CreateDirectory(PluginFolder);
            try
            {
                // An empty reader.dll is enough for the folder to count as holding plugin files.
                File.WriteAllBytes(Path.Combine(PluginFolder, "reader.dll"), Array.Empty<byte>());

                var result = new ValnoTecSolreLioConverter().ConvertToTempSolreLio(skp);

                Assert.Equal(("converter_failed", UiStrings.ConverterGenericFailure), (result.ErrorType, result.UserMessage));
                Assert.Empty(TempTrbsOf(skp));
            }
            finally
            {
                Directory.Delete(PluginFolder, recursive: true);
            }
        }

        [Fact]
        public void A_cancelled_token_ends_in_cancel()
        {
            // A token created already cancelled must end the run as a cancel, with no error type.
            var result = new ValnoTecSolreLioConverter().ConvertToTempSolreLio(WriteSkp(), new CancellationToken(canceled: true));

            Assert.True(result.Cancelled);
            Assert.False(result.Success);
            Assert.Null(result.ErrorType);
        }
    }
}
