using System.Collections.Generic;
using UnityEngine.Serialization;
using UnityEngine.EventSystems;
using aux;

namespace UnityEngine.UI
{
    /// <summary>
    /// Graphic raycaster for canvases that casts from the main camera through a 3D pointer position
    /// instead of from a screen point.
    /// </summary>
    [RequireComponent(typeof(Canvas))]
    public class VR_Raycaster : BaseRaycaster
    {
        /// <summary>
        ///  Const to use for clarity when no event mask is set
        /// </summary>
        protected const int kNoEventMaskSet = -1;

        /// <summary>
        /// FormerlySerializedAs keeps values that were saved under the older field names.
        /// </summary>
        [FormerlySerializedAs("ignoreReversedGraphics")]
        [SerializeField]
        private bool m_IgnoreReversedGraphics = true;
        
        [FormerlySerializedAs("blockingObjects")]
        [SerializeField]
        private BlockingObjects m_BlockingObjects = BlockingObjects.None;

        /// <summary>
        /// -1 has every bit set, so by default the blocking checks include all layers.
        /// </summary>
        [SerializeField]
        protected LayerMask m_BlockingMask = kNoEventMaskSet;

        private Canvas m_Canvas;

        protected VR_Raycaster()
        { }

        private Canvas canvas
        {
            get
            {
                if (m_Canvas != null)
                    return m_Canvas;

                // Looked up once and cached; RequireComponent guarantees a Canvas on the same
                // object.
                m_Canvas = GetComponent<Canvas>();
                return m_Canvas;
            }
        }

        /// <summary>
        /// The order priority for sorting across multiple GraphicRaycasters.
        /// </summary>
        public override int sortOrderPriority
        {
            get
            {
                // We need to return the sorting order here as distance will all be 0 for overlay.
                if (canvas.renderMode == RenderMode.ScreenSpaceOverlay)
                    return canvas.sortingOrder + 100;

                return canvas.sortingOrder;
            }
        }
 
        /// <summary>
        /// The render order priority for sorting across multiple GraphicRaycasters.
        /// </summary>
        public override int renderOrderPriority
        {
            get
            {
                // We need to return the sorting order here as distance will all be 0 for overlay.
                if (canvas.renderMode == RenderMode.ScreenSpaceOverlay)
                    return canvas.renderOrder;

                return base.renderOrderPriority;
            }
        }
 
        /// <summary>
        /// Perform a raycast from the main camera towards the 3D mouse position.
        /// </summary>
        /// <param name="eventData">
        /// The mouse pointer event data for the current event.
        /// </param>
        /// <param name="resultAppendList">
        /// The list that will receive appended results.
        /// </param>
        public override void Raycast(PointerEventData eventData, List<RaycastResult> resultAppendList)
        {
            if (canvas.enabled == false)
            {
                return;
            }
            
            // Camera.main must exist. The ray starts at the camera and passes through the position
            // from Singleton<VR_UI5Transform>.Instance.
            var sd = Singleton<VR_UI5Transform>.Instance.GetMouse3dPos();
            var rayOrg = Camera.main.transform.position;
            Ray ray = new Ray(rayOrg, (sd - rayOrg).normalized);

            // Drawn only in the editor's Scene view; it has no effect on hits.
            Debug.DrawLine(ray.origin, sd);
            
            Raycast(eventData, resultAppendList, ray, true);
        }

        

