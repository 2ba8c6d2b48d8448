/*
 * Lists the top-level CAD models as checkable nodes sorted by name and turns the checked ones back
 * into LinkState entries. A model starts checked when an existing selection entry matches its
 * source file name.
 */
using System.Collections.Generic;
using System.Linq;
using vim;
using SharedGui.ViewModels;

namespace SharedGui.Scheduler.ViewModels
{
    public class ModelsSelectionViewModel
    {
        public ModelSelectionNode[] Items { get; }

        public ModelsSelectionViewModel(IReadOnlyList<CadModelMergeData> models, IReadOnlyList<LinkState> selection)
        {
            // Only models whose path has exactly one element are listed; ModelName shows that
            // element, while sorting uses name. With a null selection, IsChecked starts as null
            // rather than false.
            Items = models.Where(m => m.path.Count == 1)
                          .OrderBy(s => s.name)
                          .Select(model => new ModelSelectionNode
                          {
                              SourceFilename = model.sourceFileName,
                              ModelName = model.path[0],
                              IsChecked = selection?.Any(item => item.Name == model.sourceFileName)
                          })
                          .ToArray();
        }

        public IEnumerable<LinkState> GetSelectedModels()
        {
            // A null IsChecked counts as unchecked, and only the source file name is carried into
            // each LinkState.
            return Items.Where(item => item.IsChecked ?? false)
                        .Select(item => new LinkState {Name = item.SourceFilename});
        }

        public class ModelSelectionNode : BaseViewModel
        {
            private bool? _isChecked;

            public string SourceFilename { get; init; }

            public string ModelName { get; init; }

            public string ToolTip => SourceFilename;

            public bool? IsChecked
            {
                get
                {
                    return _isChecked;
                }

                set
                {
                    _isChecked = value;
                    SetField(ref _isChecked, value);
                }
            }
        }
    }
}
