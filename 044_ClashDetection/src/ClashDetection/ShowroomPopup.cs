/*
 * Drives the first step of the clash test creation wizard: a popup where the user names a test and
 * picks its type from a tree, while description texts and looping video clips illustrate the
 * chosen type. Open stores the caller's callback, fills the name field and hands the type to the
 * tree. Each tree selection change rebuilds the list of animation variants, resets to the first
 * one and refreshes text and video. A clip reaching its loop point advances to the next variant,
 * and the toggle buttons jump to one directly. OK reports the name and type with WizardResult.Next
 * only once the name is non-blank.
 */
using ClashDetection;
using ClashDetection.TestPanel;
using Evvirel.Clashes;
using ui6.treeView;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Video;

namespace ClashDetection
{
    public sealed class ShowroomPopup : GroupingPopupComponents.PopupBase
    {
        public static ShowroomPopup Instance => aux.Singleton<ShowroomPopup>.Instance;

        private static readonly SurfaceType[] SurfaceTypes;

        [SerializeField]
        private ShowroomPopupView view;

        protected override GroupingPopupComponents.PopupBaseView baseView => view;

        /// <summary>
        /// Currently chosen type; set by Open, overwritten by each tree selection change, and
        /// reported back on OK.
        /// </summary>
        private TestTypeEnum clashTestType;

        public delegate void ResultDelegate(string newName, TestTypeEnum newType, ClashTestCreationWizard.WizardResult wizardResult);

        /// <summary>
        /// Supplied by Open and invoked when the popup closes, with either Next or Close as the
        /// result.
        /// </summary>
        private ResultDelegate callback;

        /// <summary>
        /// Variants shown for the current type, one per visible toggle; rebuilt by RefreshSelection
        /// and indexed by currentAnimationIndex.
        /// </summary>
        private (TestTypeEnum type, SurfaceType baseSurface, bool useVerticalDistance)[] animationTypes;
        private int currentAnimationIndex;

        protected override void Awake()
        {
            base.Awake();

            view.nameInputField.onValueChanged.AddListener(ValidateName);
            view.treeView.OnSelectionChanged += RefreshSelection;
            view.clashTypeAnimation.OnLoopPointReached += ClashTypeAnimationOnOnLoopPointReached;

            for (int i = 0; i < view.animationTypeToggles.Length; i++)
            {
                // Copies the loop variable so each listener keeps its own index; a C# for variable
                // is shared across iterations, so capturing i would make every toggle pass the
                // final value.
                int buttonIndex = i;
                view.animationTypeToggles[i].OnClick.AddListener(() => { ChangeAnimationType(buttonIndex); });
            }
        }

        public void Open(string clashTestName, TestTypeEnum clashTestType, ResultDelegate callback)
        {
            this.clashTestType = clashTestType;
            this.callback = callback;
            // Sets the text without raising onValueChanged, so ValidateName does not run for the
            // prefilled name.
            view.nameInputField.SetTextWithoutNotify(clashTestName);
            view.treeView.Prepare();
            // The tree converts split variants to their normal type before looking up the node.
            view.treeView.SetSelectedType(clashTestType);
            view.nameErrorText.gameObject.SetActive(false);
            RefreshDescription();
            SetIsActive(true);
        }

        protected override void OnCloseWithOkHandler()
        {
            string name = view.nameInputField.text;
            // A blank name keeps the popup open and only shows the error label; the callback is
            // not called.
            if (!IsValidName(name))
            {
                ValidateName(name);
                return;
            }

            SetIsActive(false);
            callback?.Invoke(name, clashTestType, ClashTestCreationWizard.WizardResult.Next);
        }

        protected override void OnCloseWithCancelHandler()
        {
            // The hide-and-report action is handed to the close-wizard message; it reports Close
            // with a null name and the default type.
            ClashTestCreationWizard.ShowCloseWizardMessage(() =>
            {
                SetIsActive(false);
                callback?.Invoke(null, default, ClashTestCreationWizard.WizardResult.Close);
            });
        }

        protected override void SetIsActive(bool value)
        {
            base.SetIsActive(value);
            // Keeps the tree's active state in step with the popup's.
            view.treeView.IsActive = value;
        }

        private void RefreshSelection(TreeViewActionSource source)
        {
            clashTestType = view.treeView.GetSelectedType();
            animationTypes = GetAnimationTypesFor(clashTestType);
            // Resets to the first variant of the new list, since the old index may exceed its
            // length.
            ChangeAnimationType(0);
            RefreshDescription();
            // Needed here because ChangeAnimationType skips RefreshAnimation when the list has
            // fewer than two entries.
            RefreshAnimation();
        }

        private void RefreshDescription()
        {
            ClashDetectionDataHelper.GetLocalizedData(clashTestType, true, out string displayCaption, out string longDescription, out string description);

            view.clashTypeName.text = displayCaption;
            view.clashTypeDesc.text = longDescription;

            // The example block is hidden when the localized data has no example text.
            if (string.IsNullOrEmpty(description))
            {
                view.exampleContainer.SetActive(false);
            }
            else
            {
                view.clashTypeExample.text = description;
                view.exampleContainer.SetActive(true);
            }
        }

