/*
 * Drives the sheet import screen: it turns picked or linked files into one list row per page,
 * names each row, and matches rows to existing project sheets they can replace. AddSheets loads
 * the document descriptions under a progress screen and hands them to Show, which builds the
 * SheetImportElementModel rows, links them and wires their events. Row events, the naming picker
 * and the preview panel all change the shared items list. Names are kept unique against the other
 * rows and the project's sheets. HandleDone writes the included rows into the project through a
 * progress coroutine, and hiding the screen calls Clear, which releases the rows and deletes their
 * temporary files.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

using UnityEngine;
using UnityEngine.UI;

using aux;
using ralveto;
using application.logic;
using System.Text.Json.Nodes;
using com.evvirel.shared.Runtime;

public class SheetsImport : MonoBehaviour
{
    /// <summary>
    /// Shared instance resolved through Singleton, so every caller reaches the same screen
    /// component.
    /// </summary>
    public static SheetsImport Instance => Singleton<SheetsImport>.Instance;

    /// <summary>
    /// Input for one file to import: its path, the loaded document description (including page
    /// count), an optional CDE link and a file name override.
    /// </summary>
    public struct SheetData
    {
        public string filePath { get; }
        public VectorDocumentImportResult.DocumentDesc desc { get; }
        public CdeFileLink? cdeLink { get; }
        public string overridefileName { get; }

        public SheetData(string filePath, VectorDocumentImportResult.DocumentDesc desc, CdeFileLink? cdeLink,
            string overridefileName)
        {
            this.filePath = filePath;
            this.desc = desc;
            this.cdeLink = cdeLink;
            this.overridefileName = overridefileName;
        }
    }

    /// <summary>
    /// Rows shown by the list builder; the same list object is linked to it in Awake, so it is
    /// cleared and refilled in place rather than replaced.
    /// </summary>
    [NonSerialized] public List<SheetImportElementModel> items = new List<SheetImportElementModel>();

    #region UI elements

    [SerializeField] private Canvas canvas;

    [SerializeField] private SheetImportListBuilder listBuilder;

    [SerializeField] private ui6.ImportSelectDocumentPanel6 selectDocumentPanel;

    [SerializeField] private ui5.TextButtonToggle5 useOCR;

    [SerializeField] private SheetNamingPicker namingPicker;

    [SerializeField] private Button Done;
    [SerializeField] private Button Cancel;
    [SerializeField] private GameObject topBar;
    [SerializeField] private RectTransform verticalLayoutContainer;
    [SerializeField] private LayoutElement listPanel;

    [SerializeField] private ImportSheetPreview5 preview;
    [SerializeField] private LayoutElement previewSpace;

    #endregion

    /// <summary>
    /// Folder path new sheets are created under; may be null, in which case
    /// AddImportedSheetsToProject starts from an empty path.
    /// </summary>
    private List<string> targetFolderPath;

    /// <summary>
    /// Snapshot of all project sheets taken in Show; name uniqueness and filename matching are
    /// checked against it.
    /// </summary>
    private IReadOnlyList<ralveto.Project.Sheet> allSheets = new List<ralveto.Project.Sheet>();
    /// <summary>
    /// Subset of allSheets the user can edit, built in Show; only these are offered for linking or
    /// auto-matched by name.
    /// </summary>
    private List<SheetWithRights> editableSheets = new List<SheetWithRights>();

    /// <summary>
    /// Screen visibility is the canvas enabled flag. Turning it on from off resets the layout to
    /// list mode, so a preview left open earlier is not shown again; the list builder and
    /// pixel-perfect setting follow the flag.
    /// </summary>
    private bool Visible
    {
        get => canvas.enabled;
        set
        {
            bool previosValue = canvas.enabled;
            canvas.enabled = value;

            listBuilder.IsActive = value;

            if (previosValue != canvas.enabled && canvas.enabled)
            {
                ToggleLayout(false);
            }

            SetPixelPerfect(value);
        }
    }

    /// <summary>
    /// Viewport size for the preview is recomputed only while the preview is visible; otherwise
    /// isViewportDirty records that a resize was missed, and ToggleLayout catches up when the
    /// preview opens.
    /// </summary>
    private FullscreenUISizeObserver fullScreenUISizeObserver;
    private Vector2 viewportUiSize;
    private bool isViewportDirty;

    private SheetNamingPicker.eNaming NamingValue => namingPicker.NamingValue;

    
    /// <summary>
    /// Subscribes to screen state changes, links the items list to the list builder, wires the
    /// buttons, preview close and naming picker, hides the OCR toggle and registers the fullscreen
    /// size handler.
    /// </summary>
    private void Awake()
    {
        Singleton<FeaturesController>.Instance.CurrentStateChanged += HandleCurrentStateChanged;

        listBuilder.LinkList(items);

        Done.onClick.AddListener(HandleDone);
        Cancel.onClick.AddListener(HandleCancel);


        preview.OnClose += ClosePreview;

        useOCR.gameObject.SetActive(false);

        namingPicker.Init();
        namingPicker.OnNamingChanged += NamingPicker_OnNamingChanged;

        fullScreenUISizeObserver = new FullscreenUISizeObserver();
        fullScreenUISizeObserver.SetHandlerAndCall(HandleFullscreenSizeChanged);
    }

    /// <summary>
    /// While the preview is hidden, the resize is only flagged, and ToggleLayout(true) replays it
    /// with the observer's current value before the preview is used.
    /// </summary>
    private void HandleFullscreenSizeChanged(Vector2 fullscreenUiSize)
    {
        if (preview.Visible)
        {
            isViewportDirty = false;
            viewportUiSize = CalcViewportUiSize(fullscreenUiSize);
            preview.ChangeViewport(viewportUiSize);
        }
        else
        {
            isViewportDirty = true;
        }
    }

    /// <summary>
    /// Only the height shrinks: the list panel's minimum height and the preview top bar are
    /// subtracted. Example: a 1920x1080 screen with a 300 list minimum and a 60 bar leaves a
    /// 1920x720 viewport.
    /// </summary>
    private Vector2 CalcViewportUiSize(Vector2 fullscreenUiSize)
    {
        return fullscreenUiSize - new Vector2(0,
            listPanel.minHeight + preview.PreviewTopBarHeight);
    }

    private void useOCR_clickCallback()
    {
    }

    /// <summary>
    /// A nested canvas needs overridePixelPerfect set before its own pixelPerfect value applies; a
    /// root canvas uses pixelPerfect directly.
    /// </summary>
    protected void SetPixelPerfect(bool value)
    {
        if (!canvas.isRootCanvas)
        {
            canvas.overridePixelPerfect = true;
        }

        canvas.pixelPerfect = value;
    }

    /// <summary>
    /// Each closure captures its own row, so the handlers receive the model that raised the event.
    /// </summary>
    private void SetHandlers(SheetImportElementModel newitem)
    {
        newitem.OnEdit += () => { Item_OnEdit(newitem); };
        newitem.OnEditConfirm += (string newName, string newDesc) => { Item_OnEditConfirm(newitem, newName, newDesc); };
        newitem.OnEditCancel += () => { Item_OnEditCancel(newitem); };
        newitem.OnConnectClicked += () => { Item_OnConnectClicked(newitem); };
        newitem.OnDisconnectClicked += () => { Item_OnDisconnectClicked(newitem); };
        newitem.OnExcludeClicked += () => { Item_OnExcludeClicked(newitem); };
        newitem.OnIncludeClicked += () => { Item_OnIncludeClicked(newitem); };
        newitem.OnNewPreviewClicked += () => { Item_OnNewPreviewClicked(newitem); };
        newitem.OnOldPreviewClicked += () => { Item_OnOldPreviewClicked(newitem); };
        newitem.OnRotateClicked += () => { Item_OnRotateClicked(newitem); };
    }

    /// <summary>
    /// Rebuilds the row list from scratch. With a target sheet the user can edit and exactly one
    /// file, a single row for page 0 is linked straight to that sheet, and naming is skipped.
    /// Otherwise each page gets a named and auto-linked row, and a file with zero pages gets one
    /// row with no event handlers. Finally the screen state is switched, which makes the canvas
    /// visible.
    /// </summary>
    public void Show(List<string> targetFolderPath, List<SheetData> dataList,
        ralveto.Project.Sheet targetSheet)
    {
        allSheets = SheetsHelper.GetSheetsNewList();
        // Computed before the rows are built, because TrySetNameAndLink matches against it.
        editableSheets = allSheets.SelectMany(RightsConverter).ToList();

        this.targetFolderPath = targetFolderPath;
        // Old rows are released before they are dropped from the list.
        items.ForEach(it => it.Release());
        items.Clear();

        // When any file comes from a CDE link, the picker is switched to PARSED_FILENAME through
        // SetValueSilentNotSaveInPrefs.
        if (dataList.Exists(d => d.cdeLink.HasValue))
        {
            namingPicker.SetValueSilentNotSaveInPrefs(SheetNamingPicker.eNaming.PARSED_FILENAME);
        }

        if (targetSheet != null && HasEditRightsOnDocument(targetSheet) && dataList.Count == 1)
        {
            var newitem = new SheetImportElementModel(dataList[0], 0, allSheets);
            TryLinkSheet(newitem, targetSheet);
            SetHandlers(newitem);
            items.Add(newitem);
        }
        else
        {
            for (int i = 0; i < dataList.Count; i++)
            {
                var data = dataList[i];
                int pageCount = data.desc.pagesCount;
                if (pageCount > 0)
                {
                    for (int j = 0; j < pageCount; j++)
                    {
                        // Each row is named and linked before it is added to items, so its name is
                        // only checked against rows built earlier and it cannot yet find itself as
                        // the holder of a link.
                        var newitem = new SheetImportElementModel(data, j, allSheets);
                        newitem.UpdateRevision(namingPicker.NamingValue);
                        string name = newitem.GetOriginalName(NamingValue);

                        TrySetNameAndLink(name, newitem, editableSheets);
                        SetHandlers(newitem);
                        items.Add(newitem);
                    }
                }
                else
                {
                    // A document with no pages gets one row for page 0 that is neither named nor
                    // wired to handlers.
                    var newitem = new SheetImportElementModel(data, 0, allSheets);
                    newitem.Refresh();
                    items.Add(newitem);
                }
            }
        }

        // The list is scrolled back to the top for the new content.
        listBuilder.SetTopOffsetNow(0);
        listBuilder.SetDirty();

        Singleton<FeaturesController>.Instance.CurrentState = ScreensEnum.SHEETS_IMPORT_SCREEN;
    }

    /// <summary>
    /// Renames every included, non-stub row for the new naming mode. All names, descriptions and
    /// links are cleared in a first pass so that stale names and links of rows handled later cannot
    /// cause name clashes or block links; the second pass renames and relinks, and the third
    /// refreshes. The where-query runs again for each loop.
    /// </summary>
    private void NamingPicker_OnNamingChanged()
    {
        if (!Visible)
        {
            return;
        }

        var itemsInChange =
            items.Where(item => !item.isFailedDocumentStub).Where(item =>
                !item.isExcluded);

        foreach (var item in itemsInChange)
        {
            item.SetDescription(string.Empty);
            item.SetName(string.Empty);
            item.SetDoc2Replace(null);
        }

        foreach (var item in itemsInChange)
        {
            item.UpdateRevision(namingPicker.NamingValue);

            var name = item.GetOriginalName(namingPicker.NamingValue);

            TrySetNameAndLink(name, item, editableSheets);
        }

        foreach (var item in itemsInChange)
        {
            item.Refresh();
        }
    }

    /// <summary>
    /// Handles a name the user typed. If another new row already uses it, the row gets a unique
    /// variant and is unlinked. Otherwise, if a project sheet has exactly that name, linking to it
    /// is attempted; that may open a confirmation, so onFinish runs only after the outcome is
    /// known. With no such sheet, the name is only made unique.
    /// </summary>
    private void TrySetNameAndAskIfConnected(string name, SheetImportElementModel item, Action onFinish)
    {
        onFinish ??= () => { };
        if (GetUniqueNameBetweenOtherNewDocs(name, item) != name)
        {
            ChangeDocumentAndUpdateNameAndDesc(item, null, name);
            onFinish.Invoke();
        }
        else
        {
            var sheetDoc = allSheets.FirstOrDefault(s => s.Name() == name);

            if (sheetDoc != null)
            {
                // If the row ended up linked to that sheet, it takes the typed name. If the link
                // was refused or not allowed, it keeps its current name, made unique again.
                void callback()
                {
                    if (item.doc2Replace != null && item.doc2Replace.UUID == sheetDoc.UUID)
                    {
                        item.SetName(GetUniqueNameBetweenAllOther(name, item));
                        item.Refresh();
                        
                    }
                    else
                    {
                        item.SetName(GetUniqueNameBetweenAllOther(item.sheetName, item));
                        item.Refresh();
                    }
                    onFinish.Invoke();
                }
                
                // TryLinkSheet calls back right away when the sheet is not editable or is already
                // linked to this row, and after the dialog when another row holds it.
                TryLinkSheet(item, sheetDoc, callback);
            }
            else
            {
                item.SetName(GetUniqueNameBetweenAllOther(name, item));
                onFinish.Invoke();
            }
        }
    }

    /// <summary>
    /// Picks a name, description and link for a row. First an editable sheet with the same name is
    /// tried (with leading zeroes ignored in FULL_FILENAME_AND_PAGE_NUMBER mode). Next a sheet
    /// whose name appears in the file name is tried, and then name and description are cut from the
    /// file name. A sheet already linked to another row is not taken; the row is unlinked but keeps
    /// the derived name.
    /// </summary>
    private void TrySetNameAndLink(string name, SheetImportElementModel item, List<SheetWithRights> sheets)
    {
        var itemDescription = item.GetOriginalDescription(NamingValue);
        name = GetUniqueNameBetweenOtherNewDocs(name, item);

        string itemFilname = item?.fileName;

        SheetWithRights? linkSheet = null;

        int existingSheetIndex = GetSheetIndexWithSameName(name, sheets, NamingValue);

        if (existingSheetIndex >= 0)
        {
            linkSheet = sheets[existingSheetIndex];
        }
        else if (existingSheetIndex < 0 && !String.IsNullOrEmpty(itemFilname))
        {
            // The filename match searches allSheets, so the result is then looked up by UUID in
            // the editable list; a match the user cannot edit gives no link.
            var matchData = GetUniqueMatchingSheetForFilename(itemFilname);

            if (matchData.HasValue)
            {
                var matchDataValue = matchData.Value;

                int sheetIndex = sheets.FindIndex(s => s.sheet.nn.UUID == matchDataValue.sheet.UUID);

                if (sheetIndex >= 0)
                {
                    var sheet = sheets[sheetIndex];
                    GetSheetNameAndDescriptionFromFileName(sheet, itemFilname, matchDataValue.sheetNumber,
                        matchDataValue.numberMatchIndex,
                        out name, out itemDescription);

                    linkSheet = sheet;
                }
            }
        }

        if (linkSheet != null)
        {
            var sheetDoc = linkSheet.Value;
            var itemWiitSameDoc = items.Find(t =>
                t.doc2Replace != null && t.doc2Replace.UUID == sheetDoc.sheet.nn.UUID);

            // The row already holds this link, which can happen when the naming mode changes; only
            // the name and description are refreshed.
            if (itemWiitSameDoc == item)
            {
                item.SetName(GetUniqueNameBetweenAllOther(name, item));
                item.SetDescription(itemDescription);
                item.Refresh();
            }
            else if (itemWiitSameDoc != null)
            {
                // Another row already replaces this sheet, so this row stays unlinked but uses the
                // derived name and description.
                ChangeDocumentAndUpdateNameAndDesc(item, null, name, itemDescription);
            }
            else
            {
                ChangeDocumentAndUpdateNameAndDesc(item, sheetDoc, name, itemDescription);
            }
        }
        else
        {
            item.SetName(GetUniqueNameBetweenAllOther(name, item));
            item.SetDescription(itemDescription);
            item.Refresh();
        }
    }

    /// <summary>
    /// Returns the index in sheets of the first sheet whose name equals name, or -1. Leading zeroes
    /// in the trailing number are ignored only in FULL_FILENAME_AND_PAGE_NUMBER mode.
    /// </summary>
    private static int GetSheetIndexWithSameName(string name, List<SheetWithRights> sheets,
        SheetNamingPicker.eNaming namingValue)
    {
        if (namingValue == SheetNamingPicker.eNaming.FULL_FILENAME_AND_PAGE_NUMBER)
        {
            return sheets.FindIndex(s => s.sheet.nn.Name() == name || SameNameExceptForLeadingZeroes(s.sheet.nn.Name(), name));
        }
        else
        {
            return sheets.FindIndex(s => s.sheet.nn.Name() == name);
        }
    }

    /// <summary>
    /// True when both names have their last space at the same position, the same text before it,
    /// and the same digits after it once leading zeroes are skipped. Example: "Plan 007" and "Plan
    /// 7" match; "Plan 000" and "Plan 0" do not, because nothing is left after the zeroes.
    /// </summary>
    private static bool SameNameExceptForLeadingZeroes(string nameA, string nameB)
    {
        int lastSpaceIndexA = nameA.LastIndexOf(' ');
        int lastSpaceIndexB = nameB.LastIndexOf(' ');

        // Equal last-space positions also mean equal prefix lengths, so the prefix loop cannot run
        // past either string.
        if (lastSpaceIndexA >= 0 && lastSpaceIndexA == lastSpaceIndexB)
        {
            // Compare all letters before the number
            for (int i = 0; i < lastSpaceIndexA; i++)
            {
                if (nameA[i] != nameB[i])
                    return false;
            }

            // Find the number without leading zeroes
            int numberStartIndexA = (lastSpaceIndexA + 1);
            int numberStartIndexB = (lastSpaceIndexB + 1);

            for (; numberStartIndexA < nameA.Length && nameA[numberStartIndexA] == '0'; numberStartIndexA++)
                ;

            for (; numberStartIndexB < nameB.Length && nameB[numberStartIndexB] == '0'; numberStartIndexB++)
                ;

            // Find how much symbols we should compare
            int lengthToCompareA = (nameA.Length - numberStartIndexA);
            int lengthToCompareB = (nameB.Length - numberStartIndexB);

            if (lengthToCompareA <= 0 || lengthToCompareA != lengthToCompareB)
                return false;

            // compare numbers without leading zeroes
            for (int i = 0; i < lengthToCompareA; i++)
            {
                if (nameA[numberStartIndexA + i] != nameB[numberStartIndexB + i])
                    return false;
            }

            return true;
        }
        else
        {
            return false;
        }
    }

    /// <summary>
    /// Same parse as the static overload, but a part it cannot find falls back to the linked
    /// sheet's current name or description (an empty string when that is null).
    /// </summary>
    private void GetSheetNameAndDescriptionFromFileName(SheetWithRights editableSheet, string itemFilname,
        string sheetNumber,
        int numberMatchIndex,
        out string number,
        out string description)
    {
        GetSheetNameAndDescriptionFromFileName(itemFilname, sheetNumber, numberMatchIndex, out number, out description);

        if (number == null)
        {
            number = editableSheet.sheet.nn.Name();
        }

        if (description == null)
        {
            description = editableSheet.sheet.nn.GetDescription() ?? "";
        }
    }

    /// <summary>
    /// Splits a file name around a matched sheet number. The number runs from the start of the file
    /// name to the end of the word holding the match; the description is the rest, with spaces and
    /// one leading "- " removed. Example: "A-101 - Floor plan" with "A-101" at 0 gives number
    /// "A-101" and description "Floor plan". Both outputs stay null when the match position is
    /// invalid, and the description stays null when nothing follows.
    /// </summary>
    private static void GetSheetNameAndDescriptionFromFileName(string itemFilname, string sheetNumber,
        int numberMatchIndex, out string number, out string description)
    {
        number = null;
        description = null;

        // Index of the last matched character. It is below zero only for an empty sheet number at
        // position 0.
        int firstSpaceAfterMatchedString = numberMatchIndex + sheetNumber.Length - 1;

        if (firstSpaceAfterMatchedString < 0)
        {
            return;
        }

        // If the match ends inside a word, the number extends to that word's end. Example: "X
        // A-101b Plan" with "A-101" at 2 gives "X A-101b".
        int nextSpace = itemFilname.IndexOf(' ', firstSpaceAfterMatchedString);
        if (nextSpace >= 0)
        {
            firstSpaceAfterMatchedString = nextSpace - 1;
        }
        else
        {
            firstSpaceAfterMatchedString = itemFilname.Length - 1;
        }

        number = itemFilname.Substring(0, firstSpaceAfterMatchedString + 1);

        int descStartPos = firstSpaceAfterMatchedString + 1;

        while (descStartPos < itemFilname.Length && itemFilname[descStartPos] == ' ')
        {
            descStartPos++;
        }

        if (itemFilname.IndexOf("- ", descStartPos) == descStartPos)
        {
            descStartPos += 2;
        }

        while (descStartPos < itemFilname.Length && itemFilname[descStartPos] == ' ')
        {
            descStartPos++;
        }

        if (descStartPos < itemFilname.Length)
        {
            description = itemFilname.Substring(descStartPos);
        }
    }

    /// <summary>
    /// Match rules tried in turn by GetUniqueMatchingSheetForFilename: name found with punctuation
    /// treated as equal, name found exactly, then name and description both found.
    /// </summary>
    enum CheckStrength
    {
        CONTAINS_NAME_IGNORE_SPECIAL_SYMBOLS,
        CONTAINS_NAME,
        CONTAINS_NAME_AND_DESC
    }

    /// <summary>
    /// Applies each check strength as supplied by EnumUtil. One match returns it. Several matches
    /// make the next strength search only from the first match's index onward. No match at any
    /// strength returns null, and so does a tie that remains after the last strength.
    /// </summary>
    private SheetMatch? GetUniqueMatchingSheetForFilename(string filename)
    {
        int searchFromIndex = 0;

        foreach (var checkStrengthValue in EnumUtil.GetValues<CheckStrength>())
        {
            var match = GetMathingSheetIndex(searchFromIndex, allSheets, filename, checkStrengthValue,
                out bool moreThenOneMatch);

            bool isLastStrength = !moreThenOneMatch;

            if (match != null)
            {
                if (isLastStrength)
                {
                    return match;
                }
                else
                {
                    searchFromIndex = match.Value.sheetIndex;
                }
            }
            else
            {
                return null;
            }
        }

        return null;
    }
    

    /// <summary>
    /// Scans sheets from startFromIndex for one whose non-empty name occurs in the filename under
    /// the given rule. It records the first hit and stops at the second one, with moreThenOneMatch
    /// set, so a tie is reported but not listed.
    /// </summary>
    private static SheetMatch? GetMathingSheetIndex(int startFromIndex, IReadOnlyList<ralveto.Project.Sheet> sheets,
        string filename, CheckStrength checkStrength, out bool moreThenOneMatch)
    {
        moreThenOneMatch = false;
        SheetMatch? match = null;

        for (int i = startFromIndex; i < sheets.Count; i++)
        {
            var sheetDoc = sheets[i];
            string sheetName = sheetDoc.Name();

            if (!string.IsNullOrEmpty(sheetName))
            {
                int index;
                if (checkStrength == CheckStrength.CONTAINS_NAME_IGNORE_SPECIAL_SYMBOLS)
                {
                     index = GetIndexIgnoringSpecialSymbols(filename, sheetName);
                }
                else
                {
                     index = filename.IndexOf(sheetName);
                }

                if (index >= 0)
                {
                    bool descrMatched = true;

                    if (checkStrength == CheckStrength.CONTAINS_NAME_AND_DESC)
                    {
                        string desc = sheetDoc.GetDescription();
                        // A sheet without a description passes the description check.
                        descrMatched = desc == null || filename.Contains(desc);
                    }

                    if (descrMatched)
                    {
                        if (!match.HasValue)
                        {
                            match = new SheetMatch(i, sheetDoc, sheetName, index);
                        }
                        else
                        {
                            moreThenOneMatch = true;
                            break;
                        }
                    }
                }
            }
        }

        return match;
    }

    /// <summary>
    /// A filename match: the sheet's index in allSheets, the sheet, the name that was found (used
    /// as the sheet number) and the position in the filename where the match starts.
    /// </summary>
    struct SheetMatch
    {
        public int sheetIndex;
        public ralveto.Project.Sheet sheet;
        public string sheetNumber;
        public int numberMatchIndex;

        public SheetMatch(int sheetIndex, ralveto.Project.Sheet sheetTarget, string sheetNumber, int numberMatchIndex)
        {
            this.sheetIndex = sheetIndex;
            sheet = sheetTarget;
            this.sheetNumber = sheetNumber;
            this.numberMatchIndex = numberMatchIndex;
        }
    }

    /// <summary>
    /// Punctuation and space characters that GetIndexIgnoringSpecialSymbols treats as
    /// interchangeable with each other.
    /// </summary>
    private static readonly HashSet<char> ignore = new HashSet<char>()
    {
        '.', '-', '?', '\\', ',', '!', '|', '/', '_', ' '
    };

    /// <summary>
    /// Finds substring in name, comparing position by position; two different characters still
    /// match if both are in the ignore set. Example: "A.101" is found in "X A_101" at 2. Lengths
    /// are not relaxed, so "A101" does not match "A.101". Returns -1 when not found, or when
    /// substring is longer than name.
    /// </summary>
    private static int GetIndexIgnoringSpecialSymbols(string name, string substring)
    {
        for (int i = 0; i <= name.Length - substring.Length; i++)
        {
            bool hasMatch = true;

            for (int j = 0; j < substring.Length; j++)
            {
                var charInCheck = name[i + j];
                var charTarget = substring[j];

                if (charInCheck != charTarget &&
                    !(ignore.Contains(charInCheck)
                      && ignore.Contains(charTarget)))
                {
                    hasMatch = false;
                    break;
                }
            }

            if (hasMatch)
            {
                return i;
            }
        }

        return -1;
    }

    /// <summary>
    /// A sheet wrapper that can only be built through TryCreate, so each instance was editable and
    /// non-null when it was created.
    /// </summary>
    private struct SheetWithRights
    {
        public readonly NN<ralveto.Project.Sheet> sheet;

        private SheetWithRights(NN<ralveto.Project.Sheet> sheet)
        {
            this.sheet = sheet;
        }

        public static SheetWithRights? TryCreate(ralveto.Project.Sheet sheet)
        {
            if (sheet.CreateNN() is var sheetNN && sheetNN != null && HasEditRightsOnDocument(sheetNN.Value.nn))
            {
                return new SheetWithRights(sheetNN.Value);
            }
            else
            {
                return null;
            }
        }
    }

    /// <summary>
    /// Yields zero or one editable wrapper, so SelectMany filters and converts in one step.
    /// </summary>
    private IEnumerable<SheetWithRights> RightsConverter(ralveto.Project.Sheet s)
    {
        var editableSheet = SheetWithRights.TryCreate(s);

        if (editableSheet != null)
        {
            yield return editableSheet.Value;
        }
    }


    /// <summary>
    /// Makes name unique against every name the project will have after import, as built by
    /// GetAllExcludeNamesForItem.
    /// </summary>
    private string GetUniqueNameBetweenAllOther(string name, SheetImportElementModel item)
    {
        List<string> excludeNames = GetAllExcludeNamesForItem(item);
        return DocumentHelperShared.GenerateNewName(name, excludeNames);
    }

    /// <summary>
    /// Makes name unique only against the current names of the other included rows; project sheets
    /// are not considered.
    /// </summary>
    private string GetUniqueNameBetweenOtherNewDocs(string name, SheetImportElementModel excludeItem)
    {
        List<string> exeptInNewDocs =
            items.FindAll(t => t != excludeItem && t.isExcluded == false)
                .ConvertAll(t2 => t2.sheetName);

        return DocumentHelperShared.GenerateNewName(name, exeptInNewDocs);
    }

    /// <summary>
    /// Lists the names that will exist after import, except this row's. It starts from all project
    /// sheets minus the one this row replaces. Each other included row that replaces a sheet still
    /// in that list removes the sheet and adds its own new name instead. When the sheet is no
    /// longer in the list, the sheet's own name is added, and an unlinked row adds its name. The
    /// project sheets that remain add their names last.
    /// </summary>
    private List<string> GetAllExcludeNamesForItem(SheetImportElementModel item)
    {
        IEnumerable<ralveto.Project.Sheet> allExcludeSheets = allSheets;

        if (item.doc2Replace != null)
        {
            allExcludeSheets = allExcludeSheets.Where(s => s.UUID != item.doc2Replace.UUID);
        }

        var allExcludeSheetNames = new List<ralveto.Project.Sheet>(allExcludeSheets);

        var excludeNames = new List<string>();

        foreach (var model in items)
        {
            if (model != item && model.isExcluded == false)
            {
                var t = model;
                if (t.doc2Replace != null)
                {
                    int index = allExcludeSheetNames.FindIndex(s => s.UUID == model.doc2Replace.UUID);
                    if (index >= 0)
                    {
                        //already included
                        allExcludeSheetNames.RemoveAt(index);
                        excludeNames.Add(t.sheetName);
                    }
                    else
                    {
                        excludeNames.Add(t.doc2Replace.Name());
                    }
                }
                else
                {
                    excludeNames.Add(t.sheetName);
                }
            }
        }

        excludeNames.AddRange(allExcludeSheetNames.Select(s => s.Name()));
        return excludeNames;
    }

    /// <summary>
    /// Selects only this row's new-file side, opens the preview layout, scrolls the list to the row
    /// and renders the chosen page with its rotation.
    /// </summary>
    private void Item_OnNewPreviewClicked(SheetImportElementModel model)
    {
        ClearSelectionOnItems();

        model.selectedNew = true;
        model.Refresh();

        ToggleLayout(true);
        listBuilder.FocusOnElement(model);
        ShowModelPreview(model);
    }

    /// <summary>
    /// Previews the existing sheet this row replaces; the row must be linked, since
    /// doc2Replace.UUID is read.
    /// </summary>
    private void Item_OnOldPreviewClicked(SheetImportElementModel model)
    {
        ClearSelectionOnItems();

        model.selectedOld = true;
        model.Refresh();

        ToggleLayout(true);
        listBuilder.FocusOnElement(model);
        preview.SetSheet(model.doc2Replace.UUID, viewportUiSize);
    }

    /// <summary>
    /// Rotation steps by quarter turns and wraps, so 3 becomes 0.
    /// </summary>
    private void Item_OnRotateClicked(SheetImportElementModel model)
    {
        ApplyChangesOfEditingItem();
        ChangeDocumentRotation(model, (model.rotation + 1) % 4);
    }

    /// <summary>
    /// The preview is only redrawn when the model reports that its rotation actually changed and
    /// the preview is open.
    /// </summary>
    private void ChangeDocumentRotation(SheetImportElementModel model, int rotation)
    {
        if (model.Rotate(rotation) && preview.Visible)
        {
            ShowModelPreview(model);
        }
    }

    private void ShowModelPreview(SheetImportElementModel model)
    {
        // Without a usable file path, the preview is cleared instead of showing stale content.
        if (model.filePath.CreateNN() is var n && n != null)
        {
            preview.SetSheet(n.Value,
                model.pageIndx, model.rotation,
                model.cdeLink?.cdeObj.nn,
                viewportUiSize);
        }
        else
        {
            preview.Clear();
        }
    }

    private void ClosePreview()
    {
        ClearSelectionOnItems();

        ToggleLayout(false);
        preview.Clear();
    }

    private void ClearSelectionOnItems()
    {
        foreach (var item in items)
        {
            if (item.selectedNew || item.selectedOld)
            {
                item.selectedNew = false;
                item.selectedOld = false;
                item.Refresh();
            }
        }
    }

    /// <summary>
    /// Switches between the list-only layout and the list-plus-preview layout. The list's bottom
    /// scroll offset is read before the layout changes and restored when going back to list mode,
    /// so the user's scroll position survives. ForceUpdateCanvases applies the new sizes at once.
    /// </summary>
    private void ToggleLayout(bool previewMode)
    {
        var topScrollPos = listBuilder.GetBottomOffset();

        preview.Visible = previewMode;

        // Applies a screen resize that arrived while the preview was hidden.
        if (previewMode && isViewportDirty)
        {
            HandleFullscreenSizeChanged(fullScreenUISizeObserver.Value);
        }

        topBar.SetActive(!previewMode);

        listPanel.flexibleHeight = previewMode ? 0 : 1;

        listBuilder.SetDirty();

        if (!previewMode)
        {
            listBuilder.SetBottomOffset(topScrollPos);
        }

        Canvas.ForceUpdateCanvases();
    }

    /// <summary>
    /// Pending edits are committed first so that a row left in edit mode keeps its text.
    /// </summary>
    private void Item_OnExcludeClicked(SheetImportElementModel model)
    {
        ApplyChangesOfEditingItem();

        model.ToggleActive(false);
        model.Refresh();
    }

    /// <summary>
    /// While excluded, the row was ignored in uniqueness checks, so its name is made unique again
    /// on return.
    /// </summary>
    private void Item_OnIncludeClicked(SheetImportElementModel model)
    {
        ApplyChangesOfEditingItem();

        model.ToggleActive(true);
        model.SetName(GetUniqueNameBetweenAllOther(model.sheetName, model));
        model.Refresh();
    }

    /// <summary>
    /// Only one row is edited at a time: any open edit is committed before this one starts.
    /// </summary>
    private void Item_OnEdit(SheetImportElementModel model)
    {
        ApplyChangesOfEditingItem();
        model.StartEdit(model.sheetName, model.description);
        model.Refresh();
    }

    /// <summary>
    /// Commits the text of every row in edit mode. A blank name keeps the current name, a typed
    /// name is made unique, and the description is always taken as typed.
    /// </summary>
    private void ApplyChangesOfEditingItem()
    {
        foreach (var item in items)
        {
            if (item.isEditing)
            {
                if (!string.IsNullOrWhiteSpace(item.editingName))
                {
                    item.SetName(GetUniqueNameBetweenAllOther(item.editingName, item));
                }

                item.SetDescription(item.editingDescription);

                item.FinishEdit();
                item.Refresh();
            }
        }
    }

    /// <summary>
    /// A blank name only saves the description. Otherwise the name goes through the link check, and
    /// finishEdit runs once that finishes, which may be after a confirmation dialog.
    /// </summary>
    private void Item_OnEditConfirm(SheetImportElementModel model, string newName, string newDesc)
    {
        if (String.IsNullOrWhiteSpace(newName))
        {
            finishEdit();
            return;
        }

        TrySetNameAndAskIfConnected(newName, model, finishEdit);

        void finishEdit()
        {
            model.SetDescription(newDesc);
            model.FinishEdit();
            model.Refresh();
        }
    }

    private static void Item_OnEditCancel(SheetImportElementModel model)
    {
        model.FinishEdit();
        model.Refresh();
    }

    /// <summary>
    /// Opens the sheet chooser over the editable sheets, preselecting the sheet the row already
    /// replaces, or the first one when it has none or that sheet is not in the list. Does nothing
    /// when no sheet is editable.
    /// </summary>
    private void Item_OnConnectClicked(SheetImportElementModel model)
    {
        ApplyChangesOfEditingItem();

        if (editableSheets.Any())
        {
            var sheets = editableSheets.ConvertAll(s => new SheetFilterWrapper(s.sheet.nn));
            SheetFilterWrapper selected = sheets[0];

            if (model.doc2Replace != null)
            {
                selected = sheets.Find(t => t.sheet.UUID == model.doc2Replace.UUID);
            }

            if (selected == null)
            {
                selected = sheets[0];
            }

            Action<SheetFilterWrapper> resultCallback = (SheetFilterWrapper n) =>
            {
                var newValue = n.sheet;
                TryLinkSheet(model, newValue);
            };

            selectDocumentPanel.Refresh(sheets, selected, resultCallback);
        }
    }

    /// <summary>
    /// Links a row to an existing sheet when the user may edit it. Re-linking the same sheet does
    /// nothing. A sheet held by another row needs the user's confirmation to move; declining keeps
    /// the row's current name, made unique. onFinish runs in every case, after the dialog when one
    /// is shown.
    /// </summary>
    private void TryLinkSheet(SheetImportElementModel model, ralveto.Project.Sheet sheet, Action onFinish = null)
    {
        onFinish ??= () => { };
        
        if (SheetWithRights.TryCreate(sheet) is var sheetWithRights && sheetWithRights != null)
        {
            var selectedSheet = sheetWithRights.Value.sheet.nn;
            var alreadyLinkedItem = items.Find(t =>
                t.doc2Replace != null && t.doc2Replace.UUID == selectedSheet.UUID);

            if (alreadyLinkedItem == model)
            {
                onFinish.Invoke();
            }
            else if (alreadyLinkedItem != null)
            {
                void callback(bool reconnect)
                {
                    if (reconnect)
                    {
                        // The other row is unlinked first, so the sheet is free when this row
                        // takes it and its name.
                        ChangeDocumentAndUpdateNameAndDesc(alreadyLinkedItem, null);
                        ChangeDocumentAndUpdateNameAndDesc(model, sheetWithRights, selectedSheet.Name());
                    }
                    else
                    {
                        model.SetName(GetUniqueNameBetweenAllOther(model.sheetName, model));
                    }

                    onFinish.Invoke();
                }

                // message box 
                Trace.Confirmation(
                    string.Format(UserText.importSheetAlreadyConnected, selectedSheet.Name(),
                        alreadyLinkedItem.sheetName), UserText.Yes,
                    UserText.No,
                    (bool reconnect) => { callback(reconnect); });
            }
            else
            {
                ChangeDocumentAndUpdateNameAndDesc(model, sheetWithRights, selectedSheet.Name());
                onFinish.Invoke();
            }
        }
        else
        {
            onFinish.Invoke();
        }
    }

    private void Item_OnDisconnectClicked(SheetImportElementModel model)
    {
        ApplyChangesOfEditingItem();

        ChangeDocumentAndUpdateNameAndDesc(model, null);
    }

    /// <summary>
    /// Sets or clears the sheet a row replaces, then updates the row to match. The description
    /// comes from the argument, else from the linked sheet when the row has none, else from the
    /// naming mode. The name comes from the argument or the current name, made unique. A linked
    /// sheet's rotation is adopted. The existing-sheet preview closes if it showed a different
    /// sheet.
    /// </summary>
    private void ChangeDocumentAndUpdateNameAndDesc(SheetImportElementModel model, SheetWithRights? sheetNN,
        string name = null, string description = null)
    {
        ralveto.Project.Sheet sheet = null;
        if (sheetNN != null)
        {
            sheet = sheetNN.Value.sheet.nn;
        }

        // Checked before the link changes, because it compares against the old sheet.
        var closePreview = model.doc2Replace != sheet && model.selectedOld;

        // The new link is set before the name is made unique, so the row may reuse the name of the
        // sheet it replaces.
        model.SetDoc2Replace(sheet);

        if (description == null && sheet != null && String.IsNullOrEmpty(model.description))
        {
            description = sheet.GetDescription();
        }

        if (description == null)
        {
            description = model.GetOriginalDescription(NamingValue);
        }

        model.SetDescription(description);

        string n = name ?? model.sheetName;
        model.SetName(GetUniqueNameBetweenAllOther(n, model));

        if (closePreview)
        {
            ClosePreview();
        }

        // The row takes the replaced sheet's rotation, which also redraws an open preview.
        if (sheet != null && model.rotation != sheet.Rotation)
        {
            ChangeDocumentRotation(model, sheet.Rotation);
        }

        model.Refresh();
    }

    /// <summary>
    /// Progress coroutine run by the progress screen. It yields fractions from 0 up to
    /// (count-1)/count. For each included row with a document, it waits for a page thumbnail, then
    /// updates the sheet the row replaces or adds a new one, and collects the changed sheets for
    /// the gallery.
    /// </summary>
    private IEnumerable<float> AddImportedSheetsToProject(ralveto.Project proj, List<ralveto.Project.Sheet> changedSheets)
    {
        yield return (0);

        // False until the first row is written successfully, then true; it is passed to Update and
        // AddSheet.
        bool succeedingSheet = false;
        int totalItems = items.Count;

        for (int i = 0; i < totalItems; i++)
        {
            var item = items[i];

            if (item.isExcluded || item.isFailedDocumentStub)
            {
                yield return (float)(i) / (totalItems);
                continue;
            }

            bool result = false;
            bool processNext = false;

            // A cached thumbnail counts as done. Otherwise one is rendered asynchronously, and its
            // callback sets result and processNext.
            if (TextureCache.Contains(item.thumbPath))
            {
                result = true;
                processNext = true;
            }
            else
            {
                VectorDocumentProcessor.Instance.AsyncGetSheetPreview(item.filePath, item.pageIndx, (int)item.rotation,
                    item.thumbPath, null, item.metaPath, () => { return true; }, res =>
                    {
                        result = res;
                        processNext = true;
                    });
            }


            // Yields the same progress value each frame until the render callback has run.
            while (!processNext)
            {
                yield return (float)(i) / (totalItems);
            }

            if (result)
            {
                if (item.doc2Replace != null)
                {
                    ralveto.Project.Sheet doc = item.doc2Replace;
                    // The sheet's 3D viewports are kept only when the new page has nearly the same
                    // aspect ratio as the old one.
                    var shouldKeepViewports = IsShouldKeepViewports(item, doc);

                    var sheetData = doc.sheet;

                    if (!shouldKeepViewports && sheetData != null)
                    {
                        doc.sheet.Nullify3dViewports();
                    }

                    // A CDE row stores the provider and file id; a local row stores the file and
                    // meta paths.
                    if (item.cdeLink.HasValue)
                    {
                        var cde = item.cdeLink.Value;
                        string cdeFileId = cde.fileId;
                        string cdeProviderName = cde.cdeObj.nn.Provider();
                        doc.Update(item.thumbPath, cdeProviderName, cdeFileId, item.subtype, item.pageIndx,
                            item.rotation,
                            sheetData, item.revision);
                    }
                    else
                    {
                        doc.Update(item.thumbPath, item.filePath, item.metaPath, item.subtype, item.pageIndx,
                            item.rotation,
                            sheetData, item.revision, succeedingSheet);
                    }

                    // The replaced sheet is renamed by overwriting the last segment of its path,
                    // so it stays in its folder.
                    var path = doc.path;
                    int lastPathIndex = path.Count - 1;
                    path[lastPathIndex] = item.sheetName;
                    doc.SetDescription(item.description);
                    doc.SaveChanges();

                    changedSheets.Add(doc);
                }
                else
                {
                    // A copy of the target folder path is made so that appending the sheet name
                    // does not change targetFolderPath.
                    var path = new List<string>(targetFolderPath ?? new List<string>());

                    ralveto.Project.Sheet doc;
                    if (item.cdeLink != null)
                    {
                        string cdeFileId = item.cdeLink.Value.fileId;
                        string cdeProviderName = item.cdeLink.Value.cdeObj.nn.Provider();

                        // With no target folder, a CDE sheet is put under a folder named after the
                        // provider's readable name.
                        if (path.Any() == false)
                        {
                            var providerName = item.cdeLink.Value.cdeObj.nn.ProviderReadable();
                            path.Add(providerName);
                        }

                        path.Add(item.sheetName);
                        doc = proj.AddSheet(path, item.thumbPath, cdeProviderName, cdeFileId, item.subtype,
                            item.pageIndx, item.rotation, item.revision);
                    }
                    else
                    {
                        path.Add(item.sheetName);

                        doc = proj.AddSheet(path, item.thumbPath, item.filePath, item.metaPath,
                            item.subtype, item.pageIndx, item.rotation, item.revision, succeedingSheet);
                    }

                    if (doc != null)
                    {
                        doc.SetDescription(item.description);
                        doc.SaveChanges();
                        changedSheets.Add(doc);
                    }
                    else
                    {
                        Debug.LogError("Exception: could not add doc");
                    }
                }

                succeedingSheet = true;
            }

            yield return (float)(i) / (totalItems);
        }
    }

    /// <summary>
    /// Compares width-to-height ratios, swapping the new page's sides for odd rotations, and
    /// accepts a difference under 0.05. Example: a 420x297 page rotated once gives 0.707, which
    /// matches an existing 297x420 sheet. A sheet without an outline always returns false.
    /// </summary>
    public static bool IsShouldKeepViewports(SheetImportElementModel item, ralveto.Project.Sheet doc)
    {
        var sheetData = doc.sheet;
        if (sheetData?.outline == null)
        {
            return false;
        }

        float importedSheetSize =
            item.rotation % 2 == 0 ? item.sheetSize.x / item.sheetSize.y : item.sheetSize.y / item.sheetSize.x;

        Vector2 targetSheetSize = SheetsHelper.GetSheetSize(doc.sheet);

        return Mathf.Abs(targetSheetSize.x / targetSheetSize.y - importedSheetSize) < 0.05f;
    }

    /// <summary>
    /// Commits any open edit, then writes the rows under a progress screen with the project's
    /// document actions put to sleep; the finish handler switches to the gallery, passes it the
    /// changed sheets and wakes the actions. Without a loaded project it goes to the gallery at
    /// once with an empty list.
    /// </summary>
    private void HandleDone()
    {
        Statistics.AddStat(vim.StatActionType.SHEET_ITEM_IMPORT_COUNT);
        
        ApplyChangesOfEditingItem();

        ralveto.Project proj = LoadedProject.Instance;

        List<ralveto.Project.Sheet> changedSheets = new List<ralveto.Project.Sheet>();

        void onFinish(@async.IEnumerableProcess process)
        {
            Singleton<FeaturesController>.Instance.CurrentState = ScreensEnum.SHEETS_GALLERY_SCREEN;
            Singleton<documents.v2.DocumentsGallery2>.Instance.HandleSheetsImport(changedSheets, targetFolderPath);

            proj?.DocumentActionsWakeup(false);
        }

        if (proj != null)
        {
            var addSheetProgress = AddImportedSheetsToProject(proj, changedSheets);
            proj.DocumentActionsSleep();
            ui.screens.ProgressScreen.Run(addSheetProgress, null, onFinish);
        }
        else
        {
            onFinish(null);
        }
    }

    private void HandleCancel()
    {
        Singleton<FeaturesController>.Instance.RevertState(true);
    }


    /// <summary>
    /// Dialogs, modals and progress states are ignored, so the screen stays up during the link
    /// confirmation and the import progress. Any other state shows the screen only for
    /// SHEETS_IMPORT_SCREEN, and leaving it calls Clear.
    /// </summary>
    private void HandleCurrentStateChanged(ScreensEnum from, ScreensEnum to)
    {
        if (to == ScreensEnum.MEASSAGE_BOX || to == ScreensEnum.MODAL_BOX)
        {
            return;
        }

        if (to.IsProgressState())
        {
            return;
        }

        bool visibility = Visible;
        Visible = to == ScreensEnum.SHEETS_IMPORT_SCREEN;

        if (visibility != Visible && !Visible)
        {
            Clear();
        }
    }

    /// <summary>
    /// Releases every row, drops its textures from the cache and deletes its thumbnail, OCR
    /// thumbnail and meta files if they exist, then empties the list and the preview.
    /// </summary>
    private void Clear()
    {
        foreach (var item in items)
        {
            item.Release();
            TextureCache.Remove(item.thumbPath);
            TextureCache.Remove(item.thumbPathOCR);

            if (!string.IsNullOrEmpty(item.thumbPath) && File.Exists(item.thumbPath))
            {
                File.Delete(item.thumbPath);
            }

            if (!string.IsNullOrEmpty(item.thumbPathOCR) && File.Exists(item.thumbPathOCR))
            {
                File.Delete(item.thumbPathOCR);
            }

            if (!string.IsNullOrEmpty(item.metaPath) && File.Exists(item.metaPath))
            {
                File.Delete(item.metaPath);
            }
        }

        items.Clear();
        preview.Clear();
    }

    /// <summary>
    /// Does nothing while project changes are disabled. Otherwise it opens a PDF and DWF file
    /// picker; the caller's handler gets the raw result before the picked paths are imported as
    /// local files with no CDE link or name override.
    /// </summary>
    public void SelectFilesFromFileSystemAndImport(List<string> targetFolderPath, ralveto.Project.Sheet targetSheet = null,
        Action<bool, List<string>> resultHandler = null)
    {
        if (LoadedProject.AllChangeOperationsDisabled())
        {
            return;
        }
        AttachPictureWindow.Instance.BeginInvoke(
            (result, filePaths) =>
            {
                resultHandler?.Invoke(result, filePaths);
                AddSheets(result, filePaths.ConvertAll(path => new SheetsImportFileData(path, null, null)), targetFolderPath,
                    targetSheet);
            }, AttachPictureWindow.FilterMode.PDF_AND_DWF, true
        );
    }

    /// <summary>
    /// Imports files that already carry CDE links, skipping the picker.
    /// </summary>
    public void ImportOrLinkCdeSheets(List<SheetsImportFileData> filesData, ralveto.Project.Sheet targetSheet,
        List<string> targetPath)
    {
        AddSheets(true, filesData, targetPath, targetSheet);
    }

    /// <summary>
    /// Loads the descriptions of all files under a progress screen, then calls Show. A failed load,
    /// or a description count that differs from the file count, reverts the screen state instead,
    /// because rows are paired with descriptions by index.
    /// </summary>
    private void AddSheets(bool result, List<SheetsImportFileData> filesData, List<string> targetFolderPath,
        ralveto.Project.Sheet targetSheet)
    {
        if (result == false || filesData == null || !filesData.Any())
        {
            return;
        }


        // runs after the document descriptions are loaded
        void handler(VectorDocumentImportResult docResult)
        {
            if (docResult.success && docResult.docsDesc != null && docResult.docsDesc.Count == filesData.Count)
            {
                List<SheetData> dataList = new List<SheetData>(filesData.Count);

                for (int i = 0; i < filesData.Count; i++)
                {
                    var fileData = filesData[i];
                    var resultDesc = docResult.docsDesc[i];
                    dataList.Add(new SheetData(fileData.filePath, resultDesc, fileData.cdeLink,
                        fileData.overrideFileName));
                }

                Show(targetFolderPath, dataList, targetSheet);
            }
            else
            {
                Singleton<FeaturesController>.Instance.RevertState(true);
            }
        }

        // Stop flag read by the description loader through onCheckStop; it is set by abort, cancel
        // or termination of the progress.
        bool breakProcess = false;

        Func<bool> onCheckStop = () => { return breakProcess; };
        var progress = VectorDocumentProcessor.Instance.AsyncGetDocumentListDescriptions(
            filesData.ConvertAll(d => d.filePath), handler, onCheckStop);

        ui.screens.ProgressScreen.OperationName = UserText.GetLocalizedString("processing");
        ui.screens.ProgressScreen.Information = string.Empty;


        void errorHandler(@async.UserDecisionEnum res)
        {
            switch (res)
            {
                case @async.UserDecisionEnum.ABORT:
                case @async.UserDecisionEnum.CANCEL:
                {
                    Debug.LogWarning("breakProcess");
                    breakProcess = true;
                    break;
                }
            }
        }

        void andFinallyHandler(@async.IEnumerableProcess proc)
        {
            if (proc.ExecutionState == @async.ExecutionStateEnum.Terminated)
            {
                errorHandler(@async.UserDecisionEnum.CANCEL);
            }
        }

        ui.screens.ProgressScreen.Run(progress, errorHandler, andFinallyHandler);
    }

    /// <summary>
    /// Edit rights are decided by SheetsHelper; this check gates single-sheet targeting in Show and
    /// every SheetWithRights.
    /// </summary>
    private static bool HasEditRightsOnDocument(ralveto.Project.Sheet sheet)
    {
        return SheetsHelper.HasEditRights(sheet);
    }
}
