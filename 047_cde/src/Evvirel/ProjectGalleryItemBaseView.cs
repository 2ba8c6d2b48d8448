/*
 * A pooled gallery item view that lets subclasses raise click, info and cloud-upload events, and
 * places itself through its RectTransform.
 */
using amazon.lib;
using JetBrains.Annotations;
using System;
using ui6;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using ralveto;
using ralveto.Utility;

namespace Evvirel
{
    /// <summary>
    /// Responds on all kinds of input from mouse and touch.
    /// All logic outside.
    /// </summary>
    public abstract class ProjectGalleryItemBaseView : UIBehaviour, IGalleryItemView, IHasHeight, IHasWidth
    {
        [Header("Common")]
        [SerializeField]
        RectTransform rectTransform;

        /// <summary>
        /// The size is read from the serialized RectTransform's rect.
        /// </summary>
        public virtual float width => rectTransform.rect.width;
        public virtual float height => rectTransform.rect.height;

        public event Action OnClicked;

        protected void FireOnClicked()
        {
            OnClicked?.Invoke();
        }

        public event Action OnCloudUploadClicked;

        protected void FireOnCloudUploadClicked()
        {
            OnCloudUploadClicked?.Invoke();
        }

        public event Action OnInfoClicked;

        protected void FireOnInfoClicked()
        {
            OnInfoClicked?.Invoke();
        }

        public virtual void Release()
        {
            // Clearing all subscribers lets the pooled instance be reused without notifying the
            // presenter that released it.
            OnClicked = null;
            OnCloudUploadClicked = null;
            OnInfoClicked = null;
        }

        public void SetPosition(float x, float y)
        {
            // Sets the anchored position exactly as given; the presenter has already negated y.
            rectTransform.anchoredPosition = new Vector2(x, y);
        }
    }
}
