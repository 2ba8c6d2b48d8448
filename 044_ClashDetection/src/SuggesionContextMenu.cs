/*
 * Pops up a spelling menu next to a word. The menu lists suggestions plus one action that either
 * adds the word to the user dictionary or removes it. Show stores the word, the actions and the
 * anchor, makes the menu visible, and subscribes a one-shot observer that hands the chosen
 * replacement to the caller's callback once the menu hides. A visibility change only sets a flag,
 * and Update then performs at most one Repaint per frame to relabel the action, size the panel and
 * keep it on screen. The nested Controller exposes visibility to the input system and hides the
 * menu on Escape.
 */
using System;
using System.Collections.Generic;
using aux;
using input2;
using iGUI;
using ui.common;
using ui5;
using UnityEngine;


[RequireComponent(typeof(Area))]
public sealed class SuggesionContextMenu : MonoBehaviour
{
    private class SuggesionWrapper : INamed, IEquatable<INamed>
    {
        public string Title { get; private set; }

        public SuggesionWrapper(string title)
        {
            Title = title;
        }

        public bool Equals(INamed other)
        {
            // This is reference equality, so two wrappers with the same title are not equal.
            return this == other as SuggesionWrapper;
        }
    }
    public sealed class Controller: IToggleConsumer
    {
        private List<TriggerData> triggers;
        public static Controller Instance => LSingleton<Controller>.Instance;
        public Controller()
        {
            InitHotkeys();
        }

        ~Controller()
        {
        }

        public bool IsViewVisible
        {
            get
            {
                // IsInstantiated is checked first, so reading or hiding visibility never creates
                // the menu.
                return Singleton<SuggesionContextMenu>.IsInstantiated() && SuggesionContextMenu.Instance.IsVisible;
            }
            set
            {
                if (Singleton<SuggesionContextMenu>.IsInstantiated())
                {
                    SuggesionContextMenu.Instance.IsVisible = value;
                }
            }
        }

        /// <summary>
        /// The consumer's active state follows menu visibility.
        /// </summary>
        bool IToggleConsumer.IsActive => IsViewVisible;

        void IConsumer.Consume(IReusableData inputData)
        {
            Strategy.Consume(inputData, triggers);
            inputData.ConsumeAllData();
        }

        void IConsumer.Fill(Input2Log log)
        {
            log.Add("Suggesion popup");
            UIHelperShared.Fill(log, triggers, true);
        }

        private void InitHotkeys()
        {
            triggers = new List<TriggerData>()
            {
                new TriggerData("Hide menu", () => { IsViewVisible = false; }, new HotKeyConfig(KeyCode.Escape, HotkeyOptions.FullMatch_Blocker_NotLetter))
            };
        }
    }

    [Header("Common")]


    [SerializeField]
    private Area panel;

    [SerializeField] private Area extraMenuGroup;

    [SerializeField] private Element borderElement;

    [SerializeField] private Element actionElement;

    [Header("Suggesion")]
    [SerializeField]
    private NamedRadioGroup suggesionGroup;


    /// <summary>
    /// The replacement passed to the finalizer: a suggestion title, the original word after the add
    /// or remove action, or null when the menu is dismissed in any other way.
    /// </summary>
    private bool _isVisible;
    private bool _doesNeedRepaint;
    private string newWord;
    private Action addAction;

    private Action removeAction;

    private Action<string> finilizer;

    private string word;
    private bool wordIsCorrect;
    private Vector2 initialPosition;
    /// <summary>
    /// Distance between the anchor and the menu along y; Show recomputes it from the line height.
    /// </summary>
    private float gap = 15.0f;
    private Area holder;
    private EventedProperty<bool> VisibleProp = new EventedProperty<bool>();

    public bool IsVisible
    {
        get { return _isVisible; }
        set
        {
            // Equal values are ignored, so observers see each real change once, and the repaint is
            // deferred to Update.
            if (_isVisible == value)
            {
                return;
            }

            _isVisible = value;
            VisibleProp.Value = _isVisible;
            IsVisibleChanged?.Invoke();
            FireRepaintRequest();
        }
    }

    public event Action IsVisibleChanged;

    private void FireRepaintRequest()
    {
        _doesNeedRepaint = true;
    }

    private void Repaint()
    {
        holder.enabled = IsVisible;

        var actionElementTitle = !wordIsCorrect
            ? string.Format(UserText.GetLocalizedString("Add '{0}' to dictionary"), word)
            : string.Format(UserText.GetLocalizedString("Remove '{0}' from dictionary"), word);
        actionElement.Title = actionElementTitle;

        var menuSize = EstimateMenuSize(suggesionGroup, actionElementTitle);
        // The border is drawn only when the menu is taller than 44 units.
        borderElement.enabled = menuSize.y > 44f;
        var position = AdoptScreenPosition(initialPosition, menuSize);
        var menuBoundingRect = new Rect(position, menuSize);
        panel.setPositionAndSize(menuBoundingRect);

        if (IsVisible)
        {
            suggesionGroup.FireRefreshRequest();
        }
        else
        {
            suggesionGroup.ResetView();
        }
    }

