/*
 * Scene-side copies of level and grid definitions, each tagged with the entity ID of the link it
 * came from. They keep the source values, so ToAbs can re-place them under a new transform any
 * number of times without compounding. Two small result carriers are also defined here: a
 * grid-pair intersection, and a visual-operations list together with its status.
 */
using vim;

public sealed partial class SceneBuilder
{
    public class LevelMem : LevelDef
    {
        public ralveto.Project.Props5.EntityID LinkEntityId { get; private set; }

        /// <summary>
        /// Values from the source LevelDef; ToAbs always derives from these, never from the current
        /// elevation and offsetToBase.
        /// </summary>
        private readonly float OriginalElevation;
        private readonly float OriginalOffsetToBase;

        /// <summary>
        /// Only the vertical scale and offset of the transform apply: original elevation 3,
        /// BasisY.y 1 and Orig.y 10 give 13. offsetToBase becomes the original value minus
        /// sceneElevation.
        /// </summary>
        public void ToAbs(Transform_d transform, double sceneElevation)
        {
            elevation = OriginalElevation * (float)transform.BasisY.y + (float)transform.Orig.y;
            offsetToBase = OriginalOffsetToBase - (float)sceneElevation;
        }

        /// <summary>
        /// Identity is the link plus the level id, which matches GetHashCode; SameAs is the looser
        /// name-and-elevation test.
        /// </summary>
        public override bool Equals(object obj)
        {
            return obj is LevelMem other ? LinkEntityId.Equals(other.LinkEntityId) && id == other.id : false;
        }

        public bool SameAs(LevelMem other)
        {
            // Elevations compare with Mathf.Approximately, so tiny float differences after ToAbs
            // still count as the same level.
            return !(other is null) && name == other.name && UnityEngine.Mathf.Approximately(elevation, other.elevation);
        }

        public override int GetHashCode()
        {
            return unchecked(1009 * LinkEntityId.GetHashCode() + id.GetHashCode());
        }

        public LevelMem(ralveto.Project.Props5.EntityID LinkEntityId, LevelDef LevelDef)
        {
            this.LinkEntityId = LinkEntityId;
            name = LevelDef.name;
            offsetToBase = LevelDef.offsetToBase;
            offsetToSurvey = LevelDef.offsetToSurvey;
            id = LevelDef.id;

            OriginalElevation = LevelDef.elevation;
            OriginalOffsetToBase = LevelDef.offsetToBase;
        }
    }

    public class GridMem : GridDef
    {
        public ralveto.Project.Props5.EntityID LinkEntityId { get; private set; }

        private readonly Vector3 start0;
        private readonly Vector3 end0;

        public void ToAbs(Transform_d transform)
        {
            // With no transform, the current start and end are kept as they are.
            if (transform is null)
            {
                return;
            }
            start = transform.TransformPoint(start0);
            end = transform.TransformPoint(end0);
        }

        public GridMem(ralveto.Project.Props5.EntityID LinkEntityId, GridDef gr)
        {
            this.LinkEntityId = LinkEntityId;
            start0 = gr.start;
            end0 = gr.end;
            // Until ToAbs runs, start and end equal the source coordinates.
            start = new Vector3 { x = gr.start.x, y = gr.start.y, z = gr.start.z };
            end = new Vector3 { x = gr.end.x, y = gr.end.y, z = gr.end.z };
            name = gr.name;
        }
    }

    public class GridIntersection
    {
        public SGridPair GridPair;
        public UnityEngine.Vector2 Intersection;
        public UnityEngine.Vector3 GridDir1;
        public UnityEngine.Vector3 GridDir2;

        public GridIntersection(SGridPair pair, UnityEngine.Vector2 intersection, UnityEngine.Vector3 gridDir1, UnityEngine.Vector3 gridDir2)
        {
            GridPair = pair;
            Intersection = intersection;
            GridDir1 = gridDir1;
            GridDir2 = gridDir2;
        }
    }

    public struct GetVisualOpsResult
    {
        public amazon.lib.ResultInfo resInfo;
        public System.Collections.Generic.List<VisualOperation> visual_operations;

        public GetVisualOpsResult(amazon.lib.ResultInfo resInfo, System.Collections.Generic.List<VisualOperation> visual_operations = null)
        {
            this.resInfo = resInfo;
            this.visual_operations = visual_operations;
        }

        /// <summary>
        /// Lets callers unpack the result as var (info, ops) = result.
        /// </summary>
        public void Deconstruct(out amazon.lib.ResultInfo resInfo, out System.Collections.Generic.List<VisualOperation> visual_operations)
        {
            resInfo = this.resInfo;
            visual_operations = this.visual_operations;
        }
    }
}
