/*
 * Keeps a saved list of up to 42 recently used colors, keyed by Color32 so float colors that round
 * to the same bytes count as one. Each presenter is held both in an ordered list (oldest first,
 * laid out by listBuilder) and in a dictionary for lookup. Every add or removal marks the builder
 * dirty. Clicking a color reports it in default mode and removes it in delete mode. The list is
 * loaded from PlayerPrefs JSON in Awake and written back on quit or pause.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using UnityEngine;
using UnityEngine.UI;

using LitJson;

using vim;
using Color = UnityEngine.Color;

public class RecentColorController : MonoBehaviour
{
    private enum WindowStateEnum
    {
        Default,
        DeleteRecent,
    }

    [SerializeField]
    private Transform colorElementsParent;

    [SerializeField]
    private RecentColorElement colorElementPrefab;

    [SerializeField]
    private ui6.ToggleButton6 deleteToggleButton;

    [SerializeField]
    private GameObject bottomLayerDefaultMode;

    [SerializeField]
    private GameObject bottomLayerDeleteMode;

    [SerializeField]
    private RecentColorListBuilder listBuilder;

    [SerializeField]
    private Button deleteModeDoneButton;

    [SerializeField]
    private ScrollRect scrollRect;

    /// <summary>
    /// Must hold the same presenters as the presenters list; AddColor and RemoveColor keep the two
    /// in step.
    /// </summary>
    private Dictionary<Color32, RecentColorPresenter> dict = new Dictionary<Color32, RecentColorPresenter>();

    private List<RecentColorPresenter> presenters;

    private Color32 lastSelectedColor;

    private const int MaxRecentColorsCount = 42;

    private WindowStateEnum state;

    // Do not change key. We already released it.
    private const string SaveRecentColorKey = "ColorPicker_RecentColors";

    public event Action<Color> OnColorSelected;

    private void Awake()
    {
        presenters = new List<RecentColorPresenter>(MaxRecentColorsCount);

        deleteToggleButton.OnClick.AddListener(DeleteToggleBtnHandler);

        // The builder gets this same list instance, so later adds and removals are visible to it
        // without copying.
        listBuilder.LinkList(presenters);
        listBuilder.IsActive = true;

        deleteModeDoneButton.onClick.AddListener(() => ChangeState(WindowStateEnum.Default));

        // Loading goes through AddColor, so duplicates are skipped and the 42 cap applies.
        LoadRecentColors();
    }

    private void OnApplicationQuit()
    {
        SaveRecentColors();
    }

    private void OnApplicationPause(bool pause)
    {
        if (pause)
        {
            SaveRecentColors();
        }
    }

    private bool RemoveColor(Color32 color)
    {
        if (dict.ContainsKey(color))
        {
            var presenter = dict[color];

            // A presenter scrolled out of range may have no view; only an existing view is
            // released.
            if (presenter.IsViewExist)
            {
                presenter.Release();
            }

            presenters.Remove(presenter);
            dict.Remove(color);

            //Update the view
            listBuilder.SetIsDirty();

            return true;
        }

        return false;
    }

    public void OnOpen()
    {
        ChangeState(WindowStateEnum.Default);

        UIHelperShared.SetTopOffset(scrollRect, 0);
    }

    public Color GetRecentColor()
    {
        if (presenters.Count == 0)
            return Color.white;

        // AddColor appends, so the last element is the newest.
        var lastColor = presenters[presenters.Count - 1];
        return lastColor.Color;
    }

    public void SetSelectedColor(Color _color)
    {
        // Conversion rounds to bytes, so 0.5 and 0.501 both become 128 and share a key.
        Color32 color = (Color32)_color;

        // The previous color is deselected first, so selecting the same color again leaves it
        // marked. A color not yet in the list is still remembered, but AddColor does not mark it
        // later.
        if (dict.ContainsKey(lastSelectedColor))
        {
            dict[lastSelectedColor].SetIsSelected(false);
        }

        if (dict.ContainsKey(color))
        {
            dict[color].SetIsSelected(true);
        }

        lastSelectedColor = color;
    }

    public void AddColor(Color _color)
    {
        var color = (Color32)_color;

        //If it exists, do nothing
        if (dict.ContainsKey(color)) return;

        //If not exist, add new element
        //Create, reposition, and add to the list
        RecentColorPresenter presenter = SpawnRecentColorElement(color);
        dict[color] = presenter;

        // The new color is appended before the trim, so an overflow drops the oldest entries,
        // never the new one.
        CheckCount();

        listBuilder.SetIsDirty();
    }

    private RecentColorPresenter SpawnRecentColorElement(Color32 color)
    {
        RecentColorPresenter presenter = null;

        presenter = new RecentColorPresenter(colorElementPrefab, color);
        presenter.OnClick += ColorElement_OnClick;

        presenters.Add(presenter);

        return presenter;
    }

    private void DeleteToggleBtnHandler()
    {
        // Reads IsOn when clicked: true switches to Default and false to DeleteRecent, and
        // ChangeState then sets the toggle to match.
        ChangeState(deleteToggleButton.IsOn.Value ? WindowStateEnum.Default : WindowStateEnum.DeleteRecent);
    }

    private void ChangeState(WindowStateEnum value)
    {
        state = value;

        bottomLayerDefaultMode.SetActive(state == WindowStateEnum.Default);
        bottomLayerDeleteMode.SetActive(state == WindowStateEnum.DeleteRecent);
        deleteToggleButton.SetState(state == WindowStateEnum.DeleteRecent);

        // Presenters without a view still record the mode, and their view picks it up once
        // created.
        foreach (var presenter in dict.Values)
        {
            presenter.SetIsRemoveMode(state == WindowStateEnum.DeleteRecent);
        }
    }

    private void ColorElement_OnClick(RecentColorPresenter element)
    {
        // The statistic is recorded in both modes, including when a color is removed.
        Statistics.AddStat(StatActionType.ColorSelect);

        if (state == WindowStateEnum.Default)
        {
            OnColorSelected?.Invoke(element.Color);
        }
        else
        {
            RemoveColor(element.Color);
        }
    }

    private void CheckCount()
    {
        if (presenters.Count > MaxRecentColorsCount)
        {
            // For example, 43 presenters gives 1 to remove.
            var needRemoveCount = presenters.Count - MaxRecentColorsCount;
            RemoveOldest(needRemoveCount);
        }
    }

    private void RemoveOldest(int count)
    {
        for (int i = 0; i < count; i++)
        {
            // A successful removal shifts the list left, so i steps back to reread slot 0 and
            // count shrinks; with count 2, presenters[0] is removed twice.
            if (RemoveColor(presenters[i].Color))
            {
                //because we removed the color need go back
                i--;
                count--;
            }
        }
    }

    private void LoadRecentColors()
    {
        var str = PlayerPrefs.GetString(SaveRecentColorKey);
        object data = JsonMapperTry.TryToObject<RecentColorSaveData>(str);

        if (data != null)
        {
            // Only a non-null result is applied, and its colors are re-added in saved order,
            // oldest first.
            foreach (var colorItem in ((RecentColorSaveData)data).Colors)
            {
                AddColor(colorItem);
            }
        }
    }

    private void SaveRecentColors()
    {
        // Saves a snapshot in list order, oldest to newest, which matches the order
        // LoadRecentColors re-adds.
        var data = new RecentColorSaveData(presenters);
        var str = JsonMapper.ToJson(data);

        PlayerPrefs.SetString(SaveRecentColorKey, str);
        // Flushes the preferences to disk immediately, rather than waiting for Unity's own save.
        PlayerPrefs.Save();
    }

    [Serializable]
    private struct RecentColorSaveData
    {
        public Color32[] Colors;

        public RecentColorSaveData(List<RecentColorPresenter> list)
        {
            Colors = new Color32[list.Count];

            for (int i = 0; i < list.Count; i++)
            {
                Colors[i] = list[i].Color;
            }
        }
    }
}
