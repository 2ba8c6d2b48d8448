/*
 * Holds the state shared by one sheet viewer and its compare mode: the primary sheet revision, the
 * revision being compared against, the compare offset and the current compare display settings,
 * most of them as evented properties that other code can observe. The constructor reads the view's
 * Presenter and ComparePresenter, so the view and both presenters must exist when it runs. Compare
 * settings change only through SetCompareSettings, which also records the last colour choice and
 * the last single-sheet choice. The Compare_ helpers use those records to move between the colour
 * family and the single-sheet family and restore the earlier pick.
 */
using System;
using UnityEngine;
using aux;

namespace Split
{
    public class SheetBaseSharedData<VIEW> where VIEW : ICompareCompatibleSheetViewerComponent
    {
        public readonly EventedProperty<bool> isOffline;
        public readonly EventedProperty<DateTime?> offlineSyncDate;
        /// <summary>
        /// Kept private and exposed read-only through ComparingSheetProp, so only SetCompareSheet
        /// assigns it.
        /// </summary>
        private readonly EventedProperty<SheetRevision> comparingSheetProp;
        public IGetEventedProperty<SheetRevision> ComparingSheetProp => comparingSheetProp;
        public readonly IGetEventedProperty<bool> isComparing;
        private readonly EventedProperty<Vector2> compareOffsetPoints;
        public IGetEventedProperty<Vector2> CompareOffsetPoints => compareOffsetPoints;
        public readonly VIEW view;
        public readonly IGetEventedProperty<bool> hasContentProp;
        public readonly IGetEventedProperty<bool> СompareHasContentProp;
        public readonly IGetEventedProperty<bool> CompareSheetLoadNotFinished;
        public readonly EventedProperty<Vector2> vectorDocumentViewportUiSizeProp;
        
        private readonly EventedProperty<SheetCompare.ModeSettings> compareSettingsProp;
        public IGetEventedProperty<SheetCompare.ModeSettings> CompareSettingsProp => compareSettingsProp;
        /// <summary>
        /// Last non-null colour choice and single-sheet choice seen by SetCompareSettings; each is
        /// kept while the active settings hold the other family.
        /// </summary>
        public SheetCompare.Colors LastCompareColors { get; private set; }
        public SheetCompare.MODE_SINGLE LastCompareFirst { get; private set; }
        public SheetRevision SheetData { get; private set; }
        /// <summary>
        /// Null when no sheet has been set, through the null-conditional access.
        /// </summary>
        public ralveto.Project.Sheet SheetDoc => SheetData?.sheetDoc.nn;

        public IGetEventedProperty<MarkupsFilterMode> Pyre2dModeProp { get; }
        public IGetEventedProperty<bool> SettingsHalftone2dModeProp { get; }
        public IGetEventedProperty<bool> SettingsOverlaysVisibleProp { get; }

        public SheetBaseSharedData(
            VIEW view,
            IGetEventedProperty<MarkupsFilterMode> pyre2dModeProp,
            IGetEventedProperty<bool> settingsHalftone2dModeProp,
            IGetEventedProperty<bool> settingsOverlaysVisibleProp
        )
        {
            this.view = view;
            isOffline = new EventedProperty<bool>();
            offlineSyncDate = new EventedProperty<DateTime?>(default);
            comparingSheetProp = new EventedProperty<SheetRevision>();
            // Derived from ComparingSheetProp through an observer built with the default revision
            // and wrapped in PropertyNot, rather than stored as its own value.
            isComparing = new PropertyNot(new EventedPropObserver<SheetRevision>(default, ComparingSheetProp)); 
            compareSettingsProp = new EventedProperty<SheetCompare.ModeSettings>();
            hasContentProp = view.Presenter.HasContent;
            СompareHasContentProp = view.ComparePresenter.HasContent;
            // Combines three inputs: comparing, primary content present, and compare content
            // absent through PropertyNot. Together they describe a compare sheet that is requested
            // but has no content yet.
            CompareSheetLoadNotFinished = new AllTrueProps(
                isComparing,
                hasContentProp,
                new PropertyNot(СompareHasContentProp)
            );
            // Defaults are colour mode A_100_50_B and the first sheet. compareSettingsProp must
            // already exist at this point because SetCompareSettings writes to it.
            LastCompareColors = SheetCompare.Colors.A_100_50_B;
            LastCompareFirst = SheetCompare.MODE_SINGLE.FIRST_SHEET;
            SetCompareSettings(new SheetCompare.ModeSettings(LastCompareColors));
            vectorDocumentViewportUiSizeProp = new EventedProperty<Vector2>();
            compareOffsetPoints = new EventedProperty<Vector2>(Vector2.zero);

            Pyre2dModeProp = pyre2dModeProp;
            SettingsHalftone2dModeProp = settingsHalftone2dModeProp;
            SettingsOverlaysVisibleProp = settingsOverlaysVisibleProp;
        }

