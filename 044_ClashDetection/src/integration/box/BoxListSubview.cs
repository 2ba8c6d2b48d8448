/*
 * Lists the project's Box folder shortcuts as pooled rows. From a row the user can open the folder
 * in the main gallery or disconnect it after a confirmation, and the buttons open the
 * connect-folder screen. Refresh rebuilds the whole list from BoxHelper, and it runs again
 * whenever the integration state or the add/remove permissions change. A disconnect marks the row
 * as loading and calls BoxHelper.RequestRemoveShortcut. When the request finishes, the row is
 * either released or redrawn with the error and a retry label.
 */
using System;
using System.Collections.Generic;
using amazon.lib;
using static amazon.lib.Box;
using cde;
using cde.maingallery;
using cde.util;
using vim;
using ui5;
using integration;
using UnityEngine;
using UnityEngine.UI;
using aux;

namespace integration.box
{
	[Serializable]
	public class BoxListSubview : IIntegrationListScreenSubview
	{
		[SerializeField] private RectTransform _container;
		[Header("Disabled")]
		[SerializeField] private GameObject disabledContainer;
		[SerializeField] private Button connectProjectButton;
		[SerializeField] private ZText descriptionLabel;
		[Header("Enabled")]
		[SerializeField] private GameObject enabledContainer;
		[SerializeField] private Button connectNewFolderButton;
		[SerializeField] private BoxListSubviewElementPooler elementsPooler;
		public string IntegrationSortingLabel => BoxHelper.GetCde().nn.ProviderReadable();
		public RectTransform container => _container;
		public bool IsIntegrationActive => RuntimeProperties.Instance.IsBoxIntegrationActive.Value;

		/// <summary>
		/// Rows currently spawned from the pool, each with this view's open and detach handlers
		/// attached until Clear or a successful detach releases it.
		/// </summary>
		List<BoxListSubviewElement> elements = new List<BoxListSubviewElement>();

		public void Init()
		{
			// Each call adds another set of listeners, so running Init more than once would
			// rebuild the list several times per change.
			RuntimeProperties.Instance.IsBoxIntegrationActive.OnChanged += isActive => Refresh();
			RuntimeProperties.Instance.CanAddBoxShortcut.OnChanged += can => Refresh();
			RuntimeProperties.Instance.CanRemoveBoxShortcut.OnChanged += can => Refresh();
			connectProjectButton.onClick.AddListener(HandleConnectProjectClick);
			connectNewFolderButton.onClick.AddListener(HandleConnectNewFolderClick);
		}
		public void Refresh()
		{
			// Every previous row goes back to the pool with its handlers detached before new rows
			// are spawned.
			Clear();
			disabledContainer.SetActive(!IsIntegrationActive);
			enabledContainer.SetActive(IsIntegrationActive);

			// Both buttons turn passive when adding shortcuts is not allowed, whether or not the
			// integration is active.
			UIHelperShared.SetPassive(connectProjectButton, !RuntimeProperties.Instance.CanAddBoxShortcut.Value);
			UIHelperShared.SetPassive(connectNewFolderButton, !RuntimeProperties.Instance.CanAddBoxShortcut.Value);
			
			// Models come back sorted by title, so rows are spawned in that order.
			List<BoxListSubviewElementModel> models = GetFolders();
			
			foreach (BoxListSubviewElementModel model in models)
			{
				BoxListSubviewElement element = elementsPooler.Spawn();
				element.Refresh(model);
				element.OnOpenClick += Element_OnOpenClick;
				element.OnDetachClick += Element_OnDetachClick;
				elements.Add(element);
			}

			descriptionLabel.text = UserText.BoxDescription;
		}
		/// <summary>
		/// Starts the detach flow for a shortcut as if its row had been clicked. Returns that row's
		/// container, or null when no row has the same path id. The return does not wait for the
		/// confirmation.
		/// </summary>
		public RectTransform ImitateOnDetachClick(vim.ProjectExternalLinks.Shortcut shortcut)
		{
			BoxListSubviewElementModel model = new BoxListSubviewElementModel(shortcut);
			Element_OnDetachClick(model);
			return elements.Find(x => x.Model.Id == model.Id)?.container;
		}
		private void HandleConnectProjectClick()
		{
			LSingleton<ConnectBoxFolderScreen>.Instance.Show();
		}
		private void HandleConnectNewFolderClick()
		{
			LSingleton<ConnectBoxFolderScreen>.Instance.Show();
		}
		private void Element_OnOpenClick(BoxListSubviewElementModel model)
		{
			var openData = BoxOpenData.GetForShortcut(model.Shortcut, null, null, null, false);
			LSingleton<Gallery>.Instance.ShowMainGallery(openData);
		}
		private void Element_OnDetachClick(BoxListSubviewElementModel model)
		{
			// Runs when the remove request finishes. The row is looked up again by path id because
			// the list may have been rebuilt in the meantime. On success the row goes back to the
			// pool, and if that empties the list, a full Refresh rebuilds the view from the
			// current shortcuts. On failure the error is stored on the model and the row is
			// redrawn with it.
			Action<ResultInfo> onDetachRequestDone = resultInfo =>
			{
				model.IsLoading = false;
				BoxListSubviewElement element = elements.Find(x => x.Model.Id == model.Id);
				if (resultInfo.IsOk)
				{
					if (element != null)
					{
						elementsPooler.Release(element);
						elements.Remove(element);
						element.OnOpenClick -= Element_OnOpenClick;
						element.OnDetachClick -= Element_OnDetachClick;
					}

					if (elements.Count == 0)
					{
						Refresh();
						return;
					}
				}
				else if (element != null)
				{
					model.ErrorResult = resultInfo;
					element.Refresh(model);
				}
			};
			// Cancelling does nothing. On confirm, the row switches to loading and any old error
			// is cleared before the request goes out, so a retry starts from a clean state.
			Action<bool> onConfirmed = isConfirmed =>
			{
				if (isConfirmed)
				{
					model.IsLoading = true;
					model.ErrorResult = null;
					BoxListSubviewElement element = elements.Find(x => x.Model.Id == model.Id);
					if (element != null)
					{
						element.Refresh(model);
					}
					BoxHelper.RequestRemoveShortcut(model.Shortcut, onDetachRequestDone);
				}
			};
			SingletonShared<IMessageBoxPopup>.Instance.ShowConfirmation(UserText.DisconnectBoxFolderWarning, UserText.Disconnect, UserText.Cancel,
				onConfirmed);
		}
		/// <summary>
		/// Builds one model per shortcut from BoxHelper, all sharing the current remove permission,
		/// and sorts them by title with NameComparer.
		/// </summary>
		private List<BoxListSubviewElementModel> GetFolders()
		{
			var isDisconnectable = RuntimeProperties.Instance.CanRemoveBoxShortcut.Value;
			var models = new List<BoxListSubviewElementModel>();
			var shortcuts = BoxHelper.GetShortcuts();
			foreach (var shortcut in shortcuts)
			{
				var element = new BoxListSubviewElementModel(shortcut)
				{
					IsDisconnectable = isDisconnectable
				};
				models.Add(element);
			}

			models.Sort((x, y) => NameComparer.Instance.Compare(x.Title, y.Title));
			return models;
		}
		private void Clear()
		{
			foreach (var element in elements)
			{
				element.OnOpenClick -= Element_OnOpenClick;
				element.OnDetachClick -= Element_OnDetachClick;
				elementsPooler.Release(element);
			}

			elements.Clear();
		}
	}
}
