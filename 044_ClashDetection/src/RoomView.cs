/*
 * A room label that RepaintImpl positions and titles. Repaint records the frame in
 * WasRenderedInFrame so that stale views can be found and released.
 */
using aux;
using UnityEngine;
using UnityEngine.UI;

[RequireComponent(typeof(RectTransform))]
public sealed class RoomView: MonoBehaviour
{
    public int Id { get; private set; }
    public int WasRenderedInFrame { get; private set; }

    [SerializeField]
    private Text titleElement;

    public void Repaint(int id, Vector2 position, string title, int fontSize)
    {
        Id = id;
        titleElement.text = title;
        titleElement.fontSize = fontSize;
        
        (transform as RectTransform).anchoredPosition = position;

        UnityObjectName = title;
        
        // When this matches Time.renderedFrameCount, the view counts as current.
        WasRenderedInFrame = Time.renderedFrameCount;
    }
    
    public void Release()
    {
        this.Recycle();
        UnityObjectName = "Room view pool object";
    }

    private string UnityObjectName
    {
        get
        {
            return name;
        }
        set
        {
            // The Id is padded to three digits, so Id 7 with "Hall" gives "007: Hall". Release
            // keeps the old Id in the name.
            name = $"{Id:000}: {value}";
        }
    }
}
