/*
 * Sets a stamp's caption text and applies one colour to both the caption and the stroke image.
 */
using UnityEngine;
using UnityEngine.UI;


public class StampView : StampViewBase
{
    [SerializeField]
    private Image StampStroke;
    [SerializeField]
    private Text StampCaption;

    public override void Refresh(string caption, Color color)
    {
        StampCaption.text = caption;
        StampCaption.color = color;
        StampStroke.color = color;
    }
}
