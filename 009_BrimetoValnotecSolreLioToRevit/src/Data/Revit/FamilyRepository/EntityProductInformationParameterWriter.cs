using System.Globalization;
using Autodesk.Revit.DB;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Model;

namespace Brimeto.Valnotec.SolreLioToRevit.Data.Revit.FamilyRepository
{
    /// <summary>
    /// Writes an entity's source product information into the element's product information
    /// parameters. A parameter the element does not have, or cannot write, is left out; an
    /// entity without information writes nothing. Must run inside a transaction.
    /// </summary>
    public static class EntityProductInformationParameterWriter
    {
        public static void Apply(Document document, ElementId elementId, EntityProductInformation information)
        {
            var element = document.GetElement(elementId);
            if (element != null)
                Apply(element, information);
        }

        public static void Apply(Element element, EntityProductInformation information)
        {
            if (information == null)
                return;

            Write(element, EntityProductInformationParameters.Name, information.Name);
            Write(element, EntityProductInformationParameters.ObjectType, information.ObjectType);
            Write(element, EntityProductInformationParameters.Description, information.Description);
            Write(element, EntityProductInformationParameters.CreationDate, Date(information.CreationDate));
            Write(element, EntityProductInformationParameters.LastModifiedDate, Date(information.LastModifiedDate));
            Write(element, EntityProductInformationParameters.ApplicationName, information.ApplicationName);
            Write(element, EntityProductInformationParameters.OrganizationName, information.OrganizationName);
            Write(element, EntityProductInformationParameters.PersonName, information.PersonName);
        }

        /// <summary>An unset date (the default value) is written as nothing.</summary>
        private static string Date(DateTime date) =>
            date == default ? null : date.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);

        private static void Write(Element element, string parameterName, string value)
        {
            if (string.IsNullOrEmpty(value))
                return;

            var parameter = element.LookupParameter(parameterName);
            if (parameter != null && !parameter.IsReadOnly && parameter.StorageType == StorageType.String)
                parameter.Set(value);
        }
    }
}
