/*
 * Configures a stamp graphic. Refresh sets the caption text and tints both the caption and the
 * stroke with one color, leaving the background's color as it is. SetIsClashStamp swaps the
 * background and stroke sprites between the square variants (clash) and the round ones. OnValidate
 * reapplies the shape so that editing isClashStamp in the inspector updates the sprites.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Mobile.ui
{
    public class StampView : StampViewBase
    {
        [SerializeField] private Image StampBg;
        [SerializeField] private Image StampStroke;
        [SerializeField] private Text StampCaption;

        [SerializeField] private bool isClashStamp;
        [SerializeField] private Sprite roundBg;
        [SerializeField] private Sprite squareBg;
        [SerializeField] private Sprite roundStroke;
        [SerializeField] private Sprite squareStroke;

        private void OnValidate()
        {
            SetIsClashStamp(isClashStamp);
        }

        public override void Refresh(string caption, Color color)
        {
            StampCaption.text = caption;
            StampCaption.color = color;
            StampStroke.color = color;
        }

        public void SetIsClashStamp(bool value)
        {
            isClashStamp = value;
            
            StampBg.sprite = isClashStamp ? squareBg : roundBg;
            StampStroke.sprite = isClashStamp ? squareStroke : roundStroke;
        }
    }
}
