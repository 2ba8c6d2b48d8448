/*
 * Copies the label colour, background colour and font of the sibling StyleController onto a list
 * of extra Element components. Start subscribes to ColorsChanged and FontChanged and pushes the
 * current values of the controller's VisibleElement once, so dependants match from the first
 * frame. OnDestroy unsubscribes. Null entries in the list are skipped.
 */
namespace ui.common
{
    using UnityEngine;

    [RequireComponent(typeof(StyleController))]
    public class ComplexElementController : MonoBehaviour
    {
        protected StyleController controller;
        
        [SerializeField]
        private Element[] dependensies;

        protected virtual void Start()
        {
            this.controller = this.GetComponent<StyleController>();
            this.controller.ColorsChanged += this.UpdateColor;
            this.controller.FontChanged += this.UpdateFont;
            
            this.UpdateColor(this.controller.VisibleElement.labelColor, this.controller.VisibleElement.backgroundColor);
            this.UpdateFont(this.controller.VisibleElement.Style.font, this.controller.VisibleElement.Style.fontSize);
        }

        private void OnDestroy()
        {
            // The controller is null when Start never ran, for example if the object was destroyed
            // while inactive, so there are no handlers to remove.
            if (this.controller == null)
            {
                return;
            }

            this.controller.ColorsChanged -= this.UpdateColor;
            this.controller.FontChanged -= this.UpdateFont;
        }

        private void UpdateColor(Color labelColor, Color backgroundColor)
        {
            if (this.dependensies == null)
            {
                return;
            }
            
            foreach (Element dependens in this.dependensies)
            {
                if (dependens == null)
                {
                    continue;
                }

                // The background is written to the field, while the label colour goes through the
                // LabelColor property, which subclasses of Element may override.
                dependens.backgroundColor = backgroundColor;
                dependens.LabelColor = labelColor;
            }
        }
        
        private void UpdateFont(Font font, int fontSize)
        {
            if (this.dependensies == null)
            {
                return;
            }
            
            foreach (Element dependens in this.dependensies)
            {
                if (dependens == null)
                {
                    continue;
                }

                dependens.Style.font = font;
                dependens.Style.fontSize = fontSize;
            }
        }
    }
}
