using System;

namespace Brimeto.Valnotec.SolreLioToRevit.Domain.Repository;

/// <summary>
/// A Revit family template the import needs is not installed.
/// </summary>
public sealed class FamilyTemplateMissingException : Exception
{
    public FamilyTemplateMissingException(string templatePath)
        : base("The family template '" + templatePath + "' was not found.")
    {
        TemplatePath = templatePath;
    }

    public string TemplatePath { get; }
}