        /// <summary>
        /// Passes the current compare revision, settings and offset to SheetsHelper; the result is
        /// nullable, so callers must handle the no-data case.
        /// </summary>
        public SheetCompare.AllData? GetCompareData()
        {
            return SheetsHelper.GetCompareData(ComparingSheetProp.Value, compareSettingsProp.Value, compareOffsetPoints.Value);
        }

        /// <summary>
        /// Plain auto-property assignment: unlike SetCompareSheet, this raises no change event.
        /// </summary>
        public void SetSheet(SheetRevision sheetData)
        {
            this.SheetData = sheetData;
        }
        public void SetCompareSheet(SheetRevision sheetData)
        {
            comparingSheetProp.Value = sheetData;
        }

        public void SetCompareOffsetPoints(Vector2 offsetPoints)
        {
            compareOffsetPoints.Value = offsetPoints;
        }
        /// <summary>
        /// A settings value can carry a colour part, a single-sheet part or both; each part present
        /// updates its Last field before the property is assigned, so observers reacting to the
        /// assignment already see the new Last values. Example: settings with only colours
        /// A_50_100_B leave LastCompareFirst unchanged.
        /// </summary>
        public void SetCompareSettings(SheetCompare.ModeSettings settings)
        {
            if (settings.colors.HasValue)
            {
                LastCompareColors = settings.colors.Value;
            }
            if (settings.single.HasValue)
            {
                LastCompareFirst = settings.single.Value;
            }
            compareSettingsProp.Value = settings;
        }
        public void Compare_SwitchColors()
        {
            // Builds colour settings from Helper.Switch applied to the remembered colours, even
            // while single-sheet mode is active.
            SetCompareSettings(new SheetCompare.ModeSettings(SheetCompare.Helper.Switch(LastCompareColors)));
        }
        public void Compare_SetColors(SheetCompare.Colors colors)
        {
            SetCompareSettings(new SheetCompare.ModeSettings(colors));
        }
        public void Compare_SwitchSingle()
        {
            // Toggles using the remembered choice: FIRST_SHEET gives SECOND_SHEET, and any other
            // value gives FIRST_SHEET.
            var newValue = (LastCompareFirst == SheetCompare.MODE_SINGLE.FIRST_SHEET) ? SheetCompare.MODE_SINGLE.SECOND_SHEET : SheetCompare.MODE_SINGLE.FIRST_SHEET;
            
            SetCompareSettings(new SheetCompare.ModeSettings(newValue));
        }
        public void Compare_SetSingleMode()
        {
            // Enters single-sheet mode and picks the sheet from the remembered colours:
            // FIRST_SHEET when Helper.IsFirstMoreOrEqual holds for them, otherwise SECOND_SHEET.
            var newValue = SheetCompare.Helper.IsFirstMoreOrEqual(LastCompareColors) ? SheetCompare.MODE_SINGLE.FIRST_SHEET : SheetCompare.MODE_SINGLE.SECOND_SHEET;
            SetCompareSettings(new SheetCompare.ModeSettings(newValue));
        }
        public void Compare_SetColorsMode()
        {
            // Reverse of Compare_SetSingleMode: First maps to A_100_50_B, Second to A_50_100_B.
            var newValue = LastCompareFirst == SheetCompare.MODE_SINGLE.FIRST_SHEET ? SheetCompare.Colors.A_100_50_B : SheetCompare.Colors.A_50_100_B;
            SetCompareSettings(new SheetCompare.ModeSettings(newValue));
        }
        /// <summary>
        /// Clicking the first sheet keeps the current mode family: in colour mode it selects
        /// A_100_50_B, otherwise single sheet First.
        /// </summary>
        public void Compare_FirstSheetClicked()
        {
            var compareSettings = compareSettingsProp.Value;
            // A non-null colour part is taken to mean colour mode is active.
            if (compareSettings.colors != null)
            {
                SetCompareSettings(new SheetCompare.ModeSettings(SheetCompare.Colors.A_100_50_B));
            }
            else
            {
                SetCompareSettings(new SheetCompare.ModeSettings(SheetCompare.MODE_SINGLE.FIRST_SHEET));
            }
        }
        /// <summary>
        /// Mirror of Compare_FirstSheetClicked for the second sheet: A_50_100_B in colour mode, single
        /// sheet Second otherwise.
        /// </summary>
        public void Compare_SecondSheetClicked()
        {
            var compareSettings = compareSettingsProp.Value;
            // Same mode test as Compare_FirstSheetClicked.
            if (compareSettings.colors != null)
            {
                SetCompareSettings(new SheetCompare.ModeSettings(SheetCompare.Colors.A_50_100_B));
            }
            else
            {
                SetCompareSettings(new SheetCompare.ModeSettings(SheetCompare.MODE_SINGLE.SECOND_SHEET));
            }
        }
    }
}
