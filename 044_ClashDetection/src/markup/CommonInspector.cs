/*
 * Shows one color combo box and a title with the number of selected shapes for a
 * CommonInspectorModel. The model setter subscribes Refresh and runs it at once with
 * ignoreColorEvent raised, so the selection that Refresh sets is not written back as a color
 * change. A color picked by the user goes to the model unless there is no model or the id is -1.
 */
using System.Collections.Generic;
using ui.common;
using UnityEngine;
using vim;
using iGUI;

namespace markup
{
    public class CommonInspector : BaseInspector
    {
        #region Fields

        private CommonInspectorModel _model;

        [SerializeField] private ComboBox colorCombobox;
        [SerializeField] private Element title;
        /// <summary>
        /// This flag is true only during the immediate Refresh inside the model setter.
        /// </summary>
        private bool ignoreColorEvent;

        #endregion

        #region Properties

        /// <summary>
        /// A model of any other type becomes null through the as cast, which detaches the current
        /// one.
        /// </summary>
        public override IInspectorModel Model { get => _model; set => modelInternal = value as CommonInspectorModel; }

        private CommonInspectorModel modelInternal
        {
            get => _model;
            set
            {
                if (_model == value)
                    return;

                if (_model != null)
                    _model.OnModelWasChanged -= Refresh;

                _model = value;

                if (_model != null)
                {
                    _model.OnModelWasChanged += Refresh;
                    ignoreColorEvent = true;
                    Refresh();
                    ignoreColorEvent = false;
                }
            }
        }

        #endregion

        #region Methods

        protected override void Awake()
        {
            base.Awake();
            colorCombobox.OnExpandedChanged += BlockElementsExeptBorderColor;
            colorCombobox.Items.OnSelectedItemWasChanged += delegate (long id)
            {
                if (modelInternal == null || id == -1 || ignoreColorEvent)
                    return;
                modelInternal.Color = (ColorTypeEnum)id;
            };
        }

        private void Start()
        {
            Refresh();
        }

        public override List<iGUIElement> GetComboboxes()
        {
            return new List<iGUIElement>
            {
                colorCombobox.Items.GetComponent<iGUIElement>(),
            };
        }

        protected override void Refresh()
        {
            base.Refresh();
            // Color is nullable; a null color, or no model, selects -1, meaning no item.
            colorCombobox.Items.SelectedItem = modelInternal?.Color != null ? (int)modelInternal.Color.Value : -1;
            // The title shows 0 shapes when there is no model.
            title.label.text = string.Format(aux.UserText.XObjectsSelectedFormat, modelInternal?.ShapesCount ?? 0);
        }

        private void BlockElementsExeptBorderColor(bool isBlocked)
        {
            // Expanding the color list only toggles the delete control's passive state.
            ToogleDeletePassive(isBlocked);
        }

        #endregion
    }
}
