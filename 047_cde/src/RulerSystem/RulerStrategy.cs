/*
 * A ScriptableObject that describes one kind of ruler and creates IInstance objects for it.
 * Activate spawns a hidden RulerView from the prefab, calls Prepare to build the subclass's
 * handles and lines and connect them to the view, then calls FirstShow. Deactivate hides, cleans
 * up and recycles the view. Subclasses change handles and lines through an Editor in a using
 * block. Its Dispose saves LastPosition, refreshes the view and raises OnChanged. ModeInstance
 * adds a switchable mode held in an evented property.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RulerSystem
{
    public abstract class RulerStrategy : ScriptableObject
    {
        /// <summary>
        /// Spawned by every instance's Activate. OverrideViewPrefab replaces it only for
        /// activations that happen afterwards.
        /// </summary>
        [SerializeField] private RulerView viewPrefab;


        public abstract string AnalyticName { get; }
        public abstract bool IsClickOnlyStrategy { get; }
        
        
        public abstract Type GetInstanceType();
        public abstract IInstance GetInstance();
        

        public void OverrideViewPrefab(RulerView customPrefab)
        {
            viewPrefab = customPrefab;
        }


        /// <summary>
        /// The two end positions of a ruler. Inverted swaps them, and a (first, last) tuple
        /// converts to this type implicitly.
        /// </summary>
        public readonly struct SavedPosition
        {
            public readonly Vector3 First;
            public readonly Vector3 Last;
            
            public SavedPosition(Vector3 first, Vector3 last)
            {
                First = first;
                Last = last;
            }

            public SavedPosition Inverted => new SavedPosition(Last, First);

            public static implicit operator SavedPosition((Vector3, Vector3) tuple)
            {
                return new SavedPosition(tuple.Item1, tuple.Item2);
            }
        }
        
        
        public enum HandleType
        {
            First,
            Last,
            Middle
        }
        
        
        public interface IInstance
        {
            RulerStrategy Strategy { get; }
            string LocalizedName { get; }
            SavedPosition? LastPosition { get; }

            event Action OnChanged;

            void Activate(SavedPosition? startPosition = null);
            void SetViewColor(in Color color);
            void Deactivate();

            bool TryGetHandleByObject(GameObject pickedObject, out HandleType handle);
            
            bool TryDragHandle(in Ray ray, HandleType currentHandle);
            void HandleDragStopped(in Ray ray);
            
            bool HandleClick(in Ray ray);
            void HandleDoubleClick(in Ray ray, GameObject rulerObject);

            bool TryGetTextResult(out Vector3 textPosition, out string resultText);
            bool TryGetDelta(out string x, out string y, out string z);
        }

        public interface IInstanceWithModes<TMode> : IInstance where TMode : struct, Enum
        {
            EventedProperty<TMode> CurrentMode { get; }
            string GetModeName(TMode mode);
            void SwitchToNextMode();
        }
        
        public abstract class BaseInstance<TStrategy> : IInstance where TStrategy : RulerStrategy
        {
            /// <summary>
            /// The owning strategy. Subclasses read its serialized settings, such as the view
            /// prefab or handle strategy.
            /// </summary>
            public readonly TStrategy Strategy;

            private RulerView rulerView;
            private RulerView.Handle[] handles;
            private RulerView.Line[] lines;
            
            public abstract string LocalizedName { get; }
            /// <summary>
            /// Cleared on Activate and set each time an Editor is disposed.
            /// </summary>
            public virtual SavedPosition? LastPosition { get; private set; }
            
            protected Vector3 FirstHandlePos => FirstHandle.Position;
            protected Vector3 LastHandlePos => LastHandle.Position;

            protected Vector3 MainLineDelta => MainLine.Delta;
            protected float MainLineDistance => MainLine.Distance;
            protected Vector3 MainLineDirection => MainLine.Direction;
            
            /// <summary>
            /// Indexes 0 and Length - 1. With a single handle, both properties return the same
            /// handle. Only valid between Prepare and Deactivate, because Deactivate clears the
            /// array.
            /// </summary>
            private RulerView.Handle FirstHandle => handles[0];
            private RulerView.Handle LastHandle => handles[handles.Length - 1];
            
            private RulerView.Line MainLine => lines[0];
            
            RulerStrategy IInstance.Strategy => Strategy;

            protected BaseInstance(TStrategy strategy)
            {
                Strategy = strategy;
            }
            
            public event Action OnChanged;

            /// <summary>
            /// Calling this again on an active instance runs Deactivate first, including any
            /// subclass override. Prepare must run before FirstShow, because FirstShow works on the
            /// handles and lines that Prepare builds.
            /// </summary>
            public void Activate(SavedPosition? startPosition = null)
            {
                if (rulerView != null)
                {
                    Deactivate();
                }

                rulerView = Strategy.viewPrefab.Spawn();
                rulerView.IsVisible = false;
                LastPosition = null;
                
                Prepare();
                FirstShow(startPosition);
            }

            public void SetViewColor(in Color color)
            {
                rulerView.BaseColor = color;
            }

            /// <summary>
            /// Requires an active view, because rulerView is used without a null check. It also
            /// removes every OnChanged subscriber, so listeners must subscribe again after the next
            /// Activate.
            /// </summary>
            public virtual void Deactivate()
            {
                rulerView.IsVisible = false;
                rulerView.Cleanup();
                rulerView.Recycle(false);
                rulerView = null;
                handles = null;
                OnChanged = null;
            }

            public bool TryGetHandleByObject(GameObject pickedObject, out HandleType handle)
            {
                var result = rulerView.TryGetHandleByObject(pickedObject, out var handleId);
                handle = handleId;
                return result;
            }

            protected abstract RulerView.Handle[] BuildHandles();
            protected abstract RulerView.Line[] BuildLines();
            protected abstract void FirstShow(SavedPosition? startPosition);
            public abstract bool TryDragHandle(in Ray ray, HandleType currentHandle);
            public abstract void HandleDragStopped(in Ray ray);
            public abstract bool HandleClick(in Ray ray);
            public abstract void HandleDoubleClick(in Ray ray, GameObject rulerObject);

            public abstract bool TryGetTextResult(out Vector3 textPosition, out string resultText);
            public abstract bool TryGetDelta(out string x, out string y, out string z);

            /// <summary>
            /// Overrides call this first so that the handles and lines exist before their own
            /// setup. The view is connected here but stays hidden.
            /// </summary>
            protected virtual void Prepare()
            {
                handles = BuildHandles();
                lines = BuildLines();
                
                rulerView.IsVisible = false;
                rulerView.Connect(handles, lines);
            }

            protected void ShowHelper(in Vector3 pos, in Vector3? direction, RulerView.HelperType helperType)
            {
                rulerView.ShowHelper(pos, direction, helperType);
            }

            protected void HideHelper()
            {
                rulerView.HideHelper();
            }

            protected Editor GetEditor()
            {
                return new Editor(this);
            }

            /// <summary>
            /// A short-lived view of the instance's handles and lines. Disposing it is what
            /// publishes changes, so edits outside a using block are never refreshed or reported.
            /// </summary>
            protected readonly struct Editor : IDisposable
            {
                private readonly BaseInstance<TStrategy> instance;

                public RulerView.Handle FirstHandle => instance.FirstHandle;
                public RulerView.Handle LastHandle => instance.LastHandle;
                public RulerView.Line MainLine => instance.MainLine;
                
                public IReadOnlyList<RulerView.Handle> AllHandles => instance.handles;
                public IReadOnlyList<RulerView.Line> AllLines => instance.lines;

                public Editor(BaseInstance<TStrategy> instance)
                {
                    this.instance = instance;
                }

                public RulerView.Handle GetHandle(int index) => AllHandles[index];
                public RulerView.Line GetLine(int index) => AllLines[index];
                
                public void SetVisible(bool isVisible) => instance.rulerView.IsVisible = isVisible;

                public void HideOuterHandles(bool hide)
                {
                    for (int i = 0, iLen = AllHandles.Count; i < iLen; i++)
                    {
                        AllHandles[i].HideOuter = hide;
                    }
                }

                /// <summary>
                /// Runs in this order: LastPosition is taken from the current first and last handle
                /// positions, then the view is refreshed, then listeners are notified.
                /// </summary>
                public void Dispose()
                {
                    instance.LastPosition = new SavedPosition(FirstHandle.Position, LastHandle.Position);
                    instance.rulerView.Refresh();

                    instance.OnChanged?.Invoke();
                }
            }
        }

        public abstract class ModeInstance<TStrategy, TMode> : BaseInstance<TStrategy>, IInstanceWithModes<TMode>
            where TStrategy : RulerStrategy
            where TMode : struct, Enum
        {
            public EventedProperty<TMode> CurrentMode { get; }

            protected ModeInstance(TStrategy strategy) : base(strategy)
            {
                // Starts at default(TMode), the enum's zero value.
                CurrentMode = new EventedProperty<TMode>(default(TMode));
            }

            public abstract string GetModeName(TMode mode);
            
            
            public abstract void SwitchToNextMode();
        }
    }
}
