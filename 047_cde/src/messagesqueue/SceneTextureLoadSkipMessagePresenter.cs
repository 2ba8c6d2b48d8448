/*
 * Presents a skipped-texture warning, putting the message's size and format into the localized
 * template, with scene opening as the source.
 */
using aux;
using UnityEngine;

namespace messagesqueue
{
    public class SceneTextureLoadSkipMessagePresenter<VIEW> : BaseMessagePresenter<SceneTextureLoadSkipMessage, VIEW> where VIEW : class, IBaseMessageView
    {
        public SceneTextureLoadSkipMessagePresenter(SceneTextureLoadSkipMessage data, VIEW prefab) : base(data, prefab) { }

        protected override string GetLabelText()
        {
            // The size fills placeholder 0 and the format fills placeholder 1, so the template
            // must keep that order.
            return string.Format(UserText.SceneOpening_SkipLoadBigTextureFormat, data.SizeMb, data.Format);
        }

        protected override string GetSourceText()
        {
            return UserText.OpeningScene;
        }
    }
}
