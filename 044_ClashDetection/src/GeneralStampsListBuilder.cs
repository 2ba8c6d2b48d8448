using iGUI;
using ui.common;
using ui.common.StamplistIGUI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using ui3.stamps_gallery;
using vim;

/// <summary>
/// Binds the generic stamps list builder to the general category and stamp types.
/// </summary>
public class GeneralStampsListBuilder :
    StampsListBuilder<StampCategoryPresenterGeneral, IGeneralCategoryData, StampTypePresenterGeneral, IStampDataForList>
{
}
