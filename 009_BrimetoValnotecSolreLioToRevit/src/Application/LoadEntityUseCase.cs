/*
 * Builds the elements of one entity in a family document, choosing a builder for each geometry by
 * its runtime type. Run passes the work to ElementLoad.Run as a callback. LoadGeometries walks the
 * geometries, checking cancellation before each one and catching failures per geometry so the rest
 * still load. ProcessGeometry creates graphics containers and textured shells directly; other
 * kinds come back as solids, which are scaled back and created as freeform elements. Status is
 * threaded by ref, and this class itself only ever sets it to Cancelled or ErrorOccurred.
 */
using System;
using System.Collections.Generic;
using Brimeto.Valnotec.SolreLioToRevit.Domain;
using Brimeto.Valnotec.SolreLioToRevit.Domain.BIM;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Localization;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Model;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Repository;
using Brimeto.Valnotec.SolreLioToRevit.Domain.UseCase;

namespace Brimeto.Valnotec.SolreLioToRevit.Application;

/// <summary>Builds the Revit elements for an Entity.</summary>
internal class LoadEntityUseCase : ILoadEntityUseCase {
	private readonly ITargetRepository targetRepository;
	private readonly IProgressReporter progressReporter;

	/// <summary>Initializes with the repository and progress reporter.</summary>
	public LoadEntityUseCase(ITargetRepository targetRepository, IProgressReporter progressReporter) {
		this.targetRepository = targetRepository;
		this.progressReporter = progressReporter;
	}

	/// <summary>Creates the geometries of the Entity in the family document.</summary>
	public void Run(IFamilyDocument familyDoc, Entity entity, string progressMessage, ref Status status) {
		// The callback receives its own status by ref, which ElementLoad.Run supplies, and the
		// geometry methods update it.
		ElementLoad.Run(entity.Id, entity.Name, ref status,
			(ref Status entityStatus) => LoadGeometries(familyDoc, entity, progressMessage, ref entityStatus));
	}

	private void LoadGeometries(IFamilyDocument familyDoc, Entity entity, string progressMessage, ref Status status) {
		// An entity with no geometries creates nothing and leaves the status untouched.
		if (entity.Geometries.Count > 0) {
			foreach (IGeometry geometry in entity.Geometries) {
				// Cancellation is checked before each geometry, so geometries already created stay
				// and the remaining ones are skipped.
				if (progressReporter.IsCancelled) {
					status = Status.Cancelled;
					return;
				}
				// One failing geometry sets ErrorOccurred but does not stop the loop over the
				// others.
				try {
					ProcessGeometry(familyDoc, entity.Name, geometry, progressMessage, ref status);
				}
				catch (Exception e) {
					Log.Error($"Error creating family instance for entity '{familyDoc.Name}' '{entity.Name}'", e);
					progressReporter.SetProgressMessage(UiStrings.CommonMessageWithDetails(
						UiStrings.ProgressEntityInstanceFailed(entity.Name, familyDoc.Name), e.Message));
					status = Status.ErrorOccurred;
				}
			}
		}
	}
	
