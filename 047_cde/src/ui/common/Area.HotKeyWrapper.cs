// Written from its callers: the priority of an Area's queued hot key. HotkeysController runs the
// highest priority first; an Area nested deeper in the GUI tree is the more specific handler.
namespace ui.common {
    public partial class Area {
        partial class HotKeyWrapper {
            public int Priority {
                get {
                    int depth = 0;
                    for (var t = holder.transform; t != null; t = t.parent) depth++;
                    return depth;
                }
            }
        }
    }
}
