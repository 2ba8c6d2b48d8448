/*
 * Column layout types for the scenes and scheduler table: hover targets, a serializable record of
 * column order and widths as int arrays, and per-column display data.
 */
using System;
using UnityEngine;
using static embedded_viewer.Viewer;
using embedded_viewer;

namespace ui.screens.SceneAndScheduler
{
    public enum HoverTarget
    {
        NONE,
        BORDER,
        DRAGAREA,
    }

    [Serializable]
    public struct SaveData
    {
        public int[] order;
        public int[] width;
    }

    public struct ColumnData
    {
        public string Value;
        public float Width;
        public bool AlignTextOnLeftSide;
        public ColumnType Type;
    }
}
