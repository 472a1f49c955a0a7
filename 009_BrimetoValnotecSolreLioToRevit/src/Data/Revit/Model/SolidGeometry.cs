/*
 * Wraps a Revit solid; scaling passes the identity affine transform and the factor to the mapper,
 * then returns a new record holding a transformed copy of the solid.
 */
using System;
using Autodesk.Revit.DB;
using Tekla.Common.Geometry;

namespace Brimeto.Valnotec.SolreLioToRevit.Data.Revit.Model;

public record SolidGeometry (Autodesk.Revit.DB.Solid Solid) : SolreLioToRevit.Domain.Model.ISolidGeometry
{
    public SolreLioToRevit.Domain.Model.ISolidGeometry ScaledCopy (Double scaleFactor)
    {
        var transform = DomainToRevitMapper.ToTransform (AffineTransform3.Identity, scaleFactor);
        return new SolidGeometry (SolidUtils.CreateTransformed (Solid, transform));
	}
}
