/*
 * Two holders that each keep at most one current item. Set turns the old item off and the new one
 * on, and accepts null to clear the current item. Passing the same reference changes nothing and
 * returns false.
 */
namespace ui6 {

    public class ToggleHolder<T> where T : class, ITogglable {
        public T current {
            get;
            private set;
        }

        public bool Set(T next) {
            if (this.current == next) {
                return false;
            }
            this.current?.Toggle(false);
            this.current = next;
            this.current?.Toggle(true);
            return true;
        }
    }

    /// <summary>
    /// Same logic as ToggleHolder, but it calls Select instead of Toggle.
    /// </summary>
    public class SelectionHolder<T> where T : class, ISelectable {
        public T current {
            get;
            private set;
        }

        public bool Set(T next) {
            if (this.current == next) {
                return false;
            }
            this.current?.Select(false);
            this.current = next;
            this.current?.Select(true);
            return true;
        }
    }
}
