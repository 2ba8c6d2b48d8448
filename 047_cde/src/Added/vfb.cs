// Written from its call in SceneBuilder.TreeModelScene.cs (the clash run's error log): the file and line
// of the code that reads it, for log lines.
using System.Collections.Generic;

namespace ralveto.Rfail
{
    public static class Rfail
    {
        /// <summary>"file:line" of the caller (from its debug symbols; the method name when there are none).</summary>
        public static string __FILE_LINE_STR__
        {
            get
            {
                var frame = new System.Diagnostics.StackFrame(1, true);
                var file = frame.GetFileName();
                return file != null ? $"{System.IO.Path.GetFileName(file)}:{frame.GetFileLineNumber()}" : frame.GetMethod()?.Name;
            }
        }
    }
}

// The clash run's managed steps over the scene's clash data (written from their calls in
// SceneBuilder.TreeModelScene.cs RunClashesTestAsync / prepareBothPropertyIgnoreRules4ClashesTest).
public sealed partial class SceneBuilder
{
    public partial class InstanceCadPartRegular
    {
        /// <summary> Adds this part's layer of a both-property ignore rule (its rule.indx): the attribute's
        /// cached values in this part's database, null where the part has none, so layers stay aligned. </summary>
        public void PrepareClashClashGetIsSelectedStates(ralveto.db.Attrib attrib, ralveto.Project.Props5.Search.PropertyCondition.FlagsEnum flags)
        {
            if (clashesData == null)
                return;
            lock (clashesData)
            {
                clashesData.bothAttribIgnore ??= new List<ralveto.Project.Props5.DBConnection.CachedAttrib>();
                clashesData.bothAttribIgnore.Add(dbc?.GetCachedAttrib(attrib, (ralveto.db.AttribBase.FlagsEnum)flags));
            }
        }
    }

    public partial class InstanceCadPartPointCloud
    {
        /// <summary> Objects the cloud adds to its selection set's count: the cloud is one object. </summary>
        internal int baseCount => 1;
    }

    partial class TreeModelScene
    {
        /// <summary> Marks, for each part's tree, the nodes holding objects of set A and of set B, so the broad
        /// phase walks only those (sizeHint: the sets' average size, unused by the marking itself). </summary>
        private void ClashesPrepareTreeStatesForBroadPhase(int sizeHint)
        {
            foreach (var instance in GetInstancesCadPartRegular())
                instance.clashesData?.FillTreeStates();
        }
    }
}
