/*
 * Shows a single caption label; the holder is hidden when the caption is null or empty, but the
 * text is assigned either way.
 */
using aux;
using UnityEngine;
using UnityEngine.UI;

namespace ClashDetection.TestPanel.Info
{
    public class CaptionFillerInfo : MonoBehaviour, info.IRefreshableBy<string>
    {
        [SerializeField] private GameObject holder;
        [SerializeField] private ZText label;

        public bool Visible
        {
            get => holder.activeSelf;
            set => holder.SetActive(value);
        }

        public void Refresh(string caption)
        {
            Visible = !string.IsNullOrEmpty(caption);
            label.text = caption;
        }
    }
}
