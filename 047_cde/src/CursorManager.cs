/*
 * Maps cursor kinds to textures assigned in the inspector and applies them through Unity's
 * Cursor.SetCursor, remembering the last kind applied. Awake fills the map. The static SetCursor
 * picks the kind, falling back to the default when the mouse is off screen. SetCursorImpl then
 * applies it only when it differs from the last cursor and has a map entry. The static members
 * reach the map through Singleton<CursorManager>.Instance.
 */
using UnityEngine;
using System.Collections.Generic;

using aux;

public class CursorManager : MonoBehaviour
{
    /// <summary>
    /// Aliases share the value of an e-prefixed member, so every alias selects the same map entry
    /// and compares equal to it, e.g. CURSOR.busy == CURSOR.eCIRCLE.
    /// </summary>
    public enum CURSOR { eNONE, eCAN_SELECT, eMOVE, eDRAG, eROTATE, eCREATING,
        eHAND = 9, eHAND_HOLD = 10,
        eTELEPORT_CLICK = 11,
        eCIRCLE = 12,
        eDRAG_HORIZONTAL = 13,
        eDRAG_VERTICAL = 14,
        eCROSS = 15,
        // No cursor of their own: as unmapped values they keep the current cursor.
        eMAGNIFY_MINUS = 16, eMINI_VIEW_AREA = 17,

        // The names the screens and modes use for the same cursors.
        DEFAULT = eNONE, NORMAL = eNONE, Normal = eNONE, ARROW = eNONE, Arrow = eNONE, arrow = eNONE,
        CURSOR_ARROW = eNONE, CURSOR_DEFAULT = eNONE, default_cursor = eNONE, none = eNONE, Simple = eNONE,
        IDLE = eNONE, RESET = eNONE,
        CURSOR_POINT_HAND = eCAN_SELECT, POINT = eCAN_SELECT, LINK_SELECT = eCAN_SELECT, issueHand = eCAN_SELECT,
        MOVE = eMOVE, MOVE_V1 = eMOVE, cMOVE_TABLE = eMOVE, Pan = eMOVE, NEED_2 = eMOVE,
        DRAG = eDRAG, CURSOR_DRAG = eDRAG, DRAG_UP = eDRAG, MOVE_V2 = eDRAG,
        RotateZ = eROTATE,
        draw = eCREATING, MEASURE_CREATE = eCREATING, createViewport = eCREATING, PENCIL_MOVE_END = eCREATING,
        HAND = eHAND, HAND_OPEN = eHAND, HAND_INTERACT = eHAND, GRAB = eHAND, Grabbe = eHAND,
        PRIMARY = eHAND_HOLD, dragHand = eHAND_HOLD,
        TELEPORT = eTELEPORT_CLICK,
        busy = eCIRCLE,
        DragHorizontal = eDRAG_HORIZONTAL, RESIZEH = eDRAG_HORIZONTAL, RESIZE_COLUMN = eDRAG_HORIZONTAL,
        RESIZE_WE = eDRAG_HORIZONTAL, ResizeHorizontal = eDRAG_HORIZONTAL, cHOR_ARROW = eDRAG_HORIZONTAL,
        Default_LeftRight = eDRAG_HORIZONTAL, WINDOW_RIGHT = eDRAG_HORIZONTAL, WIN_H = eDRAG_HORIZONTAL,
        WIN_V = eDRAG_VERTICAL,
        crosshair = eCROSS,
        magnifyMinus = eMAGNIFY_MINUS, MiniViewArea = eMINI_VIEW_AREA
    };

    [System.Serializable]
    public sealed class CursorData
    {
        public Texture2D texture;
        /// <summary>
        /// Hotspot as a fraction of the texture's width and height, scaled to pixels in
        /// SetCursor(CursorData).
        /// </summary>
        public Vector2 pivot = new Vector2();
    }

    [SerializeField] CursorData MarkupCanSelectCursor;
    [SerializeField] CursorData MarkupMoveCursor;
    [SerializeField] CursorData MarkupDragCursor;
    [SerializeField] CursorData MarkupRotateCursor;
    [SerializeField] CursorData MarkupCreatingCursor;

