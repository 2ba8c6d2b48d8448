/*
 * Routes pointer input to the active ruler instance. ActivateMotion subscribes either the
 * click-only motion, for click-only strategies, or the drag, click and double-click motions, and
 * DeactivateMotion removes the same set, so the two calls must pair up with the same instance. A
 * drag is tied to the handle picked at its start and stored in currentHandle, and IsDragging tells
 * callers whether a handle is being moved.
 */
using System;
using aux;
using MotionInput;
using UnityEngine;

namespace RulerSystem
{
    public sealed class RulerStrategyMotion : MonoBehaviour
    {
        [SerializeField]
        LayerRaycasterObjectProvider objectPicker;
        [SerializeField]
        MotionInput.MotionBase clickMotion;
        [SerializeField]
        MotionInput.MotionBase doubleClickMotion;
        [SerializeField]
        ContinuousMotionBase dragMotion;
        [SerializeField]
        MotionInput.MotionBase clickOnlyMotion;

        [NonSerialized]
        RulerStrategy.IInstance instance;

        public bool IsDragging { get; private set; }

        RulerStrategy.HandleType currentHandle;

        public void ActivateMotion(RulerStrategy.IInstance instance)
        {
            this.instance = instance;
            if (instance.Strategy.IsClickOnlyStrategy)
            {
                IsDragging = false;
                clickOnlyMotion.MotionEvent += ClickMotionHandler;
                clickOnlyMotion.enabled = true;
                return;
            }
            dragMotion.MotionStartEvent += MotionStartHandler;
            dragMotion.MotionEvent += DragMotionEventHandler;
            dragMotion.MotionStopEvent += DragStopHandler;
            dragMotion.enabled = true;
            clickMotion.MotionEvent += ClickMotionHandler;
            doubleClickMotion.MotionEvent += DoubleClickMotionHandler;
            doubleClickMotion.enabled = true;
        }

        /// <summary>
        /// Reads instance.Strategy, so it must run while the instance from ActivateMotion is still
        /// set.
        /// </summary>
        public void DeactivateMotion()
        {
            if (instance.Strategy.IsClickOnlyStrategy)
            {
                clickOnlyMotion.enabled = false;
                clickOnlyMotion.MotionEvent -= ClickMotionHandler;
            }
            else
            {
                dragMotion.MotionStartEvent -= MotionStartHandler;
                dragMotion.MotionEvent -= DragMotionEventHandler;
                dragMotion.MotionStopEvent -= DragStopHandler;
                dragMotion.enabled = false;
                clickMotion.MotionEvent -= ClickMotionHandler;
                doubleClickMotion.MotionEvent -= DoubleClickMotionHandler;
                doubleClickMotion.enabled = false;
            }
            IsDragging = false;
            instance = null;
        }

        /// <summary>
        /// If the object nearest the ray maps to a handle, later drag events move that handle;
        /// otherwise the drag motion is cancelled.
        /// </summary>
        void MotionStartHandler(object sender, RayRef ray)
        {
            var go = objectPicker.GetObjectNearestToRay(ray.ray);
            if (instance.TryGetHandleByObject(go, out currentHandle))
            {
                IsDragging = true;
            }
            else
            {
                dragMotion.CancelMotion();
                IsDragging = false;
            }
        }

        void DragMotionEventHandler(object sender, RayRef ray)
        {
            // Sets IsDragging only when the instance accepts the move and never clears it here; a
            // drag stop or DeactivateMotion clears it.
            if (instance.TryDragHandle(ref ray.ray, currentHandle))
            {
                IsDragging = true;
            }
        }

        void DragStopHandler(object sender, RayRef ray)
        {
            instance.HandleDragStopped(ref ray.ray);
            IsDragging = false;
        }

        void ClickMotionHandler(object sender, RayRef ray)
        {
            // Holding left Shift turns a click into TeleportByRay along the ray, and the instance
            // sees no click.
            if (Input.GetKey(KeyCode.LeftShift))
            {
                Clicks3DHelperShared.TeleportByRay(ray.ray);
                return;
            }
            instance.HandleClick(ref ray.ray);
        }

        void DoubleClickMotionHandler(object sender, RayRef ray)
        {
            // The double-click passes the object nearest the ray along with the ray.
            var go = objectPicker.GetObjectNearestToRay(ray.ray);
            instance.HandleDoubleClick(ref ray.ray, go);
        }
    }
}
