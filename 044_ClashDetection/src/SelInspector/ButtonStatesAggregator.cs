/*
 * Joins several button controllers so they hover as one. Each controller's OnRefresh either
 * triggers a recount at once or marks one for the next Tick call. If any controller reports hover,
 * every linked controller is restyled as hovered. LinkControllers replaces any earlier set, and
 * Clear unhooks the controllers and restyles them as not hovered.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SelInspector {
	//Приходится через интерфейс, иначе ClearSelectionBtn не влезает в Lists
	public interface IStateAggregatorElement
	{
		public bool                                 isHover { get; }
		event Action								OnRefresh;
		void PassiveRefresh(bool isHover);
	}
	/// <summary>
	/// Принцип "Один - за всех". Достаточно чтобы указатель был на одной, остальные попросту помечаются для обновления.
	/// Соответственно, биндить следует несколько ButtonStateController'ов - влезает в Lists.
	/// </summary>
	public class ButtonStatesAggregator
	{
		public event Action<bool>		OnRefreshEvent;

		private List<IStateAggregatorElement> controllers = new List<IStateAggregatorElement>();
		private bool isHover;
		private bool needRefresh;

		public bool RefreshOnTick = true;
		
		public ButtonStatesAggregator() { }

		public ButtonStatesAggregator(bool refreshOnTick)
		{
			RefreshOnTick = refreshOnTick;
		}

		/// <summary>
		/// Unhooks and resets the previous set first, so controllers from an earlier call stop
		/// reporting here.
		/// </summary>
		public void LinkControllers(List<IStateAggregatorElement> list) {
			if (controllers.Count > 0) {
				Clear();
			}
			controllers.AddRange(list);
			foreach (var controller in controllers) {
				controller.OnRefresh += OnRefresh;
			}
		}
		public void Clear() {
			if (controllers != null) {
				foreach (var controller in controllers) {
					controller.PassiveRefresh(false);
					controller.OnRefresh -= OnRefresh;
				}
			}
			controllers.Clear();
		}

		/// <summary>
		/// With RefreshOnTick set, several refresh events before the next Tick collapse into one
		/// recount.
		/// </summary>
		private void OnRefresh() {
			if (RefreshOnTick) {
				needRefresh = true;
				return;
			}
			Refresh();
		}

		public void Tick() {
			if (needRefresh) {
				needRefresh = false;
				Refresh();
			}
		}

		/// <summary>
		/// Example: two controllers, one hovered, gives newIsHover true. Only a change from the
		/// stored value restyles all controllers and raises OnRefreshEvent. PassiveRefresh does not
		/// raise OnRefresh, so this restyle does not feed back into another recount.
		/// </summary>
		private void Refresh() {
			bool newIsHover = false;
			foreach (var controller in controllers) {
				if (controller.isHover) {
					newIsHover = true;
				}
			}

			if (isHover != newIsHover) {
				foreach (var controller in controllers) {
					controller.PassiveRefresh(newIsHover);
				}

				OnRefreshEvent?.Invoke(newIsHover);
				isHover = newIsHover;
			}
		}
	}
}
