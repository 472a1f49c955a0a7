using System;
using WelleVia.Utils;

namespace Brimeto.Technology.RevitTrbTranslator.Core
{

	/// <summary>
	/// Progress reporter for creating trb-file from Revit.
	/// </summary>
	public sealed class TrbTranslatorProgressReporter: ProgressReporter
    {
        /// <summary>
        /// This default constructor _must not_ be used to instantiate the class.
        /// </summary>
        protected TrbTranslatorProgressReporter()
        {
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="parProgressAction">Sends progress changed status reports.</param>
        public TrbTranslatorProgressReporter(Action<int> parProgressAction) : base(parProgressAction)
        {
            // The weights are relative: 1, 10, 2 and 1 give a total of 14, so Revit processing
            // takes about 71% of the progress bar.
            AddPhase(new ProgressReporterPhase(TrbTranslatorProgressReporter.Phases.Init, 1));

            
            AddPhase(new ProgressReporterPhase(TrbTranslatorProgressReporter.Phases.ProcessingRevit, 10));
            AddPhase(new ProgressReporterPhase(TrbTranslatorProgressReporter.Phases.SaveLocalFiles, 2));
            AddPhase(new ProgressReporterPhase(TrbTranslatorProgressReporter.Phases.Lead, 1));
        }



        /// <summary>
        /// Phase identifiers.
        /// </summary>
        public static class Phases
        {
            /// <summary>
            /// The IDs are new on every process start, so they are only valid within one run and
            /// must not be persisted.
            /// </summary>
            public static Guid Init { get; } = Guid.NewGuid();
            public static Guid ProcessingRevit { get; } = Guid.NewGuid();
            public static Guid SaveLocalFiles { get; } = Guid.NewGuid();
            public static Guid Lead { get; } = Guid.NewGuid();

        }
    }
}
