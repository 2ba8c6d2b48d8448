using System.Collections.Generic;
using System.Linq;
using ralveto;
using Scheduler.Proto;

namespace Scheduler.Gui.ViewModels
{
    /// <summary>
    /// One snapshot of a table's filter: the values picked in each selector and the search text.
    /// An empty list lets every row through on that criterion; tables replace the whole snapshot
    /// when the filter changes, so a snapshot is never edited after it is handed out.
    /// </summary>
    public class FilterData
    {
        public string Text { get; init; } = string.Empty;

        public IReadOnlyList<string> ProjectNames { get; init; } = new List<string>();

        public IReadOnlyList<string> TaskTypes { get; init; } = new List<string>();

        public IReadOnlyList<TaskRunStateEnum> States { get; init; } = new List<TaskRunStateEnum>();

        public IReadOnlyList<MessageLevel> AlertLevels { get; init; } = new List<MessageLevel>();

        /// <summary> Nothing picked and no search text: every row passes. </summary>
        public bool IsEmpty() => string.IsNullOrWhiteSpace(Text) && !ProjectNames.Any() && !TaskTypes.Any() &&
                                 !States.Any() && !AlertLevels.Any();
    }
}
