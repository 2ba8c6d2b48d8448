/*
 * Holds the working folder path as an observable property and changes it by running a
 * folder-change process.
 */
using System.Threading.Tasks;
using static ralveto.Utils;
using async;

namespace ui7.preferences
{
    public class WorkingFolderModel
    {
        private readonly EventedProperty<string> _currentPath = new(GlobalConfig.WorkingFolder);

        public IGetEventedProperty<string> CurrentPath => _currentPath;

        public async Task SetPath(string newPath)
        {
            // Case is ignored, so changing "Models" to "models" starts no process.
            if (string.Compare(newPath, _currentPath.Value, System.StringComparison.OrdinalIgnoreCase) == 0)
            {
                return;
            }

            await new ChangeWorkingFolderProcess(newPath).DoAsync();
            
            // The value is read back from the global config, not taken from newPath. If the
            // process throws, the property keeps its old value.
            _currentPath.Value = GlobalConfig.WorkingFolder;
        }
    }
}
