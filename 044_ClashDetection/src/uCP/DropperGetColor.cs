/*
 * Picks the color of one screen pixel where the user clicks, then removes itself. The click
 * handler only records the position. The next OnGUI repaint reads that pixel into a 1x1 texture,
 * reports it through OnGetColor and destroys this GameObject.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace uCP
{
    public class DropperGetColor : MonoBehaviour, IPointerClickHandler
    {

        [System.NonSerialized]
        public Texture2D texture = new Texture2D(1, 1, TextureFormat.RGB24, false);

        [System.NonSerialized]
        public Vector2 ClickedPosition = Vector2.zero;

        [SerializeField]
        public GetColorEvent OnGetColor;

        [System.Serializable]
        public class GetColorEvent : UnityEvent<Color> { }

        [System.NonSerialized]
        public bool isClicked = false;

        public void OnGUI()
        {
            // Reading waits for a Repaint event, while the frame is being drawn, instead of
            // happening inside the click handler.
            if (isClicked && Event.current.type == EventType.Repaint)
            {
                isClicked = false;
                texture.ReadPixels(new Rect(ClickedPosition.x, ClickedPosition.y, 1, 1), 0, 0);
                OnGetColor.Invoke(texture.GetPixel(0, 0));
                Destroy(this.gameObject);
            }
        }

        public void OnPointerClick(PointerEventData p)
        {
            isClicked = true;
            ClickedPosition = p.position;
        }

    }
}
