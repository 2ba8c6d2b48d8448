/*
 * Plain container of two public fields, a category list and list builder; it has no behavior or
 * initialization.
 */
using System.Collections.Generic;
using UnityEngine;

public class ManageStampsSharedData
{
    public List<StampCategoryPresenterSpecific> categories;
    public StampsOnlyListBuilder listBuilder;
}
