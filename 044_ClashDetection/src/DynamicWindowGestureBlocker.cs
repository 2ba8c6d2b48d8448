/*
 * Forwards every IGestureHandler call to whichever handler is current on that access. Before the
 * canGetBlocker predicate first returns true, calls go to an EmptyGestureHandler. After that, they
 * go to the handler returned by blockerGetter. The real handler is fetched once and kept, so the
 * predicate and getter are no longer called after the first success.
 */
using System;
using UnityEngine;

    public class DynamicWindowGestureBlocker : IGestureHandler
    {
        /// <summary>
        /// The cached real handler stays null until the predicate first returns true.
        /// </summary>
        private IGestureHandler notEmptyHandler;
        /// <summary>
        /// Fallback used while no real handler exists; it is set to null once a real one is
        /// fetched.
        /// </summary>
        private EmptyGestureHandler emptyGestureHandler = new EmptyGestureHandler();

        private Func<bool> CanGetGestureBlocker;
        private Func<IGestureHandler> GetGestureBlocker;

        public DynamicWindowGestureBlocker(Func<bool> canGetBlocker, Func<IGestureHandler> blockerGetter)
        {
            CanGetGestureBlocker = canGetBlocker;
            GetGestureBlocker = blockerGetter;
        }

        private IGestureHandler currentHandler
        {
            get
            {
                // The predicate runs on every access while nothing is cached, so each gesture call
                // keeps polling it until it succeeds. After that, the first condition
                // short-circuits.
                if(notEmptyHandler == null && CanGetGestureBlocker())
                {
                    notEmptyHandler = GetGestureBlocker();
                    emptyGestureHandler = null;
                }

                if(notEmptyHandler == null) return emptyGestureHandler;
                return notEmptyHandler;
            }
        }

        public bool BlockMouseDown(Vector2 mouse)
        {
            return currentHandler.BlockMouseDown(mouse);
        }

        public bool Click(Vector2 mouse)
        {
            return currentHandler.Click(mouse);
        }

        public bool DoubleClick(Vector2 mouse)
        {
            return currentHandler.DoubleClick(mouse);
        }

        public void Drag(Vector2 mouseFrom, Vector2 delta)
        {
            currentHandler.Drag(mouseFrom, delta);
        }

        public bool DragStart(Vector2 mouseFrom, Vector2 delta)
        {
            return currentHandler.DragStart(mouseFrom, delta);
        }

        public void FinishDrag()
        {
            currentHandler.FinishDrag();
        }

        public bool Hover(Vector2 mouse)
        {
            return currentHandler.Hover(mouse);
        }

        public bool Press(Vector2 mouse)
        {
            return currentHandler.Press(mouse);
        }

        public bool Wheel(Vector2 center, float value)
        {
            return currentHandler.Wheel(center, value);
        }

        public bool ZoomGesture(Vector2 center, float value)
        {
            return currentHandler.ZoomGesture(center, value);
        }
    }