	private void ProcessGeometry(IFamilyDocument familyDoc, string entityName, IGeometry geometry, string progressMessage, ref Status status) {
		// The list starts empty, so cases that create elements themselves, and geometry types
		// matching no case, skip the freeform loop below.
		IReadOnlyList<ISolidGeometry> results = Array.Empty<ISolidGeometry>();
		double geometryScaleFactor = geometry.ScaleFactor;
		ISolidGeometry sourceSolid;
		
		// The guarded textured case is tested before the plain FacetedBRepWithTexture case, so
		// textured BReps failing IsTexturedBRep still load as solids.
		switch (geometry) {
			case FacetedBRep brep:
				results = CreateBrepAsSolids(familyDoc, entityName, brep.LocalPlacement, brep.Faces, geometryScaleFactor, progressMessage, ref status);
				break;

			case FacetedBRepWithTexture faceBrepWithTexture when GeometryRoutingPolicy.IsTexturedBRep(faceBrepWithTexture):
				// A created textured shell ends the case with no solids; if it is not created, the
				// BRep falls back to solids built from its faces.
				if (targetRepository.CreateTexturedShell(familyDoc, faceBrepWithTexture, ref status)) {
					break;
				}
				results = CreateBrepAsSolids(familyDoc, entityName, faceBrepWithTexture.LocalPlacement, faceBrepWithTexture.Faces, geometryScaleFactor, progressMessage, ref status);
				break;

			case FacetedBRepWithTexture brepWithTexture:
				results = CreateBrepAsSolids(familyDoc, entityName, brepWithTexture.LocalPlacement, brepWithTexture.Faces, geometryScaleFactor, progressMessage, ref status);
				break;
			
			case GraphicsContainer graphicsContainer:
				CreateGraphicsContainer(familyDoc, entityName, graphicsContainer.LocalPlacement,
					graphicsContainer.Lines, graphicsContainer.Arcs, geometryScaleFactor, progressMessage, ref status);
				break;
				
			case SweptDisk sweptDisk:
				sourceSolid = CreateSweptDiskSolids(familyDoc, entityName, sweptDisk.LocalPlacement, sweptDisk.SweptDisks, geometryScaleFactor, progressMessage, ref status);
				if (sourceSolid != null) {
					// The swept disks give at most one solid, wrapped so it goes through the same
					// freeform loop.
					results = new[] { sourceSolid };
				}
				break;
		}
		
		foreach (var solid in results) {
			try {
				// Solids are built at the scaled size, so they are scaled by the inverse: with a
				// scale factor of 1000 the copy is scaled by 0.001.
				var displaySolid = solid.ScaledCopy(1.0 / geometryScaleFactor);
				// A geometry without a material gets the default material.
				targetRepository.CreateFreeform(familyDoc, displaySolid, geometry.Layer, geometry.Material ?? Material.GetDefault(), ref status);
			}
			catch (Exception e) {
				Log.Error($"Error creating a solid of entity '{entityName}' in family '{familyDoc.Name}'", e);
				status = Status.ErrorOccurred;
			}
		}
	}

	private IReadOnlyList<ISolidGeometry> CreateBrepAsSolids(IFamilyDocument familyDoc, string entityName, Tekla.Common.Geometry.AffineTransform3 placement, List<Face> faces, double scaleFactor, string progressMessage, ref Status status) {
		try {
			progressReporter.SetProgressMessage(UiStrings.ProgressStepFaces(progressMessage, faces.Count));
			// The repository's short-curve tolerance is passed along with the faces and scale
			// factor.
			return targetRepository.CreateSolidsForFaces(faces, placement, scaleFactor, targetRepository.GetShortCurveTolerance(), ref status);
		}
		catch (Exception e) {
			Log.Error($"Error creating faceted BRep solid: {e.Message} - Family: '{familyDoc.Name}', faces count: {faces.Count}", e);
			status = Status.ErrorOccurred;
			// An empty list makes ProcessGeometry create no freeform for this geometry.
			return Array.Empty<ISolidGeometry>();
		}
	}

	/// <summary>Creates model lines and arcs for the Entity's graphics geometry.</summary>
	public void CreateGraphicsContainer(IFamilyDocument familyDoc, string entityName, Tekla.Common.Geometry.AffineTransform3 placement, List<Tekla.Common.Geometry.Segment3> lines, List<Tekla.Common.Geometry.Arc3> arcs, double scaleFactor, string progressMessage, ref Status status) {
		// Lines are created before arcs, each step announced with its own count. Nothing here
		// catches errors, so exceptions reach the catch in LoadGeometries.
		progressReporter.SetProgressMessage(UiStrings.ProgressStepSegments(progressMessage, lines.Count));
		targetRepository.CreateSolidForLines(familyDoc, placement, lines, progressMessage, ref status);

		progressReporter.SetProgressMessage(UiStrings.ProgressStepArcs(progressMessage, arcs.Count));
		targetRepository.CreateSolidForArcs(familyDoc, placement, arcs, progressMessage, ref status);
	}

	private ISolidGeometry CreateSweptDiskSolids(IFamilyDocument familyDoc, string entityName, Tekla.Common.Geometry.AffineTransform3 placement, List<Tekla.Common.Geometry.Shapes.SweptDiskSolid> sweptDisks, double scaleFactor, string progressMessage, ref Status status) {
		try {
			// An empty disk list returns null without a progress message, which ProcessGeometry
			// reads as no solid.
			if (sweptDisks.Count == 0) {
				return null;
			}
			progressReporter.SetProgressMessage(UiStrings.ProgressStepSweptDisks(progressMessage, sweptDisks.Count));
			return targetRepository.CreateSolidForSweptDisks(sweptDisks, placement, scaleFactor, ref status);
		}
		catch (Exception e) {
			Log.Error($"Error creating SweptDiskSolid", e);
			status = Status.ErrorOccurred;
			return null;
		}
	}
}
