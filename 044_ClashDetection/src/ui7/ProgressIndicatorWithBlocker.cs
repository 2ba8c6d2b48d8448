/*
 * Shows or hides a progress overlay with a description text. Activate sets the label and enables
 * the loading animation before showing the object; Deactivate hides the object first and then
 * disables the animation.
 */
using Mobile.ui;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ui7
{
    public sealed class ProgressIndicatorWithBlocker : UIBehaviour
    {
        [SerializeField] private LoadingAnimation progressAnimation;
        [SerializeField] private Text descriptionLabel;

        public void Activate(string localizedDescription)
        {
            descriptionLabel.text = localizedDescription;

            progressAnimation.enabled = true;

            gameObject.SetActive(true);
        }

        public void Deactivate()
        {
            gameObject.SetActive(false);

            progressAnimation.enabled = false;
        }

    }
}
