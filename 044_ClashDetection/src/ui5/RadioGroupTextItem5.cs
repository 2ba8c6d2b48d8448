/*
 * A radio group item that shows a title on its TextButtonToggle5. A title set in code wins;
 * otherwise the localized _title is shown, and if that is empty at Awake, the toggle's existing
 * text is taken as _title.
 */
#region USINGS

using UnityEngine;

#endregion

namespace ui5
{
    [RequireComponent(typeof(TextButtonToggle5))]
    public class RadioGroupTextItem5 : RadioGroupItem5
    {
        [SerializeField] private string _title;

        private string setTitle;

        private TextButtonToggle5 textHolder;

        protected override string Name => _title;

        #region PROPERTIES

        public string Title
        {
            get
            {
                // Setting Title to null or empty falls back to _title.
                if (string.IsNullOrEmpty(setTitle))
                {
                    return aux.UserText.GetLocalizedString(_title);
                }

                return setTitle;
            }
            set
            {
                if (setTitle == value)
                    return;

                setTitle = value;

                FireRepaintRequest();
            }
        }

        #endregion

        #region CALLBACKS

        protected override void Awake()
        {
            base.Awake();

            textHolder = holder as TextButtonToggle5;
            if (string.IsNullOrEmpty(Title))
            {
                // Copies the toggle's text into _title and requests a repaint, so that Repaint
                // then sets the toggle from Title.
                _title = textHolder.Title;

                FireRepaintRequest();
            }
        }

        protected override void Repaint(ulong model)
        {
            base.Repaint(model);
            textHolder.Title = Title;
        }

        #endregion
    }
}
