/*
 * Base for extra views laid over table rows. Each has a container positioned from the top and a
 * click area that raises OnClicked and can be disabled. The generic variant adds a serialized list
 * of style controllers of any type. RowAdditionalView7 adds a hover behaviour and a list of
 * BaseStyleController.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;
using System;
using aux;
using ui7.styles;

namespace ui6.tableView
{
    public abstract class RowAdditionalView<STYLE_CONTROLLER> : RowAdditionalView
    {
        [SerializeField] private List<STYLE_CONTROLLER> styleControllers;

        public IReadOnlyCollection<STYLE_CONTROLLER> StyleControllers => styleControllers;
    }

    public abstract class RowAdditionalView : MonoBehaviour
    {
        [SerializeField] private RectTransform container;
        [SerializeField] private Button clickArea;        

        public RectTransform Container => container;

        public event Action OnClicked;

        protected virtual void Awake()
        {
            clickArea.onClick.AddListener(() => OnClicked?.Invoke());
        }
        
        /// <summary>
        /// Y is negated, so callers pass a positive downward distance; for example, y 40 puts the
        /// row at anchored y −40.
        /// </summary>
        public void SetPosition(float x, float y)
        {
            container.anchoredPosition = new Vector2(x, -y);
        }

        public void SetIsInteractable(bool value)
        {
            clickArea.interactable = value;
        }
    }

    public class RowAdditionalView7 : RowAdditionalView
    {
        [SerializeField] SimpleHover hoverableBehaviour;
        public SimpleHover HoverableBehaviour => hoverableBehaviour;

        [SerializeField] private List<BaseStyleController> styleControllers = new List<BaseStyleController>();
        public IReadOnlyList<BaseStyleController> ElementsStyleControllers => styleControllers;
    }
}
