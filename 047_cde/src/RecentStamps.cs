/*
 * Keeps a most-recent-first list of up to five distinct stamp types for the Recent category,
 * readable by index or as GUID strings. AddStamp returns whether the list changed, so callers can
 * skip refreshing when it returns false.
 */
using System.Collections.Generic;
using aux;
using vim;

public class RecentStamps : IGeneralCategoryData, ICategoryDataForList<IStampDataForList>, IGotName, UIHelperShared.IElementsHolder<IStampDataForList>
{
    List<StampType> stamps = new List<StampType>();

    public const int maxStampsInList = 3;
    public const int max = 5;


    public string id => "STAMPS_RECENT_CATEGORY_CUSTOM_ID";

    public int order { get; set; }

    public bool AddStamp(StampType stamp)
    {
        bool changed = false;
        if (stamp != null)
        {
            // Duplicates are found with the == operator on StampType, and a found stamp is moved
            // rather than added again.
            int index = stamps.FindIndex(s => s == stamp);
            if (index < 0)
            {
                stamps.Insert(0, stamp);

                // Trimming is needed only when a new stamp is inserted, because moving an existing
                // one to the front leaves Count unchanged. For example, a sixth new stamp pushes
                // out the oldest.
                if (stamps.Count > max)
                {
                    stamps.RemoveAt(stamps.Count - 1);
                }

                changed = true;
            }
            else if (index != 0)
            { // else is "&& index != 0" (if != 0). "if == 0" means we already checked that one 
                stamps.RemoveAt(index);
                stamps.Insert(0, stamp);
                changed = true;
            }
        }

        return changed;
    }

    public bool RemoveStamp(StampType stamp)
    {
        return stamps.Remove(stamp);
    }


    string IGotName.nameStr => UserText.GetLocalizedString("Recent");

    StampCategoryType ICategoryDataForList<IStampDataForList>.type => StampCategoryType.Recent;

    public IStampDataForList Get(int i)
    {
        return stamps[i];
    }

    public int Count => stamps.Count;

    public List<string> GetGuids()
    {
        return stamps.ConvertAll(st => st.GUID.ToString());
    }
}
