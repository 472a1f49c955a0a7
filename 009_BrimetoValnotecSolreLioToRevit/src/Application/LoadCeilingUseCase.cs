/*
 * Loads a ceiling into the target by walking each segment of each ceiling geometry inside an
 * ElementLoad run, checking for cancellation before every segment and creating it through the
 * target repository.
 */
using Brimeto.Valnotec.SolreLioToRevit.Domain.Model;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Repository;
using Brimeto.Valnotec.SolreLioToRevit.Domain.UseCase;

namespace Brimeto.Valnotec.SolreLioToRevit.Application;

public class LoadCeilingUseCase : ILoadCeilingUseCase
{
  Domain.Repository.ITargetRepository _targetRepository;
  Domain.IProgressReporter _progressReporter;
  public LoadCeilingUseCase(ITargetRepository targetRepository, Domain.IProgressReporter progressReporter) {
    _targetRepository = targetRepository;
    _progressReporter = progressReporter;
  }
  public void Run(Ceiling ceiling, ref Status status) {
    ElementLoad.Run(ceiling.Id, ceiling.Name, ref status, (ref Status ceilingStatus) => {
      foreach (CeilingGeometry ceilingGeometry in ceiling.Geometries) {
        foreach (FloorSegment segment in ceilingGeometry.CeilingSegments) {
          // Cancellation is checked per segment, so segments created earlier remain and the rest
          // are skipped.
          if (_progressReporter.IsCancelled) {
            ceilingStatus = Status.Cancelled;
            return;
          }
          _progressReporter.SetProgress(_progressReporter.Count);
          // Segments without a surface material fall back to Material.GetDefault(); ceilingStatus
          // is passed by reference so the repository can update it.
          _targetRepository.CreateCeilingGeometry(segment, segment.SurfaceMaterial ?? Material.GetDefault(), ceiling.GlobalPlacement, ceiling.EntityInformation, ref ceilingStatus);
        }
      }
    });
  }
}