        /// <summary>
        /// For the given canvas, find all graphics intersecting with the given ray
        /// and push them into the raycast results list.
        /// </summary>
        private void GraphicRaycast(Canvas canvas, Ray ray, List<RaycastHit> results)
        {
            IList<Graphic> foundGraphics = GraphicRegistry.GetGraphicsForCanvas(canvas);
            // Static buffer shared by every raycaster; it is cleared first so hits from an earlier
            // call are not carried over.
            s_SortedGraphics.Clear();
            for (int i = 0; i < foundGraphics.Count; ++i)
            {
                Graphic graphic = foundGraphics[i];

                // -1 means it hasn't been processed by the canvas, which means it isn't actually drawn
                if (graphic.depth == -1 || !graphic.raycastTarget)
                    continue;

                Vector3 worldPos;
                if (!RayIntersectsRectTransform(graphic.rectTransform, ray, out worldPos))
                    continue;

                // Converting back to a screen point lets each graphic run its own raycast filters,
                // such as masks.
                Vector2 pos = eventCamera.WorldToScreenPoint(worldPos);
                if (!graphic.Raycast(pos, eventCamera))
                    continue;

                RaycastHit hit;
                hit.graphic = graphic;
                hit.worldPos = worldPos;
                hit.fromMouse = false;

                s_SortedGraphics.Add(hit);
            }
            // Highest depth first, so the topmost drawn graphic leads the list.
            s_SortedGraphics.Sort((g1, g2) => g2.graphic.depth.CompareTo(g1.graphic.depth));
            for (int i = 0; i < s_SortedGraphics.Count; ++i)
                results.Add(s_SortedGraphics[i]);
            
        }

        [System.NonSerialized]
        static readonly List<RaycastHit> s_SortedGraphics = new List<RaycastHit>();

        struct RaycastHit
        {
            public Graphic graphic;
            public Vector3 worldPos;
            public bool fromMouse;
        }

        static bool RayIntersectsRectTransform(RectTransform rectTransform, Ray ray, out Vector3 worldPos)
        {
            // GetWorldCorners fills bottom-left, top-left, top-right, bottom-right, so corners[1]
            // - corners[0] is the left edge and corners[3] - corners[0] the bottom edge.
            Vector3[] corners = new Vector3[4];
            rectTransform.GetWorldCorners(corners);
            Plane plane = new Plane(corners[0], corners[1], corners[2]);

            float enter;
            // Fails when the ray is parallel to the plane or points away from it.
            if (!plane.Raycast(ray, out enter))
            {
                worldPos = Vector3.zero;
                return false;
            }

            Vector3 intersection = ray.GetPoint(enter);

            Vector3 bottomEdge = corners[3] - corners[0];
            Vector3 leftEdge = corners[1] - corners[0];
            // Each dot is the edge length times the distance along that edge; a point is inside
            // when 0 <= dot < squared edge length on both edges.
            float bottomDot = Vector3.Dot(intersection - corners[0], bottomEdge);
            float leftDot = Vector3.Dot(intersection - corners[0], leftEdge);
            if (bottomDot < bottomEdge.sqrMagnitude // If the intersection is right of the bottom side...
                && leftDot < leftEdge.sqrMagnitude // ...and right of the left side...
                && bottomDot >= 0f // ...and left of the right side...
                && leftDot >= 0f) // ...and above the bottom side...
            {
                // Dividing by the squared length turns each dot into a 0..1 fraction. Example: a
                // 200 by 100 rect hit 50 along and 25 up gives bottomDot 10000 of 40000 and
                // leftDot 2500 of 10000, so a quarter of each edge, which is the same point.
                worldPos = corners[0] + leftDot * leftEdge / leftEdge.sqrMagnitude + bottomDot * bottomEdge / bottomEdge.sqrMagnitude; // Intersection = Origin + s*Edge1 + t*Edge2, where s,t in [0,1]
                return true;
            }
            else
            {
                worldPos = Vector3.zero;
                return false;
            }
        }


