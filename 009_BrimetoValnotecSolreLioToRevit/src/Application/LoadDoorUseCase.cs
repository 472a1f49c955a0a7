/*
 * Creates a door in the target model through ElementLoad.Run, which is handed a local function
 * that passes the door, the progress reporter and the caller's progress message to the repository.
 */
using Brimeto.Valnotec.SolreLioToRevit.Domain;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Model;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Repository;
using Brimeto.Valnotec.SolreLioToRevit.Domain.UseCase;

namespace Brimeto.Valnotec.SolreLioToRevit.Application
{
    public class LoadDoorUseCase : ILoadDoorUseCase
    {
        private readonly IProgressReporter progressReporter;
        private readonly ITargetRepository targetRepository;
        public LoadDoorUseCase(ITargetRepository targetRepository, IProgressReporter progressReporter)
        {
            this.targetRepository = targetRepository;
            this.progressReporter = progressReporter;
        }

        public void Run(DoorElement door, string progressMessage, ref Status status)
        {
            ElementLoad.Run(
                door.Id,
                door.Name,
                ref status,
                Act);

            // The door's status is the one ElementLoad.Run supplies, not the caller's status
            // directly.
            void Act(ref Status doorStatus)
            {
                this.targetRepository.CreateDoorGeometry(door, this.progressReporter, progressMessage, ref doorStatus);
            }
        }
    }
}
