/*
 * Switches between camelCase and PascalCase by changing only the first character's case under
 * invariant culture, e.g. getProjects to GetProjects. An empty string throws.
 */
namespace Brimeto.Connect.WorkspaceApi.Utils
{
    public class CaseConverter
    {
        public static string CamelToPascalCase(string str)
        {
            return char.ToUpperInvariant(str[0]) + str.Substring(1);
        }

        public static string PascalToCamelCase(string str)
        {
            return char.ToLowerInvariant(str[0]) + str.Substring(1);
        }

    }
}
