/*
 * Holds one filter's mode (Any, All or NoneOf). All is turned into Any when the filter does not
 * allow it. OnModeChanged is raised only when the mode really changes and the call is not silent.
 * Clear silently restores the default mode.
 */
using System;


namespace documents.v2.filtering
{
    public class HasFilterModeComponent
    {
        private readonly FilterModeEnum defaultMode;

        public event Action OnModeChanged;
        public bool ModeAllAvailable { get; private set; }

        public FilterModeEnum FilterMode { get; private set; } = FilterModeEnum.Any;

        /// <summary>
        /// Applies the default silently; an All default on a filter without All ends up as Any.
        /// </summary>
        public HasFilterModeComponent(bool modeAllAvailable = true, FilterModeEnum defaultMode = FilterModeEnum.Any)
        {
            ModeAllAvailable = modeAllAvailable;
            this.defaultMode = defaultMode;
            SetFilterMode(defaultMode, silent: true);
        }

        public void SetFilterMode(FilterModeEnum mode, bool silent = false)
        {
            // Coercion happens before the equality check, so asking for All while already at Any
            // changes nothing and raises no event.
            if ((mode == FilterModeEnum.All) && !ModeAllAvailable)
            {
                mode = FilterModeEnum.Any;
            }
            if (FilterMode == mode)
            {
                return;
            }
            FilterMode = mode;
            if (!silent)
            {
                OnModeChanged?.Invoke();
            }
        }

        /// <summary>
        /// Silent, so a reset does not notify mode listeners.
        /// </summary>
        public void Clear()
        {
            SetFilterMode(defaultMode, silent: true);
        }
    }
}
