// Written from its caller (RevisionControl.3's GetRevisionDiffSizeAsync): no file of the tree holds
// ClouderProject.GetProjectRevisionSizeAsync. The server's one size request is get-revision-diff-size
// (RevisionControl.RequestProjectRevisionDiffSize); it answers for the revision number it is given.
using System.Collections.Generic;
using System.Threading.Tasks;
using vim.AppOp;

namespace amazon.lib
{
    internal partial class ClouderProject
    {
        internal static Task<(ResultInfo resInfo, long diffSize)> GetProjectRevisionSizeAsync(Context ctx, string prj_uuid, int revisionNumber, List<string> sceneUxternalUuids)
            => RevisionControl.RequestProjectRevisionDiffSize(prj_uuid, revisionNumber, sceneUxternalUuids, ctx);
    }
}
