/*
 * Wraps a Revit document with a name and a settable category that starts as generic model, and
 * closes the document only while Revit still reports it valid.
 */
using System;
using Autodesk.Revit.DB;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Model;

namespace Brimeto.Valnotec.SolreLioToRevit.Data.Revit.Model;

public record FamilyDocument (Document Document, String Name) : IFamilyDocument
{
    BuiltInCategory category = BuiltInCategory.OST_GenericModel;

    public BuiltInCategory Category
    {
        get => category;
        set => category = value;
	}

    public virtual Boolean IsActive => false;

    public void Close(Boolean saveModified)
    {
        // Skips the close once the document object is no longer valid, such as after an earlier
        // close.
        if (Document.IsValidObject)
        {
            Document.Close(saveModified);
        }
	}
}
