/*
 * Sets a UI Graphic's color once, from a semantic link, when the component awakes. ExecuteAlways
 * makes this run in the editor too.
 */
using UnityEngine;
using UnityEngine.UI;

namespace ui7.styles
{
    [ExecuteAlways]
    public class Element7CommonColorController : MonoBehaviour
    {
        [SerializeField]
        private Graphic graphic;

        [SerializeField]
        private SemanticLink color;

        private void Awake()
        {
            SetColor();
        }

        private void SetColor()
        {
            if (color != null && graphic != null)
            {
                // The result falls back to the primary text color when the link yields none.
                graphic.color = SemanticHelper.GetColorWithFallback(color);
            }
        }
    }
}
