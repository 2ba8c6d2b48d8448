/*
 * Keeps one process-wide clipboard of markups. CopyMarkups replaces the stored raw data with each
 * markup's Convert2Raw result, along with the centre of their combined bounds and the point width
 * at copy time. PasteMarkups rebuilds each stored item through the caller's pasteFunc, scales it
 * by the ratio of copy-time to paste-time point width, and moves it by an offset built from the
 * spawn point. The data stays stored after a paste, so it can be pasted again until Clear or the
 * next copy.
 */
using System.Collections.Generic;
using System.Linq;
using markup.create;
using UnityEngine;
using aux;

namespace markup.create
{
    /// <summary>
    /// Copy/Paste needs only to copy the markup on one sheet, so there is no need to proceed it as IEditableMarkup.
    /// </summary>
    public static class CopyPasteMarkups
    {
        /// <summary>
        /// Caller input for one paste: the factory that builds a markup from raw data, mode data
        /// forwarded to that factory, the target position, and the current point width.
        /// </summary>
        public struct MarkupPasteData
        {
            public System.Func<MarkupInternalFunctionPasteData, IEditableMarkup> pasteFunc;

            public System.Collections.Generic.Dictionary<string, string> markupModeStatData;
            public Vector2 posToSpawn;
            public float pointWidth;

            public MarkupPasteData(System.Func<MarkupInternalFunctionPasteData, IEditableMarkup> pasteFunc, Dictionary<string, string> markupModeStatData, Vector2 posToSpawn, float pointWidth)
            {
                this.pasteFunc = pasteFunc;
                this.markupModeStatData = markupModeStatData;
                this.posToSpawn = posToSpawn;
                this.pointWidth = pointWidth;
            }
        }

        /// <summary>
        /// Argument handed to pasteFunc for each stored raw item, pairing it with the caller's mode
        /// data.
        /// </summary>
        public struct MarkupInternalFunctionPasteData
        {
            public readonly System.Collections.Generic.Dictionary<string, string> markupModeStatData;
            public readonly IRawData rawData;

            public MarkupInternalFunctionPasteData(Dictionary<string, string> markupModeStatData, IRawData rawData)
            {
                this.markupModeStatData = markupModeStatData;
                this.rawData = rawData;
            }
        }

        static List<IRawData> rawData = new List<IRawData>();
        public static IReadOnlyList<IRawData> Data => rawData;
        static Vector2 center;
        public static Vector2 Center => center;
        public static bool HasData => rawData.Count > 0;
        /// <summary>
        /// Point width captured at copy time; PasteMarkups divides it by the paste-time width.
        /// </summary>
        public static float PointWidth { get; private set; }
        
        public static void CopyMarkups(IEnumerable<IEditableMarkup> markups, float pointWidth)
        {
            rawData.Clear();
            // The list is cleared first, so each copy replaces earlier data rather than appending
            // to it.
            rawData.AddRange(markups.Select(m => m.Convert2Raw()));
            center = GetCenter(markups);
            PointWidth = pointWidth;
        }

        public static List<IEditableMarkup> PasteMarkups(MarkupPasteData pasteData)
        {
            // For example, copied at point width 2 and pasted at width 1, scaleDiff is 2. A copied
            // centre of (10,5) scales to (20,10), so the offset is posToSpawn minus (20,10).
            float scaleDiff = PointWidth / pasteData.pointWidth;
            Vector2 offset = pasteData.posToSpawn - center * scaleDiff;

            List <IEditableMarkup> pastedMarkups = new List<IEditableMarkup>();

            foreach (var data in rawData)
            {
                IEditableMarkup markup = pasteData.pasteFunc(new MarkupInternalFunctionPasteData(pasteData.markupModeStatData, data));
                // Scale runs before Move, matching the offset that was computed from the scaled
                // centre.
                markup.Scale(scaleDiff);
                markup.Move(offset);

                pastedMarkups.Add(markup);
            }
            return pastedMarkups;
        }

        public static void Clear()
        {
            rawData.Clear();
        }

        /// <summary>
        /// Takes the screen centre, converts it to UI space, then maps it into the markup's local
        /// space through the given transformer.
        /// </summary>
        public static Vector3 GetSpawnPosition(IMarkupMouseTransformer posTransformer)
        {
            Vector3 screenCenter = GetScreenCenter();
            screenCenter = UnityHelpersShared.AdoptScreenToUI(screenCenter);
            return posTransformer.TransformPointToLocal(screenCenter);
        }

        /// <summary>
        /// Grows one rectangle to the union of all bounds and returns its centre. For example,
        /// rects (0,0,2,2) and (4,4,2,2) unite to span 0 to 6 on both axes, giving centre (3,3).
        /// With no markups the result is the centre of Rect.zero.
        /// </summary>
        static Vector2 GetCenter(IEnumerable<IEditableMarkup> markups)
        {
            Rect bounds = Rect.zero;
            bool isFirst = true;
            foreach (var markup in markups)
            {
                if (isFirst)
                {
                    isFirst = false;
                    bounds = markup.GetBounds();
                }
                else
                {
                    Rect rt = markup.GetBounds();
                    bounds.xMin = Mathf.Min(bounds.xMin, rt.xMin);
                    bounds.yMin = Mathf.Min(bounds.yMin, rt.yMin);
                    bounds.xMax = Mathf.Max(bounds.xMax, rt.xMax);
                    bounds.yMax = Mathf.Max(bounds.yMax, rt.yMax);
                }
            }

            return bounds.center;
        }

        static Vector3 GetScreenCenter()
        {
            return new Vector3(Screen.width / 2f, Screen.height / 2f);
        }
    }
}