        /// <summary>
        /// If successful, returns a list of all objects under the given ray. Optionally checks for colliders and
        /// sorts the results by proximity to the camera.
        /// </summary>
        /// <param name="eventData">Event data for the pointer.</param>
        /// <param name="resultAppendList">List of results to append to.</param>
        /// <param name="ray">The ray, in World Space.</param>
        /// <param name="checkForBlocking">If true, this will check for colliders.</param>
        private void Raycast(PointerEventData eventData, List<RaycastResult> resultAppendList, Ray ray, bool checkForBlocking)
        {
            // Get a list of any graphics that this ray passes over
            if (canvas == null)
                return;

            // MaxValue means nothing blocks unless a collider is found below.
            float hitDistance = float.MaxValue;

            if (checkForBlocking && blockingObjects != BlockingObjects.None)
            {
                float eventDistance = eventCamera.farClipPlane;
                if (blockingObjects == BlockingObjects.ThreeD || blockingObjects == BlockingObjects.All)
                {
                    var hits = Physics.RaycastAll(ray, eventDistance, m_BlockingMask);
                    for (int i = 0; i < hits.Length; i++)
                    {
                        if (hits[i].distance < hitDistance)
                            hitDistance = hits[i].distance;
                    }
                }

                if (blockingObjects == BlockingObjects.TwoD || blockingObjects == BlockingObjects.All)
                {
                    var hits = Physics2D.GetRayIntersectionAll(ray, eventDistance, m_BlockingMask);
                    if (hits.Length > 0 && hits[0].fraction * eventDistance < hitDistance)
                    {
                        // The 2D fraction is scaled by the far clip distance: a fraction of 0.25
                        // with a far plane of 1000 blocks at 250.
                        hitDistance = hits[0].fraction * eventDistance;
                    }
                }
            }
            
            m_RaycastResults.Clear();
            // Results arrive sorted by depth, and index below keeps that order.
            GraphicRaycast(canvas, ray, m_RaycastResults);
            for (var index = 0; index < m_RaycastResults.Count; index++)
            {
                GameObject go = m_RaycastResults[index].graphic.gameObject;
                bool appendGraphic = true;

                if (ignoreReversedGraphics)
                {
                    // If we have a camera compare the direction against the cameras forward.
                    Vector3 cameraForward = ray.direction;
                    Vector3 dir = go.transform.rotation * Vector3.forward;
                    // A canvas graphic faces the viewer when its forward axis points along the
                    // ray; zero or negative means it is seen from behind or edge-on.
                    appendGraphic = Vector3.Dot(cameraForward, dir) > 0;
                }

                float z = eventCamera.transform.InverseTransformPoint(m_RaycastResults[index].worldPos).z;
                // Points at or behind the event camera (z <= 0 in camera space) are dropped.
                if (z <= 0)
                    appendGraphic = false;

                /// ignore if graphic is behind
                if (appendGraphic)
                {
                    float distance = Vector3.Distance(ray.origin, m_RaycastResults[index].worldPos);
                    // Graphics at or beyond the nearest blocking collider are hidden by it.
                    if (distance >= hitDistance)
                        continue;

                    var castResult = new RaycastResult
                    {
                        gameObject = go,
                        module = this,
                        distance = distance,
                        index = resultAppendList.Count,
                        depth = m_RaycastResults[index].graphic.depth,
                        worldPosition = m_RaycastResults[index].worldPos,
                    };
                    resultAppendList.Add(castResult);
                }
            }
        }

        public override Camera eventCamera
        {
            get
            {
                // Null for overlay canvases and for screen-space-camera canvases with no camera;
                // otherwise the canvas camera, falling back to Camera.main.
                if (canvas.renderMode == RenderMode.ScreenSpaceOverlay ||
                    (canvas.renderMode == RenderMode.ScreenSpaceCamera && canvas.worldCamera == null))
                    return null;

                return canvas.worldCamera ? canvas.worldCamera : Camera.main;
            }
        }

        public bool ignoreReversedGraphics
        {
            get { return m_IgnoreReversedGraphics; }
            set { m_IgnoreReversedGraphics = value; }
        }

        public BlockingObjects blockingObjects { get { return m_BlockingObjects; } set { m_BlockingObjects = value; } }

        /// <summary>
        /// Which colliders can hide graphics behind them: none, 2D, 3D or both.
        /// </summary>
        public enum BlockingObjects
        {
            None = 0,
            TwoD = 1,
            ThreeD = 2,
            All = 3,
        }
        
        [System.NonSerialized] private List<RaycastHit> m_RaycastResults = new List<RaycastHit>();
    }
}
