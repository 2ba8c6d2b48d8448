/*
 * Wraps an RClash as an automated clash, exposing its GUID, a location summary for each clash
 * item, and the scene entities of its clashing items.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using vim;
using static vim.Marker;
using static ralveto.Project.Props5;

public class RAutomatedClash : IAutomatedClash
{
    public readonly RClash rclash;
    
    public Guid GUID => rclash.GUID;
    public IEnumerable<RAutomatedClashItemLocation> ItemsLocations { get; private set; }
    
    public RAutomatedClash(RClash rclash)
    {
        this.rclash = rclash;
        RefreshItemsLocations();
    }

    public void RefreshItemsLocations()
    {
        // Deferred LINQ query over rclash.Items. It is evaluated on each enumeration and creates
        // new location objects every time, and it must be rebuilt here if Items is replaced by
        // another collection.
        this.ItemsLocations = rclash.Items.Select((RClashItem i) => new RAutomatedClashItemLocation()
                                                                    {
                                                                        Level = i.Level,
                                                                        Room = i.Room,
                                                                        Area = i.Area,
                                                                        Zone = i.Zone,
                                                                        Space = i.Space
                                                                    });
    }
    
    public void GetClashingItems(bool second, List<EntityID> auxList)
    {
        // A null or empty item list adds nothing, and every item is skipped while
        // SceneBuilder.Instance is null.
        if (rclash.Items?.Count > 0)
        {
            foreach (RClashItem i in rclash.Items)
            {
                // Items flagged as colliding as the first object go to FirstObject and all others
                // go to Geometry, both receiving the same second flag and list.
                if (i.IsCollideAsFirstObject)
                {
                    SceneBuilder.Instance?.FirstObject(i, second, auxList);
                }
                else
                {
                    SceneBuilder.Instance?.Geometry(i, second, auxList);
                }
            }
        }
    }
}

public class RAutomatedClashItemLocation
{
    public string Level { get; set; }
    public string Room { get; set; }
    public string Area { get; set; }
    public string Zone { get; set; }
    public string Space { get; set; }
}