        private void RefreshAnimation()
        {
            var (clashType, surface, useVertical) = animationTypes[currentAnimationIndex];
            ClashTestHelper.GetClip(clashType, surface, useVertical, out VideoClip clip, out float rotation);
            // Without a clip for this combination, playback stops and the player object is hidden.
            if (clip != null)
            {
                view.clashTypeAnimation.gameObject.SetActive(true);
                view.clashTypeAnimation.Play(clip, true);
                view.clashTypeAnimation.SetRotation(rotation);
            }
            else
            {
                view.clashTypeAnimation.Stop();
                view.clashTypeAnimation.gameObject.SetActive(false);
            }
        }

        private void ValidateName(string clashTestName)
        {
            bool isValid = IsValidName(clashTestName);
            view.nameErrorText.gameObject.SetActive(!isValid);
        }

        private static bool IsValidName(string clashTestName)
        {
            return !string.IsNullOrWhiteSpace(clashTestName);
        }

        private void ClashTypeAnimationOnOnLoopPointReached()
        {
            // Relies on the modulo in ChangeAnimationType to wrap: with six variants, index 5 + 1
            // = 6 becomes 6 % 6 = 0.
            ChangeAnimationType(currentAnimationIndex + 1);
        }

        private void ChangeAnimationType(int newIndex)
        {
            int buttonsCount = animationTypes.Length;
            // Modulo keeps the index in range; index 7 with 6 entries gives 1.
            currentAnimationIndex = newIndex % buttonsCount;

            // A single variant needs no chooser, so the container is hidden and the animation is
            // not refreshed here.
            if (buttonsCount < 2)
            {
                view.animationTypeContainer.SetActive(false);
            }
            else
            {
                for (int i = 0; i < view.animationTypeToggles.Length; i++)
                {
                    var toggle = view.animationTypeToggles[i];
                    toggle.SetState(i == currentAnimationIndex);
                    // Toggles beyond the variant count are hidden; a type with two variants shows
                    // only the first two buttons.
                    toggle.gameObject.SetActive(i < buttonsCount);
                }

                view.animationTypeContainer.SetActive(true);
                RefreshAnimation();
            }
        }

        /// <summary>
        /// Returns the animation variants for a type as (type, surface, useVerticalDistance)
        /// tuples; plain variants use the default surface with vertical distance on. The array
        /// length decides how many toggles appear.
        /// </summary>
        private static (TestTypeEnum, SurfaceType, bool)[] GetAnimationTypesFor(TestTypeEnum type)
        {
            static (TestTypeEnum, SurfaceType, bool) getDefaultAnimation(TestTypeEnum type)
            {
                return (type, default, true);
            }

            static (TestTypeEnum, SurfaceType, bool) getAboveBelowAnimation(TestTypeEnum type, SurfaceType surface, bool useVerticalDistance)
            {
                return (type, surface, useVerticalDistance);
            }

            switch (type)
            {
                case TestTypeEnum.FindDublicates:
                    return new[]
                    {
                        getDefaultAnimation(TestTypeEnum.FindDublicates),
                        getDefaultAnimation(TestTypeEnum.FindDublicates),
                    };

                case TestTypeEnum.Clearance:
                    // Clearance and its split form are shown as two variants of one tree entry.
                    return new[]
                    {
                        getDefaultAnimation(TestTypeEnum.Clearance),
                        getDefaultAnimation(TestTypeEnum.ClearanceSplit),
                    };

                case TestTypeEnum.RequiredObjectProximity:
                    return new[]
                    {
                        getDefaultAnimation(TestTypeEnum.RequiredObjectProximity),
                        getDefaultAnimation(TestTypeEnum.RequiredObjectProximitySplit),
                    };

                case TestTypeEnum.DirectAbove:
                case TestTypeEnum.RequiredObjectProximityAbove:
                    // Above and below types show six surface pairings; the above list starts from
                    // BottomToBottom, the below list from BottomToTop.
                    return new[]
                    {
                        getAboveBelowAnimation(type, SurfaceType.BottomToBottom, true),
                        getAboveBelowAnimation(type, SurfaceType.BottomToBottom, false),
                        getAboveBelowAnimation(type, SurfaceType.TopToBottom, false),
                        getAboveBelowAnimation(type, SurfaceType.TopToTop, false),
                        getAboveBelowAnimation(type, SurfaceType.BottomToTop, true),
                        getAboveBelowAnimation(type, SurfaceType.BottomToTop, false),
                    };
                case TestTypeEnum.DirectBelow:
                case TestTypeEnum.RequiredObjectProximityBelow:
                    return new[]
                    {
                        getAboveBelowAnimation(type, SurfaceType.BottomToTop, true),
                        getAboveBelowAnimation(type, SurfaceType.BottomToTop, false),
                        getAboveBelowAnimation(type, SurfaceType.TopToTop, false),
                        getAboveBelowAnimation(type, SurfaceType.TopToBottom, false),
                        getAboveBelowAnimation(type, SurfaceType.BottomToBottom, true),
                        getAboveBelowAnimation(type, SurfaceType.BottomToBottom, false),
                    };

                // Any other type gets a single default variant, which hides the toggle container.
                default:
                    return new[]
                    {
                        getDefaultAnimation(type),
                    };
            }
        }
    }
}
