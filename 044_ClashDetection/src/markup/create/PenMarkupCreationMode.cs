/*
 * Freehand pen markup is created by dragging: a drag start builds a PenMarkupCreatingSubMode,
 * which grows an MPPen from local points as the mouse moves. The sub-mode adds a vertex when the
 * drag direction turns or enough time passes, and otherwise slides the last vertex to the pointer.
 * FinishDrag either saves the shape to history and hands it to OnCreated, or on cancel raises
 * OnInspectorDelete. Close removes a shape that was never handed over.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using vim;
using Random = UnityEngine.Random;
using Vector2 = UnityEngine.Vector2;

namespace markup.create
{
    public class PenMarkupCreationMode : MarkupCreationMode<MPPen>
    {

        public PenMarkupCreationMode(IContext context) : base(context, context.toolbar.pen, false)
        {
        }

        protected override IMarkupCreationSubMode CreatingModeGetterByDragStart(Vector2 mousefrom, Vector2 delta)
        {
            var result = new PenMarkupCreatingSubMode(context, ConstuctorWithProps, mousefrom, delta);
            SubscribeCreatingMode(result);
            return result;
        }

        protected override MPPen Constuctor()
        {
            return new MPPen(
                PenMarkupData.CreateDummy(),
                context.GetAuxData());
        }

        public override bool OverridePenModeClicked()
        {
            return true;
        }

        /// <summary>
        /// Returning null means a plain click starts no pen stroke; only a drag does.
        /// </summary>
        protected override Func<IMarkupCreationSubMode> GetCreationModeGetterByClick(Vector2 mouse, IEditableMarkup mp)
        {
            return null;
        }
    }

    /// <summary>
    /// is responsible to create shape as a set of polyline points
    /// </summary>
    public class PenMarkupCreatingSubMode : ICreatingSubMode<MPPen>
    {
        private MPPen shape;
		private IContext context;
        /// <summary>
        /// cosThreshold is cos(10°), about 0.985; a dot product of unit directions below it means
        /// the stroke turned by more than 10 degrees.
        /// </summary>
        const int ANGLE_THRESHOLD = 10;
		/// <summary>
		/// Seconds after which a new vertex is added even when the direction stays the same.
		/// </summary>
		float deltaAdd = 0.2f;
		float cosThreshold = Mathf.Cos(ANGLE_THRESHOLD * Mathf.Deg2Rad);
        const float DOTS_PER_SECOND = 5f;
        float lastAddTime;
        Vector2 lastDirNormalized = Vector2.one;

		public event Action OnInspectorClose;
		public event Action OnInspectorDelete;
		public event Action<MPPen> OnCreated;

        public PenMarkupCreatingSubMode(IContext context, Func<MPPen> constuctor, Vector2 mouseFrom, Vector2 delta)
        {
	        this.context = context;
	        shape = constuctor();
	        shape.UpdateRenderShape = true;
	        shape.ShowSelection = false;
	        shape.buildCreationLinesOnAddVertex = true;
	        // The shape starts with two vertices, the drag start and the current point, so it has
	        // a visible segment and a last vertex that Drag can replace.
	        shape.AddVertex(context.TransformPointToLocal(mouseFrom));
	        shape.AddVertex(context.TransformPointToLocal(mouseFrom + delta));
	        context.AddMarkup(shape);
	        lastDirNormalized = delta.normalized;

	        shape.CallInspector(context, false,
				new InspectorOpenData { HandleCloseClick = HandeInspectorCloseClick, HandleDeleteClick = HandleInspectorDeleteClick });
	        CursorManager.SetCursor(CursorManager.CURSOR.PENCIL_MOVE_END);
        }

        /// <summary>
        /// Drops all subscribers, closes the inspector and removes any shape not yet handed to
        /// OnCreated.
        /// </summary>
        public void Close()
		{
			OnInspectorClose = null;
			OnInspectorDelete = null;
			OnCreated = null;
			context.CloseInspector();
			if (shape != null)
			{
				context.RemoveMarkup(shape);
				shape = null;
			}
		}

		public bool DragStart(Vector2 mouseFrom, Vector2 delta)
		{
			return true;
		}

		/// <summary>
		/// Example: with lastAddTime at 3.0 and the direction unchanged, calls before 3.2 seconds
		/// only move the last vertex, and the first call after that adds a vertex at the pointer,
		/// which later calls then move. A turn sharper than 10 degrees adds a vertex at once.
		/// </summary>
		public void Drag(Vector2 mouseFrom, Vector2 delta)
		{
			if(shape == null)
				return;

	        var newDir = delta.normalized;
            var dot = Vector2.Dot(newDir, lastDirNormalized);
            if (dot < cosThreshold || Time.time > lastAddTime + deltaAdd)
			{
				shape.AddVertex(context.TransformPointToLocal(mouseFrom + delta));
				lastAddTime = Time.time;
				lastDirNormalized = newDir;
			}
			else
			{
				shape.ReplaceLastVertex(context.TransformPointToLocal(mouseFrom + delta));
			}
		}

		/// <summary>
		/// The polygon is rebuilt after creation lines are switched off, and shape is cleared
		/// before OnCreated so that a later Close does not remove the finished markup.
		/// </summary>
		public void FinishDrag(bool canceled)
		{
			if (canceled)
			{
				OnInspectorDelete?.Invoke();
				return;
			}

			if (shape != null)
			{
				shape.buildCreationLinesOnAddVertex = false;
				aux.MarkupHelper.SaveCreatedMarkupHistory(context, shape);
				shape.CallRebuildPolygon();

				MPPen s = shape;
				shape = null;
				if (s.StatisticsEvent != null)
					Statistics.AddStat((StatActionType)s.StatisticsEvent, context.GetMarkupModeStatisticsData());

				OnCreated?.Invoke(s);
            }
		}

		private void HandeInspectorCloseClick()
		{
			OnInspectorClose?.Invoke();
		}

		private void HandleInspectorDeleteClick()
		{
			OnInspectorDelete?.Invoke();
		}

		public bool Click(Vector2 mouse)
		{
			return true;
		}

		public bool DoubleClick(Vector2 mouse)
		{
			return true;
		}

		/// <summary>
		/// Deleting the in-progress shape through history is only logged, and the sub-mode keeps
		/// its reference to it.
		/// </summary>
		public void HandleDeletingMarkupViaHistory(IEditableMarkup shape)
		{
			if (shape == this.shape)
			{
				Debug.LogError("not supported");
				return;
			}
		}

		public bool Hover(Vector2 mouse)
		{
			return true;
		}

		public void Tick()
		{
		}

		public bool BlockMouseDown(Vector2 mouse)
		{
			return false;
		}

		public bool Press(Vector2 mouse)
		{
			return true;
		}

		public bool Wheel(Vector2 center, float value)
		{
			//don't scale at once. when mouse wheel pressed, but not released and you release left mouse button - app gots buggy
			return false;
		}

		public bool ZoomGesture(Vector2 center, float value)
		{
			//don't scale at once. when mouse wheel pressed, but not released and you release left mouse button - app gots buggy
			return false;
		}

		public IEditableMarkup GetSelectedMarkup()
		{
			return null;
		}

		public List<IEditableMarkup> PasteMarkups()
		{
			return null;
		}
	}
}
