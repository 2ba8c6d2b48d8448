/*
 * Records one crop-area history entry per edit session. StartChanging or StartCreating opens the
 * session and End closes it. End without an open session does nothing, and a second End records
 * nothing more.
 */
using UnityEngine;

namespace markup.create
{
    public class CropAreaHistorySaver
    {
        private Rect startRect;
        private IHistorySaver history;
        private bool started;
        private bool creation;

        public CropAreaHistorySaver(IHistorySaver history)
        {
            this.history = history;
        }
        
        public void StartChanging(Rect r)
        {
            startRect = r;
            creation = false;
            started = true;
        }
        
        /// <summary>
        /// startRect is left as it was, since creation records only the final rect.
        /// </summary>
        public void StartCreating()
        {
            creation = true;
            started = true;
        }
        
        /// <summary>
        /// A creation saves only the final rect; a change saves both the start rect and the final
        /// rect.
        /// </summary>
        public void End(Rect r)
        {
            if (!started)
                return;

            started = false;
            if (creation)
            {
                history.SaveCropAreaHistoryElement(new MarkupsHistory.CropAreaCreatedElem(r));
            }
            else
            {
                history.SaveCropAreaHistoryElement(new MarkupsHistory.CropAreaChangedElem(startRect, r));
            }
        }
    }
}
