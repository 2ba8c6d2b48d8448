/*
 * Mutable wrapper pairing a display name and an unsaved-changes flag with its LinkPreset.
 */
using vim;

namespace ui.screens.SceneAndScheduler
{
    public class SelectionPreset
    {
        public string Name;
        public LinkPreset vimLinkPreset;
        public bool IsChanged;
    }
}
