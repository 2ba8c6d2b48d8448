/*
 * Parameters for an image-layer change. The constructor sets only the texture info and leaves
 * props and both history entries null and keepOldImageMarkups false.
 */
using vim;
using aux;
using issue;
using UnityEngine;

namespace markup.create
{
    public struct ChangeImageLayerData
    {
        public TextureInfo? textureInfo;
        public ImgProps props;
        public bool keepOldImageMarkups;
        public MarkupsHistory.Position3DChanged positionChangingHistory;
        public HistoryAction? historyAction;
        public ChangeImageLayerData(TextureInfo? textureInfo)
        {
            this.textureInfo = textureInfo;
            props = null;
            keepOldImageMarkups = false;
            historyAction = null;
            positionChangingHistory = null;
        }
    }
}
