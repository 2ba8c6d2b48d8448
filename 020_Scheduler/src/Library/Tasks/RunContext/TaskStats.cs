// Written for the build (declared nowhere in the tree): the phase times the export steps stamp on
// the run context and BaseStatisticsBuilder turns into durations (end minus start).
namespace Scheduler.Library.Tasks.RunContext
{
    public class TaskStats
    {
        public DateTime UpdatePhaseStart { get; set; }
        public DateTime UpdatePhaseEnd { get; set; }
        public DateTime CadLoadingPhaseStart { get; set; }
        public DateTime CadLoadingPhaseEnd { get; set; }
        public DateTime MergeScenesPhaseStart { get; set; }
        public DateTime MergeScenesPhaseEnd { get; set; }
        public DateTime ExportPhaseStart { get; set; }
        public DateTime ExportPhaseEnd { get; set; }
        public DateTime LaunchSceneProcessorPhaseStart { get; set; }
        public DateTime LaunchSceneProcessorPhaseEnd { get; set; }
        public DateTime ImportPhaseStart { get; set; }
        public DateTime ImportPhaseEnd { get; set; }
        public DateTime MoveImportToViewerPhaseStart { get; set; }
        public DateTime MoveImportToViewerPhaseEnd { get; set; }
        public DateTime CommitPhaseStart { get; set; }
        public DateTime CommitPhaseEnd { get; set; }
    }
}
