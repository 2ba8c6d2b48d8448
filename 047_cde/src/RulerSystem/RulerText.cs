/*
 * Keeps a UI label pinned to a world point. SetData stores the text and the point and places the
 * label at once. LateUpdate places it again every frame while IsVisible is true, so the label
 * follows camera motion. Subclasses decide how a world point maps onto the canvas; the standard
 * one hides the text when the point is behind the camera.
 */
using aux;
using UnityEngine;
using UnityEngine.UI;

namespace RulerSystem
{
    public abstract class RulerText : MonoBehaviour
    {
        [SerializeField] protected Text _text;
        [SerializeField] protected RectTransform _rTransform;

        public bool IsVisible
        {
            set
            {
                isVisible = value;
                _text.enabled = isVisible;
            }
        }

        private Vector3 lastTextPosition;

        private bool isVisible;

        public void Activate()
        {
            gameObject.SetActive(true);
        }
            
        public void Deactivate()
        {
            gameObject.SetActive(false);
        }
        
        public void SetData(string resultText, Vector3 textPosition)
        {
            _text.text = resultText;
            lastTextPosition = textPosition;
            UpdatePos(lastTextPosition);
        }

        protected abstract void UpdatePos(Vector3 point);
        
        /// <summary>
        /// Runs after this frame's updates and reuses the point last passed to SetData.
        /// </summary>
        private void LateUpdate()
        {
            if (isVisible)
                UpdatePos(lastTextPosition);
        }
    }
    
    
    public class RulerTextStandard : RulerText
    {
        [SerializeField] private float verticalOffset = 40;
        
        protected override void UpdatePos(Vector3 point)
        {
            var screenPos = UnityHelpersShared.Camera3d.WorldToScreenPoint(point);

		    // Do not show the point if it is behind the camera.
		    if (screenPos.z > 0)
		    {
		    	// The offset is added in UI units after conversion; for example, 40 lifts the
		    	// label 40 units above the projected point.
		    	var corePos = UnityHelpersShared.AdoptCameraToUI(screenPos).AddOnlyY(verticalOffset);
		    
		    	_rTransform.anchoredPosition = corePos;
		        _text.enabled = true;
		    }
		    else
		    	_text.enabled = false;
        }
    }
}
