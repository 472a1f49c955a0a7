using System;
using System.Collections.Generic;
using System.Linq;

namespace WelleVia.Utils
{
    /// <summary>
    /// Reports one overall percentage for work done in weighted phases: each phase counts by its
    /// weight, so with weights 1 and 3 a finished first phase alone is 25%.
    /// </summary>
    public abstract class ProgressReporter
    {
        private readonly Action<int> progressAction;
        private readonly List<ProgressReporterPhase> phases = new List<ProgressReporterPhase>();

        protected ProgressReporter()
        {
        }

        protected ProgressReporter(Action<int> progressAction)
        {
            this.progressAction = progressAction;
        }

        protected void AddPhase(ProgressReporterPhase phase)
        {
            phases.Add(phase);
        }

        /// <summary>
        /// Percent is clamped to 0..100. An id that names no phase is ignored.
        /// </summary>
        public void SetProgress(Guid phaseId, int percent)
        {
            ProgressReporterPhase phase = phases.FirstOrDefault(p => p.PhaseId == phaseId);
            if (phase == null)
            {
                return;
            }
            phase.Percent = Math.Clamp(percent, 0, 100);
            MoveMessageQueue();
        }

        public void SetDone(Guid phaseId)
        {
            SetProgress(phaseId, 100);
        }

        /// <summary>
        /// Hands the current overall percentage to the callback, so a waiting UI can repaint
        /// during long loops.
        /// </summary>
        public void MoveMessageQueue()
        {
            progressAction?.Invoke(OverallPercent());
        }

        private int OverallPercent()
        {
            int totalWeight = phases.Sum(p => p.Weight);
            if (totalWeight <= 0)
            {
                return 0;
            }
            return (int)(phases.Sum(p => (double)p.Weight * p.Percent) / totalWeight);
        }
    }

    public class ProgressReporterPhase
    {
        public ProgressReporterPhase(Guid phaseId, int weight)
        {
            PhaseId = phaseId;
            Weight = weight;
        }

        public Guid PhaseId { get; }

        public int Weight { get; }

        public int Percent { get; internal set; }
    }
}
