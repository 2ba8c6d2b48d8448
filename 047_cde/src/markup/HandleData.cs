/*
 * Identifies drag handles. A negative index means the move handle and any other index means a
 * normal handle; HandleData pairs an index with its cursor and position.
 */
using UnityEngine;

namespace markup
{
    public struct HandleIndex
    {
        public int val;

        public bool isMove => val < 0;
        /// <summary>
        /// Zero counts as a normal handle.
        /// </summary>
        public bool isNormal => val >= 0;

        public HandleIndex(int val)
        {
            this.val = val;
        }
    }
    public struct HandleData
    {
        public HandleIndex index;
        public CursorManager.CURSOR cursor;
        public Vector2 pos;

        public HandleData(HandleIndex index, CursorManager.CURSOR cursor, Vector2 pos)
        {
            this.index = index;
            this.cursor = cursor;
            this.pos = pos;
        }
    }
}