    [SerializeField] CursorData SheetHandCursor;
    [SerializeField] CursorData SheetHoldHandCursor;
    [SerializeField] CursorData teleportClickCursor;
    [SerializeField] CursorData CircleCursor;
    [SerializeField] CursorData DragHorizontal;
    [SerializeField] CursorData DragVertical;
    [SerializeField] CursorData CrossCursor;

    Dictionary<CURSOR, CursorData> cursors = new Dictionary<CURSOR, CursorData>();

    void Awake()
    {
        // eNONE maps to null, which SetCursor(CursorData) turns into the system cursor; kinds
        // without an entry are ignored by SetCursorImpl.
        cursors[CURSOR.eNONE] = null;
        cursors[CURSOR.eCAN_SELECT] = MarkupCanSelectCursor;
        cursors[CURSOR.eDRAG]       = MarkupDragCursor;
        cursors[CURSOR.eMOVE]       = MarkupMoveCursor;
        cursors[CURSOR.eROTATE]     = MarkupRotateCursor;
        cursors[CURSOR.eCREATING]   = MarkupCreatingCursor;

        cursors[CURSOR.eHAND]       = SheetHandCursor;
        cursors[CURSOR.eHAND_HOLD]  = SheetHoldHandCursor;
        cursors[CURSOR.eTELEPORT_CLICK] = teleportClickCursor;
        cursors[CURSOR.eCIRCLE] = CircleCursor;

        cursors[CURSOR.eDRAG_HORIZONTAL] = DragHorizontal;
        cursors[CURSOR.eDRAG_VERTICAL] = DragVertical;
        cursors[CURSOR.eCROSS] = CrossCursor;


    }

    public static CURSOR LastCursor => Singleton<CursorManager>.Instance.lastCursor;

    public static void SetCursor(CURSOR cursor = CURSOR.eNONE)
    {
        if (cursor != CURSOR.eNONE)
        {
            Rect screenRect = new Rect(0, 0, Screen.width, Screen.height);
            Vector2 pos = Input.mousePosition;
            // Input.mousePosition counts y from the bottom, so it is flipped to a top-left origin
            // before the screen test; a point off screen, such as x = -5, gets the default cursor.
            pos.y = Screen.height - pos.y;

            if (screenRect.Contains(pos))
                Singleton<CursorManager>.Instance.SetCursorImpl(cursor);
            else
                Singleton<CursorManager>.Instance.SetCursorImpl(CURSOR.eNONE);
        }
        else
        {
            Singleton<CursorManager>.Instance.SetCursorImpl(CURSOR.eNONE);
        }
    }

    /// <summary>
    /// Starts as eNONE, the enum default, so an initial request for eNONE changes nothing.
    /// </summary>
    CURSOR lastCursor;

    public void SetCursorImpl(CURSOR cursor)
    {
        // A repeated request for the current cursor skips Cursor.SetCursor; an unmapped kind
        // leaves both lastCursor and the shown cursor unchanged.
        if(lastCursor!= cursor)
        {
            if (cursors.ContainsKey(cursor))
            {
                lastCursor = cursor;
                SetCursor(cursors[cursor]);
            }
        } 
    }

    public static CursorData GetCurrentCursorData()
    {
        var cm = Singleton<CursorManager>.Instance;
        // Yields null for eNONE, whose entry is null.
        if (cm.cursors.ContainsKey(cm.lastCursor))
            return cm.cursors[cm.lastCursor];
        else
            return null;
    }

    void SetCursor(CursorData data)
    {
        if(data!=null && data.texture != null)
        {
            Texture2D tex = data.texture;
            // Hotspot in pixels, e.g. a 32x32 texture with pivot (0.5, 0.5) gives (16, 16).
            Cursor.SetCursor(tex, new Vector2(tex.width * data.pivot.x, tex.height * data.pivot.y), CursorMode.Auto);
        }
        else
        {
            // Missing data or a missing texture restores the system cursor.
            Cursor.SetCursor(null, Vector2.zero, CursorMode.Auto);
        }
    }
}
