// Plain stand-in for the model-converter plug-in (SolreLioConverter), written from the add-in's ValnoTecSolreLioConverter; not the converter itself.
namespace Brimeto.Technology.SolreLioConverter
{
    /// <summary>
    /// Converts a ValnoTec model file into SolreLio bytes. No reader for that file format can be had here, so a
    /// conversion that starts finishes at once with a failed result that says so.
    /// </summary>
    public class SolreLioConverter
    {
        private ConversionResult _result;

        public bool IsFinished { get; private set; }

        /// <summary>Starts converting <paramref name="path"/>; false when there is no file to read.</summary>
        public bool TryConvertFile(string path)
        {
            if (!File.Exists(path))
                return false;
            string reason = $"No reader for the format of '{Path.GetFileName(path)}' is available: this converter is a stand-in.";
            _result = new ConversionResult(false, null, reason, new Dictionary<ConverterLogEntry, int>
            {
                [new ConverterLogEntry("Error", "UnsupportedFormat", reason)] = 1,
            });
            IsFinished = true;
            return true;
        }

        /// <summary>A conversion here is over as soon as it starts, so there is nothing left to stop.</summary>
        public void CancelConversion()
        {
        }

        public ConversionResult GetConversionResult() => _result;
    }

    /// <summary>What a finished conversion gave: the SolreLio bytes, or why there are none and the converter's log (entry, count).</summary>
    public sealed record ConversionResult(bool Success, byte[] Buffer, string ConverterError, IReadOnlyDictionary<ConverterLogEntry, int> LogEntries);

    public sealed record ConverterLogEntry(string LogLevel, string LogType, string DetailInformation);
}
