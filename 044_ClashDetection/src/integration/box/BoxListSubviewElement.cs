/*
 * Draws one row of the Box folder list: the shortcut's title, a loading state while a disconnect
 * runs, and any disconnect error. It forwards open and detach clicks together with its current
 * model. Refresh draws the row from a model, and Clear resets it before it returns to the pool.
 */
using System;
using amazon.lib;
using UnityEngine;
using UnityEngine.UI;
using aux;
using ui5;

namespace integration.box
{
	public class BoxListSubviewElement :MonoBehaviour
	{
		[SerializeField] public RectTransform container;
		[SerializeField] private ZText folderTitleElement;
		[SerializeField] private GameObject loadingBlockContainer;
		[SerializeField] private GameObject errorContainer;
		[SerializeField] private RawImageAnimation loadingAnim;
		[SerializeField] private ZText errorLabel;
		[SerializeField] private Button openBtn;
		[SerializeField] private Button detachBtn;
		[SerializeField] private ZText detachBtnLabel;
		public BoxListSubviewElementModel Model { get; private set; }
		
		public event Action<BoxListSubviewElementModel> OnOpenClick;
		public event Action<BoxListSubviewElementModel> OnDetachClick;

		/// <summary>
		/// Button listeners are added once per instance in Start, so pooled rows that are reused
		/// keep them.
		/// </summary>
		private void Start()
		{
			openBtn.onClick.AddListener(DispatchOpenClick);
			detachBtn.onClick.AddListener(DispatchDetachClick);
		}

		public void Refresh(BoxListSubviewElementModel model)
		{
			Model = model;
			folderTitleElement.text = model.Title;
			errorContainer.SetActive(model.ErrorResult != null);
			errorLabel.text = CdeHelper.GetDisconnectErrorText(model.ErrorResult, BoxHelper.GetCde());
			// When an error is shown, the detach button reads as retry, because clicking it again
			// starts another disconnect.
			detachBtnLabel.text = model.ErrorResult == null ? UserText.DisconnectFolder : UserText.Retry;
			loadingBlockContainer.SetActive(model.IsLoading);
			// The detach button is hidden while loading, so a second request cannot be started
			// from the same row.
			detachBtn.gameObject.SetActive(!model.IsLoading);
			UIHelperShared.SetPassive(detachBtn, !model.IsDisconnectable);
			if (model.IsLoading)
			{
				loadingAnim.Play();
			}
			else
			{
				loadingAnim.Stop();
			}
		}
		public void Clear()
		{
			// After Clear, any click passes a null model to listeners.
			Model = null;
			loadingAnim.Stop();
			folderTitleElement.text = string.Empty;
			errorLabel.text = string.Empty;
			UIHelperShared.SetPassive(openBtn, false);
			UIHelperShared.SetPassive(detachBtn, false);
			errorContainer.SetActive(false);
			loadingBlockContainer.SetActive(false);
		}
		private void DispatchOpenClick()
		{
			OnOpenClick?.Invoke(Model);
		}
		private void DispatchDetachClick()
		{
			OnDetachClick?.Invoke(Model);
		}
	}
}
