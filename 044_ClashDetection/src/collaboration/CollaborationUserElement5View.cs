/*
 * A pooled list-row component that shows an avatar, a coloured border, two caption lines, and
 * either one of three action buttons or a loading indicator. Apart from its serialized references
 * it holds no state: the presenter pushes every value through the setters, and button clicks are
 * relayed as plain C# events.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace collaboration
{
    public class CollaborationUserElement5View : MonoBehaviour
    {
        [SerializeField] private RectTransform rectTransform;
        [SerializeField] private Image avatarImage;
        [SerializeField] private Image borderImage;
        [SerializeField] private Button buttonInvite;
        [SerializeField] private Button buttonGiveControl;
        [SerializeField] private Button buttonJoin;
        [SerializeField] private GameObject loadAnimation;
        [SerializeField] private Text firstLineCaption;
        [SerializeField] private Text secondLineCaption;

        public enum eButtonContentState
        {
            Invite,
            GiveControl,
            Join,
            Loading,
            None
        }

        public event Action OnInviteButtonClicked;
        public event Action OnGiveControlButtonClicked;
        public event Action OnJoinButtonClicked;

        /// <summary>
        /// Listeners are added once per instance, so reusing a pooled row does not stack them; only
        /// the C# event subscribers change.
        /// </summary>
        private void Awake()
        {
            buttonInvite.onClick.AddListener(() => OnInviteButtonClicked?.Invoke());
            buttonGiveControl.onClick.AddListener(() => OnGiveControlButtonClicked?.Invoke());
            buttonJoin.onClick.AddListener(() => OnJoinButtonClicked?.Invoke());
        }

        /// <summary>
        /// Frees any override sprite texture held through the cache when the object is destroyed.
        /// </summary>
        private void OnDestroy()
        {
            aux.TextureCache.UnuseOverrideSpriteTexture(avatarImage);
        }

        /// <summary>
        /// Only y is used: the row stays at horizontal anchor 0 and moves down by y, so y 96 gives
        /// an anchored y of -96.
        /// </summary>
        public void SetPosition(float x, float y)
        {
            rectTransform.anchoredPosition = new Vector2(0, -y);
        }

        public void SetCaption(string firstLine, string secondLine)
        {
            firstLineCaption.text = firstLine;
            secondLineCaption.text = secondLine;
        }

        public void SetAvatar(Sprite sprite)
        {
            avatarImage.sprite = sprite;
            // Clearing the override shows the plain sprite again after a downloaded texture was
            // displayed.
            avatarImage.overrideSprite = null;
        }

        public void SetAvatar(Texture texture)
        {
            aux.TextureCache.RefreshOverrideSprite(avatarImage, texture);
        }

        public void SetBorderColor(Color color)
        {
            borderImage.color = color;
        }

        public void SetTextColor(Color color)
        {
            firstLineCaption.color = color;
            secondLineCaption.color = color;
        }

        /// <summary>
        /// Each state activates at most one of the four objects, and None hides them all.
        /// </summary>
        public void SetButtonContentState(eButtonContentState state)
        {
            buttonInvite.gameObject.SetActive(state == eButtonContentState.Invite);
            buttonGiveControl.gameObject.SetActive(state == eButtonContentState.GiveControl);
            buttonJoin.gameObject.SetActive(state == eButtonContentState.Join);
            loadAnimation.SetActive(state == eButtonContentState.Loading);
        }
    }
}
