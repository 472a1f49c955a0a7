using System;

namespace Brimeto.Valnotec.SolreLioToRevit.Domain.Repository;

/// <summary>
/// A family could not be given the Revit category its element maps to.
/// </summary>
public sealed class CategoryAssignmentException : Exception
{
    public CategoryAssignmentException(string message, Exception? innerException = null)
        : base(message, innerException)
    {
    }
}
