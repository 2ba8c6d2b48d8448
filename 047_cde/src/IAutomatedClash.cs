/*
 * Clash keyed by a Guid with refreshable item locations; GetClashingItems fills a caller-supplied
 * list with one side's entity IDs, and its bool picks the side.
 */
#nullable enable

using System;
using System.Collections.Generic;
using Evvirel.Clashes;
using UnityEngine;
using vim;
using static ralveto.Project.Props5;
using System.Xml.Schema;
using aux;

public interface IAutomatedClash
{
    Guid GUID { get; }
    
    IEnumerable<RAutomatedClashItemLocation> ItemsLocations { get; }
    void RefreshItemsLocations();
    public void GetClashingItems(bool second, List<EntityID> auxList);
}
