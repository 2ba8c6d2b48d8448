/*
 * Spreads a container's spare horizontal width evenly over the children that carry a Shrinker, and
 * leaves the other children at their own width. CatalogizeItems sorts the children into the two
 * lists. Resolution, login, logout, language and DPI changes only set a flag. Update then does the
 * actual rearrange on the next frame in which the holder is visible.
 */
using UnityEngine;
using System.Collections.Generic;
using iGUI;
using System.Collections;
using amazon.lib;
using Localization;

namespace ui.common
{
	[ExecuteInEditMode]
	[RequireComponent(typeof(iGUIContainer))]
	public sealed class ShrinkHorizontalGroup : MonoBehaviour
	{
		private iGUIContainer Holder;

		List<Shrinker> shrinkers = new List<Shrinker>();
		List<iGUIElement> nonShrinkers = new List<iGUIElement>();

		void Awake()
		{
			Holder = GetComponent<iGUIContainer>();
			Holder.layout = (iGUILayout)4;
		}

		IEnumerator Start()
		{
			// Waits half a second of real time, unaffected by timeScale, before cataloguing the
			// children.
			yield return new WaitForSecondsRealtime(0.5f);
			CatalogizeItems();
			if (WorkingWidth > 0f)
			{
				FireRequestToRearange();
			}
		}


		public void CatalogizeItems()
		{
			shrinkers.Clear();
			nonShrinkers.Clear();
			// Disabled items are left out of both lists, and the lists change only when this
			// method runs again.
			foreach (var item in Holder.items)
			{
				if (!item.enabled)
				{
					continue;
				}

				var shrinker = item.GetComponent<Shrinker>();
				if (shrinker != null)
				{
					shrinkers.Add(shrinker);
				}
				else
				{
					nonShrinkers.Add(item);
				}
			}
		}

		void OnEnable()
		{
			// Subscriptions are made in players and in play mode, not while a scene is being
			// edited.
			if (!Application.isEditor || Application.isPlaying)
			{
				Events.Subscribe<ResolutionChange>(HandlerResolutionWasChanged);
				RevisionControl.OnCurrentUserLogin += HandlerTicketWasChanged;
				RevisionControl.OnCurrentUserLogout += HandlerTicketWasChanged;

				LocalizationImpl.Instance.OnLanguageWasChanged += FireRequestToRearange;
				RetinaSupport.OnUiDPIScaleWasChanged += FireRequestToRearange;
			}
		}

		void OnDisable()
		{
			if (!Application.isEditor || Application.isPlaying)
			{
				Events.Unsubscribe<ResolutionChange>(HandlerResolutionWasChanged);
				RevisionControl.OnCurrentUserLogin -= HandlerTicketWasChanged;
				RevisionControl.OnCurrentUserLogout -= HandlerTicketWasChanged;

				if(LocalizationImpl.Instance != null)
				{
					LocalizationImpl.Instance.OnLanguageWasChanged -= FireRequestToRearange;
				}
				RetinaSupport.OnUiDPIScaleWasChanged -= FireRequestToRearange;
			}
		}

		void HandlerResolutionWasChanged(ResolutionChange e)
		{
			FireRequestToRearange();
		}

		void HandlerTicketWasChanged(bool errorHappened)
		{
			HandlerTicketWasChanged();
		}

		void HandlerTicketWasChanged()
		{
			FireRequestToRearange();
		}

		public void FireRequestToRearange()
		{
			doesNeedToRearange = true;
		}

		private bool doesNeedToRearange = false;

		void Update()
		{
			if (!Holder.IsVisible())
			{
				return;
			}
			
			if(doesNeedToRearange)
			{
				Rearange();
				doesNeedToRearange = false;
			}

			// A negative working width requests a rearrange again on every visible frame until the
			// width becomes usable.
			if (WorkingWidth < 0f)
			{
				FireRequestToRearange();
			}
		}

		float WorkingWidth
		{
			get
			{
				return Holder.rect.width - Holder.padding.left - Holder.padding.right;
			}
		}
			 


		[ContextMenu("Rearange")]
		void Rearange()
		{
			if (!Application.isEditor || Application.isPlaying)
			{
				Holder.refreshRect();
			}
			if (shrinkers == null
			    || shrinkers.Count == 0
			)
			{
				return;
			}

			float minWidth = 0;
			foreach (var item in shrinkers)
			{
				minWidth += item.minimalSize.x;
			}

			float nonShrinkersWidth = 0;
			foreach (var item in nonShrinkers)
			{
				nonShrinkersWidth += item.positionAndSize.width;
			}

			float totalSize = minWidth + nonShrinkersWidth;
			float widthDiff = WorkingWidth - totalSize;
			// Example: with working width 500, shrinker minimums 100 and 80, and other children
			// totalling 120, the spare 200 gives each shrinker 100 more, making them 200 and 180.
			// With no spare width, each shrinker gets its minimum.
			float widthDelta = widthDiff > 0 ? widthDiff / shrinkers.Count : 0;
			foreach (var item in shrinkers)
			{
				var size = item.minimalSize;
				size.x += widthDelta;
				item.Resize(size);
			}

			if (!Application.isEditor || Application.isPlaying)
			{
				Holder.refreshRect();
			}
		}

		void OnValidate()
		{
			// In the editor, OnValidate can run before Awake, so the holder is fetched and the
			// children are catalogued here.
			if (Holder == null)
			{
				Awake();
				CatalogizeItems();
			}
			if (!Application.isPlaying)
			{
				FireRequestToRearange();
			}
		}
	}
}
