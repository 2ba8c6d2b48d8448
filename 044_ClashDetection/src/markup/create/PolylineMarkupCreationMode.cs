/*
 * Polyline markup creation starts on a drag start or on a click on empty space, either of which
 * creates a PolylineMarkupCreatingSubMode from ConstuctorWithProps and passes it to
 * SubscribeCreatingMode. A click on an existing markup starts nothing. New shapes begin from
 * PolylineMarkupData.CreateDummy with the context's aux data.
 */
using System;
using UnityEngine;
using vim;
using Vector2 = UnityEngine.Vector2;

namespace markup.create
{
    public class PolylineMarkupCreationMode : MarkupCreationMode<MPPolyline>
    {

        public PolylineMarkupCreationMode(IContext context) : base(context, context.toolbar.polyline, true)
        {
        }

        protected override MPPolyline Constuctor()
        {
            return new MPPolyline(
                PolylineMarkupData.CreateDummy(),
                context.GetAuxData());
        }

        protected override IMarkupCreationSubMode CreatingModeGetterByDragStart(Vector2 mousefrom, Vector2 delta)
        {
            var result = new PolylineMarkupCreatingSubMode(context, ConstuctorWithProps, mousefrom, delta);
            SubscribeCreatingMode(result);
            return result;
        }

        /// <summary>
        /// The sub-mode is built only when the caller invokes the returned getter, not when this
        /// method runs.
        /// </summary>
        protected override Func<IMarkupCreationSubMode> GetCreationModeGetterByClick(Vector2 mouse, IEditableMarkup mp)
        {
            if (mp == null)
            {
                return () =>
                {
                    var result = new PolylineMarkupCreatingSubMode(context, ConstuctorWithProps, mouse);
                    SubscribeCreatingMode(result);
                    return result;
                };
            }
            return null;
        }

        public override bool OverridePolylineModeClicked()
        {
            return true;
        }
    }

}
