/*
 * Base for widgets that each edit one part of a clash test rule. Subclasses read the rule in
 * RefreshByClashTest, write it back through the ref parameter in ApplyDataToClashTest, and decide
 * for each test type whether they are shown. SetTestType recomputes visibility, which toggles the
 * container and raises OnVisibleChanged only when the result differs. Edit mode and the
 * interactable flag are combined, so subclass controls are enabled only when both are true.
 */
using System;
using Evvirel.Clashes;
using UnityEngine;
using static Evvirel.Clashes.ClashesAPI;

namespace ClashDetection
{
    [Serializable]
    public abstract class Field
    {
        [SerializeField]
        GameObject container;

        protected TestTypeEnum testType;
        /// <summary>
        /// Starts false, so IsInteractable stays false until SetIsEditMode(true) is called.
        /// </summary>
        bool isEditMode;
        /// <summary>
        /// Is this field corresponds to current ClashIssue test type and has to be shown
        /// </summary>
        private bool isVisible;
        bool isInteractable = true;
        public event Action OnVisibleChanged;

        public abstract void RefreshByClashTest(SClashesTestRule rule);
        public abstract void ApplyDataToClashTest(ref SClashesTestRule rule);
        protected abstract bool IsVisibleOnType(TestTypeEnum type);

        public bool IsVisible
        {
            get { return isVisible; }
            set { 
                if(isVisible != value)
                {
                    isVisible = value;
                    FireOnVisibleChanged();
                }
            }
        }
        protected bool IsInteractable
        {
            get { return isEditMode && isInteractable; }
        }

        public virtual void SetTestType(TestTypeEnum type)
        {
            testType = type;
            RefreshVisibility();
        }
        public void SetIsEditMode(bool value)
        {
            isEditMode = value;
            OnInteractableChanged();
        }
        public void SetIsInteractable(bool value)
        {
            isInteractable = value;
            OnInteractableChanged();
        }

        public virtual void Init()
        {
            // Applies whatever visibility is current, which is the default false if SetTestType
            // has not been called yet. After that the container changes only when a later
            // SetTestType flips IsVisible.
            container.SetActive(IsVisible);
        }

        protected virtual void RefreshVisibility()
        {
            IsVisible = IsVisibleOnType(testType);
        }
        protected virtual void FireOnVisibleChanged()
        {
            container.SetActive(IsVisible);
            OnVisibleChanged?.Invoke();
        }
        protected virtual void OnInteractableChanged()
        {
        }
    }
}
