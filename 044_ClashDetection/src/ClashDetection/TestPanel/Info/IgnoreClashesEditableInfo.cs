/*
 * Ignore-clashes field: a single caption on a plain UI Text under the shared
 * ClashTestFieldEditableInfo row. Visibility and events forward to that row. Refresh updates the
 * base row, then sets the text, which has no collapse handling.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace ClashDetection.TestPanel.Info
{

    public class IgnoreClashesEditableInfo : MonoBehaviour, ISingleEditFieldView<IgnoreClashesEditableInfo.RefreshData>
    {
        public struct RefreshData
        {
            public ClashTestFieldEditableInfo.RefreshData baseData;
            public string Caption;
        }

        [SerializeField] private ClashTestFieldEditableInfo baseInfo;
        [SerializeField] private Text caption;

        public bool Visible
        {
            get => baseInfo.Visible;
            set => baseInfo.Visible = value;
        }

        public event Action OnEditClick
        {
            add => baseInfo.OnEditClick += value;
            remove => baseInfo.OnEditClick -= value;
        }

        public event Action OnExpandClick
        {
            add => baseInfo.OnExpandClick += value;
            remove => baseInfo.OnExpandClick -= value;
        }

        public event Action OnTick
        {
            add => baseInfo.OnTick += value;
            remove => baseInfo.OnTick -= value;
        }

        public void Refresh(IgnoreClashesEditableInfo.RefreshData data)
        {
            baseInfo.Refresh(data.baseData);
            caption.text = data.Caption;
        }
    }
}
