/*
 * Closes the generic stamps list builder over the general category, type presenter and list-data
 * types.
 */
using iGUI;
using ui.common;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using vim;

public class GeneralStampsListBuilder :
    StampsListBuilder<StampCategoryPresenterGeneral, IGeneralCategoryData, StampTypePresenterGeneral, IStampDataForList>
{
}
