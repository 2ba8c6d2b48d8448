/*
 * Base for raw markups backed by a single vim.Marker.Markup. Saving for an issue yields just that
 * stored markup, while subclasses decide how it becomes drawable or editable.
 */
using System.Collections.Generic;
using vim;
using aux;

namespace markup
{
    public abstract class RawVimMarkupData : IRawData
    {
        public vim.Marker.Markup vimMarkup;
        /// <summary>
        /// Both flags start as true. RectMarkupData.Convert2Raw overwrites them from its Movable
        /// and CanEditText values.
        /// </summary>
        public bool lineMoveable = true;
        public bool textEditable = true;

        protected RawVimMarkupData(vim.Marker.Markup vimMarkup)
        {
            this.vimMarkup = vimMarkup;
        }

        /// <summary>
        /// Converts data RawMarkupData ot vim-format
        /// </summary>
        public IEnumerable<vim.Marker.Markup> GetVimMarkupDataForIssueSave()
        {
            yield return vimMarkup;
        }

        public abstract IEditableMarkup GetEditableMarkup(IUIData viewData);
        public abstract IDrawbleMarkup GetDrawbleMarkup();

        public MarkupHelper.IIssuePinDataWithoutIndex IsIssue2DPin()
        {
            //not supported in vim5
            return null;
        }
    }

}
