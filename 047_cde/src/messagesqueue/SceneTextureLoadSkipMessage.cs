/*
 * A warning raised when a texture is skipped during scene loading, holding its size in megabytes
 * and its storage format for the presenter to show.
 */
using UnityEngine;
using vim;

namespace messagesqueue
{
    public class SceneTextureLoadSkipMessage : BaseRuntimeMessage
    {
        public override Severity Severity => Severity.Warning;
        public float SizeMb { get; }
        public Storage3Def.Format Format { get; }

        public SceneTextureLoadSkipMessage(float sizeMb, Storage3Def.Format format)
        {
            SizeMb = sizeMb;
            Format = format;
        }

        public override IMessagePresenter CreateQueueViewPresenter(IFacotry prefabs)
        {
            // Double dispatch: the factory gets the concrete type and picks the matching
            // presenter.
            return prefabs.CreateSceneTextureLoadSkipMessage(this);
        }
    }
}
