namespace Brimeto.Valnotec.SolreLioToRevit.Data.Revit.FamilyRepository
{
    /// <summary>
    /// The project parameters an imported element carries its source product information in
    /// (bound by <see cref="SharedParameterService"/>, written by <see cref="EntityProductInformationParameterWriter"/>).
    /// </summary>
    public static class EntityProductInformationParameters
    {
        public const string Name = "ValnoTec Name";
        public const string ObjectType = "ValnoTec Object Type";
        public const string Description = "ValnoTec Description";
        public const string CreationDate = "ValnoTec Creation Date";
        public const string LastModifiedDate = "ValnoTec Last Modified Date";
        public const string ApplicationName = "ValnoTec Application";
        public const string OrganizationName = "ValnoTec Organization";
        public const string PersonName = "ValnoTec Author";

        /// <summary>Every parameter name, in the order of the product information fields.</summary>
        public static IEnumerable<string> All { get; } = new[]
        {
            Name, ObjectType, Description, CreationDate, LastModifiedDate, ApplicationName, OrganizationName, PersonName,
        };
    }
}
