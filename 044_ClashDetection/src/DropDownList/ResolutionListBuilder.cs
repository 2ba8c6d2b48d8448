/*
 * Fills a drop-down with one item per video resolution and converts between resolution values and
 * their display labels. BuildList walks every VideoResolutionEnum value except None, clones an
 * item through CreateItem, gives it its label and a 1-based position, and hands it to the caller's
 * callback. The label text doubles as the item Id, so string2videoResolutionEnum turns a chosen
 * item's Id back into the enum value.
 */
using System;
using System.Collections;
using settings;

namespace DropDownList
{
    public class ResolutionListBuilder : ListBuilder
    {
        public override IEnumerator BuildList<T>(Action<T> actionOnTheItem)
        {
            // Without a callback the iterator ends at once and no item is cloned.
            if (actionOnTheItem == null)
            {
                yield break;
            }
            // The index is pre-incremented at the call, so the first created item gets 1 and
            // skipped values use up no number.
            int index = 0;
            foreach (ApplicationOptionsBase.VideoResolutionEnum resolution in Enum.GetValues(typeof(ApplicationOptionsBase.VideoResolutionEnum)))
            {
                if (resolution == ApplicationOptionsBase.VideoResolutionEnum.None)
                {
                    continue;
                }
                T listItem = CreateItem<T>();
                // Comparing as UnityEngine.Object uses Unity's equality, which also treats a
                // destroyed component as null.
                if ((UnityEngine.Object)listItem == null)
                {
                    continue;
                }
                string id = videoResolutionEnum2string(resolution);
                listItem.Initialize(id, ++index);
                actionOnTheItem(listItem);
            }
        }

        public static string videoResolutionEnum2string(ApplicationOptionsBase.VideoResolutionEnum value)
        {
            switch (value)
            {
                case ApplicationOptionsBase.VideoResolutionEnum.P480:
                    return "854x480 (480p)";
                case ApplicationOptionsBase.VideoResolutionEnum.P540:
                    return "960x540 (540p)";
                case ApplicationOptionsBase.VideoResolutionEnum.P720:
                    return "1280x720 (720p)";
                case ApplicationOptionsBase.VideoResolutionEnum.P1080:
                    return "1920x1080 (1080p)";
                // P360, None and any value without its own case share the 360p label, so
                // converting None to text and back yields P360, not None.
                case ApplicationOptionsBase.VideoResolutionEnum.P360:
                default:
                    return "640x360 (360p)";
            }
        }

        public static ApplicationOptionsBase.VideoResolutionEnum string2videoResolutionEnum(string id)
        {
            if (string.IsNullOrEmpty(id))
            {
                return ApplicationOptionsBase.VideoResolutionEnum.None;
            }
            if (id.Equals("854x480 (480p)", StringComparison.InvariantCultureIgnoreCase))
            {
                return ApplicationOptionsBase.VideoResolutionEnum.P480;
            }
            if (id.Equals("960x540 (540p)", StringComparison.InvariantCultureIgnoreCase))
            {
                return ApplicationOptionsBase.VideoResolutionEnum.P540;
            }
            if (id.Equals("1280x720 (720p)", StringComparison.InvariantCultureIgnoreCase))
            {
                return ApplicationOptionsBase.VideoResolutionEnum.P720;
            }
            if (id.Equals("1920x1080 (1080p)", StringComparison.InvariantCultureIgnoreCase))
            {
                return ApplicationOptionsBase.VideoResolutionEnum.P1080;
            }
            if (id.Equals("640x360 (360p)", StringComparison.InvariantCultureIgnoreCase))
            {
                return ApplicationOptionsBase.VideoResolutionEnum.P360;
            }
            return ApplicationOptionsBase.VideoResolutionEnum.None;
        }
    }
}
