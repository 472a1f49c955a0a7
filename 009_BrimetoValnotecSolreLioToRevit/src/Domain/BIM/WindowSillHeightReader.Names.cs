namespace Brimeto.Valnotec.SolreLioToRevit.Domain.BIM
{
    public static partial class WindowSillHeightReader
    {
        /// <summary>
        /// True for the sill height property whatever its case and separators: "sillheight",
        /// "Sill Height" and "sill_height" all match.
        /// </summary>
        private static bool IsSillHeightName(string name)
        {
            var letters = new string(System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Where(name, char.IsLetterOrDigit)));
            return string.Equals(letters, SillHeightName, System.StringComparison.OrdinalIgnoreCase);
        }
    }
}
