/*
 * Exposes, as an evented flag plus a count, whether FtsManager reports sheets without FTS in the
 * current project. SetProject stores the project and refreshes at once; later changes are only
 * picked up when RefreshSheetsWithoutFtsProps is called again.
 */
using fts;
using ralveto;

namespace documents.v2
{
    public class SheetsWithoutFtsObserver
    {
        public IGetEventedProperty<bool> HasSheetsWithoutFts => hasSheetsWithoutFts;

        public int CountSheetsWithoutFts { get; private set; }

        private readonly EventedProperty<bool> hasSheetsWithoutFts = new EventedProperty<bool>();
        private Project currentProject;

        public void SetProject(Project project)
        {
            currentProject = project;
            
            RefreshSheetsWithoutFtsProps();
        }

        public void RefreshSheetsWithoutFtsProps()
        {
            // With no project only the flag is reset; CountSheetsWithoutFts keeps its last value.
            if (currentProject == null)
            {
                hasSheetsWithoutFts.Value = false;
                return;
            }
            CountSheetsWithoutFts = FtsManager.GetCountOfSheetsWithoutFts(currentProject);
            hasSheetsWithoutFts.Value = CountSheetsWithoutFts > 0;
        }
    }
}
