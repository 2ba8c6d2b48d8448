/*
 * A drag component that saves each markup's position when a drag starts. When a drag finishes
 * without being canceled, it collects each shape's position-change data and saves it to history in
 * a single MarkupHelper call. A canceled drag records nothing.
 */
using System.Collections.Generic;
using aux;

namespace markup.create
{
    public class DragComponentWithHistory<PROVIDER> : MarkupDragComponent<PROVIDER, IEditableMarkup>
        where PROVIDER : IHistorySaver, IMarkupMouseTransformer
    {
        public DragComponentWithHistory(PROVIDER manager, SelectedClickStrategy selectedClickStrategy) : base(manager,
            selectedClickStrategy)
        {
        }

        protected override void StartingDrag(IEditableMarkup markup)
        {
            base.StartingDrag(markup);
            markup.SavePositionData();
        }

        protected override void StartingDrag(IEnumerable<IEditableMarkup> markups)
        {
            base.StartingDrag(markups);
            foreach (var m in markups)
                m.SavePositionData();
        }

        /// <summary>
        /// The base handling runs first. The data list is built in the same order as shapes, so
        /// entries pair up by index.
        /// </summary>
        protected override void MarkupFinishedDrag(List<IEditableMarkup> shapes, bool canceled)
        {
            base.MarkupFinishedDrag(shapes, canceled);
            if (!canceled)
            {
                List<MarkupChangePositionData> datas = new List<MarkupChangePositionData>();
                foreach (var s in shapes)
                {
                    datas.Add(s.GetChangePositionData());
                }
                MarkupHelper.SaveChangePositionMarkupsHistory(manager, shapes, datas);
            }
        }
    }
}
