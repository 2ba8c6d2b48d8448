/*
 * Lists the states ExportLink steps through: login, reading or changing the project link, choosing
 * a project, region and lock checks, update, linking and model positioning, then End.
 */
using DorviLin;
using vim;

namespace BribeRo
{
    public partial class AppShareGUIMaster 
    {
        internal partial class ExportLink : ExportBase
        {
            private enum State
            {
                RestoreLogin,
                Login,
                ReadProjectLink,
                QueryChangeProjectEmptyLink,
                SelectProjectNewOrExist,
                CreateProject,
                SelectProjectExist,
                CheckRegion,
                CheckLock,
                UpdateProject,
                Linked,
                SelectModelPositioning,
                End
            }
        }
    }
}
