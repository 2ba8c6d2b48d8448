/*
 * Base for creation modes whose markup type MP is drawn by dragging. A drag start builds a
 * creating sub-mode from the context, ConstuctorWithProps and the drag start, and subscribes to it
 * before returning. GetCreationModeGetterByClick returns null, so a click creates nothing.
 */
using System;
using markup;
using markup.create;
using UnityEngine;

namespace markup.create
{
    public abstract class SimpleMarkupCreationMode<MP> : MarkupCreationMode<MP> where MP : class, IEditableMarkup, ICreatableByDrag
    {
        public SimpleMarkupCreationMode(IContext context, ui.common.ToggleButton2 toolbarButton, bool selectShapeAfterCreation) 
            : base(context, toolbarButton, selectShapeAfterCreation)
        {
           
        }
        protected override IMarkupCreationSubMode CreatingModeGetterByDragStart(Vector2 mousefrom, Vector2 delta)
        {
            CreatingSimpleMarkupCreationSubMode<MP> f = new CreatingSimpleMarkupCreationSubMode<MP>(context, ConstuctorWithProps, mousefrom, delta);
            SubscribeCreatingMode(f);

            return f;
        }

        protected override Func<IMarkupCreationSubMode> GetCreationModeGetterByClick(Vector2 mouse, IEditableMarkup mp)
        {
            return null;
        }
    }
}
