/*
 * Marks a wrapped Revit family document as active, under the fixed name "ActiveFamilyDocument".
 */
using System;
using Autodesk.Revit.DB;

namespace Brimeto.Valnotec.SolreLioToRevit.Data.Revit.Model;

public record ActiveFamilyDocument (Document Document) : FamilyDocument (Document,"ActiveFamilyDocument")
{
	public override Boolean IsActive => true;

}
