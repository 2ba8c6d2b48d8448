/*
 * Keeps a set of message views in step with a collection of message data. Assigning a new
 * collection recycles every cached view and flags a repaint. Each Repaint call toggles the group
 * holder by whether any messages exist. Only while the content holder is visible does it also
 * spawn or reuse one view per message. Views come from two prefab pools chosen by message type,
 * are cached per message value, and the pools are created in Initialize.
 */
using System.Collections.Generic;
using UnityEngine;
using aux;

namespace clashes
{
	[System.Serializable]
	public sealed class MessagesController
	{
		/// <summary>
		/// Used as the cache key. With default struct equality, two messages with the same type and
		/// text are equal, so they share one view.
		/// </summary>
		public struct MessageData
		{
			public readonly MessageTypeEnum type;
			public readonly string text;

			public MessageData(MessageTypeEnum type, string text)
			{
				this.type = type;
				this.text = text;
			}
		}

		public enum MessageTypeEnum
		{
			Success,
			Error,
		}

		// PRIVATE

		private readonly IDictionary<MessageData, MessageView> model2viewCache = new Dictionary<MessageData, MessageView>();

		// PROPERTIES

		private IReadOnlyCollection<MessageData> models;

		public IReadOnlyCollection<MessageData> Models {
			get => models;
			set {
				// This compares references on the interface, so reassigning the same collection
				// neither releases views nor requests a repaint.
				if (models == value) {
					return;
				}

				// Old views are recycled before the new collection is stored, so no view for the
				// previous messages stays cached.
				ReleaseNodes();
				models = value;

				FireRepaintRequest();
			}
		}

		// INSPECTOR

		[SerializeField]
		private RectTransform groupHolder = default;
		[SerializeField]
		private RectTransform contentHolder = default;

		[Space]
		[SerializeField]
		private MessageView successViewPrefab = default;
		[SerializeField]
		private MessageView errorViewPrefab = default;

		// REPAINT

		private bool _doesNeedRepaint;
		public void FireRepaintRequest()
		{
			_doesNeedRepaint = true;
		}

		private void RepaintLayout()
		{
			// Null models give null > 0, which is false, so the group is hidden for both a null
			// and an empty collection.
			groupHolder.gameObject.SetActive(Models?.Count > 0);
		}

		private void RepaintContent()
		{
			// Returning here leaves the request flag set, so the repaint waits for a later call in
			// which the content holder is visible.
			if (!UIHelper.IsVisible(contentHolder)) {
				return;
			}

			if (_doesNeedRepaint) {
				RepaintMessages();
				_doesNeedRepaint = false;
			}
		}

		private void RepaintMessages()
		{
			if (Models == null) {
				return;
			}

			foreach (var model in Models) {
				// A null view from an unhandled type is skipped by ?. and a duplicate message
				// reuses and repaints the same cached view.
				Spawn(model, contentHolder)?.Repaint(model);
			}
		}

		// CONTROLS

		private void ReleaseNodes()
		{
			foreach (var kvp in model2viewCache) {
				kvp.Value.Recycle(true);
			}
			model2viewCache.Clear();
		}

		// NESTED NODES

		private MessageView GetView(MessageData model) => model2viewCache.TryGetValue(model, out var view) ? view : null;

		private MessageView Spawn(MessageData model, Transform container)
		{
			var view = GetView(model);

			// The lambda captures the variable view, so when it runs it sees the cached or newly
			// built view. When Build returns null, ?. skips the reparenting.
			using (new ActionDisposer(() => ((Component)view)?.transform.SetParent(container, worldPositionStays: false))) {
				if (view != null) {
					return view;
				}

				view = Build(model.type);
				if (view == null) {
					return null;
				}

				model2viewCache.Add(model, view);
				return view;
			}
		}

		private MessageView Build(MessageTypeEnum type)
		{
			switch (type) {
				case MessageTypeEnum.Success:
					return successViewPrefab.Spawn();
				case MessageTypeEnum.Error:
					return errorViewPrefab.Spawn();
			}

			return null;
		}

		// CONSTRUCT

		public void Initialize()
		{
			// Each prefab gets a pool of 3, and a repaint is requested so the first Repaint call
			// draws the current models.
			successViewPrefab.CreatePool(3);
			errorViewPrefab.CreatePool(3);

			FireRepaintRequest();
		}

		// REPAINT

		public void Repaint()
		{
			RepaintLayout();
			RepaintContent();
		}
	}
}