    private static IReadOnlyList<INamed> GenerateSuggesionList(ICollection<string> suggesions)
    {
        var result = new List<INamed>();
        if (suggesions == null || suggesions.Count == 0)
        {
            return result;
        }

        foreach (var suggesion in suggesions)
        {
            var wrapper = new SuggesionWrapper(suggesion);
            result.Add(wrapper);
        }

        return result;
    }

    public static SuggesionContextMenu Instance => Singleton<SuggesionContextMenu>.Instance;

    private void Awake()
    {
        holder = GetComponent<Area>();
    }

    // Start is called before the first frame update
    private void Start()
    {
        VisibleProp.Value = IsVisible;
        iGUIHelper.RegisterIGUIMsg(VisibleProp);

        // Picking a suggestion stores its title before hiding, so the finalizer receives that
        // title.
        suggesionGroup.OnItemWasClicked += (INamed item) => {
            var wrapper = item as SuggesionWrapper;
            if (wrapper != null)
            {
                newWord = wrapper.Title;
            }

            IsVisible = false;
        };

        actionElement.clickCallback += () => {
            // newWord is set before hiding because hiding runs the finalizer immediately. The
            // dictionary action runs after the finalizer.
            newWord = word;
            IsVisible = false;
            if(!wordIsCorrect)
            {
                addAction?.Invoke();
            }
            else
            {
                removeAction?.Invoke();
            }
            
        };

        // A click outside hides the menu without setting newWord, so the finalizer gets the null
        // that Show stored.
        suggesionGroup.Holder.OnExternalClick += () =>
        {
            IsVisible = false;
        };

        FireRepaintRequest();
    }

    // Update is called once per frame
    private void Update()
    {
        // Several requests in one frame collapse into a single Repaint.
        if (_doesNeedRepaint)
        {
            Repaint();
            _doesNeedRepaint = false;
        }
    }

    public void Show(Vector2 initialPosition, float lineHight, string word, bool isCorrect, ICollection<string> suggesions, Action addAction, Action removeAction, Action<string> finilizer)
    {
        this.word = word;
        // Half the line height plus 3; for example, a 20-unit line gives 13.
        gap = lineHight*0.5f + 3.0f;
        wordIsCorrect = isCorrect;
        var suggesionList = GenerateSuggesionList(suggesions);
        suggesionGroup.Models = suggesionList;
        newWord = null;

        this.addAction = addAction;
        this.removeAction = removeAction;
        this.initialPosition = initialPosition;
        // The menu is made visible before the observer is attached, so this change does not
        // trigger it.
        IsVisible = true;
        Action visibilityObserver = null;
        // Runs on the next hide, passes newWord to the finalizer and then unsubscribes itself, so
        // it fires only once.
        visibilityObserver = () =>
        {
            if(!IsVisible)
            {
                finilizer?.Invoke(newWord);
                IsVisibleChanged -= visibilityObserver;
            }
        };

        IsVisibleChanged += visibilityObserver;
        FireRepaintRequest();
    }

    /// <summary>
    /// Places the menu gap units past the anchor along y. It shifts the menu left when the menu
    /// would overflow the right edge, and moves it to the other side of the anchor when it would
    /// overflow the bottom limit or cover the anchor. Example: with screen width 1000, anchor x 950
    /// and menu width 200, x becomes 800.
    /// </summary>
    private Vector2 AdoptScreenPosition(Vector2 initialPosition, Vector2 size)
    {
        var position = initialPosition;
        position.y += gap;
        var menuBoundingRect = new Rect(position, size);
        if(menuBoundingRect.xMax > UnityHelpersShared.ui3ScreenWidth)
        {
            position.x = UnityHelpersShared.ui3ScreenWidth - size.x;
        }

        if (menuBoundingRect.yMax > UnityHelpersShared.ui3ScreenHeight || menuBoundingRect.Contains(initialPosition))
        {
            position.y = initialPosition.y - size.y - gap;
        }

        return position;
    }
    private Vector2 EstimateMenuSize(NamedRadioGroup group, string actionElementTitle)
    {
        // The width is the wider of the suggestion list and the action label. The height gets 10
        // units of padding only when there are suggestions, plus the extra group's height.
        var width = group.EstimateWidth();
        width = Mathf.Max(width, actionElement.EstimateWidth(actionElementTitle));
        var heigth = group.EstimateHeight();
        if (heigth > 0f)
        {
            heigth += 10f;
        }
        heigth += extraMenuGroup.rect.height;
        return new Vector2(width, heigth);
    }
}
