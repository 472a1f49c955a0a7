// Plain stand-in for the ModelViewerCore viewer library (written from the callers in 009); not the library itself.
using Brimeto.Technology.SolreLio;

namespace Brimeto.Technology.ModelViewerCore.Workspace
{
    /// <summary>Checks that bytes are a model the viewer can load, with the SolreLio replacement's reader.</summary>
    public class SolreLioValidator
    {
        private string _error = string.Empty;

        public bool Validate(byte[] bytes)
        {
            bool valid = bytes != null && Model.TryParse(bytes, out _);
            _error = valid ? string.Empty : "The data is not a readable SolreLio model.";
            return valid;
        }

        /// <summary>Why the last <see cref="Validate"/> refused its bytes; empty after a valid file.</summary>
        public string GetError() => _error;
    }
}
