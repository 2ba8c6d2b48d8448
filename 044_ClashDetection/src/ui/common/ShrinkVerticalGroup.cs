/*
 * Stacks a container's children downward and gives its spare height, in equal parts, to the
 * children that carry a Shrinker, on top of each one's minimal size. Initialize sorts the children
 * once into shrinkers and fixed-size items. Resolution, language and UI-scale changes, and a
 * delayed first request from Start, only set a flag. Update then runs Rearange on the next frame
 * the container is visible. In the editor, OnValidate re-sorts the children and requests a layout
 * without playing.
 */
namespace ui.common
{
	using iGUI;
	using System.Collections;
	using System.Collections.Generic;
	using UnityEngine;

	[ExecuteInEditMode]
	[RequireComponent(typeof(iGUIContainer))]
	public sealed class ShrinkVerticalGroup : MonoBehaviour
	{
		private iGUIContainer Holder;
		private List<Shrinker> shrinkers = new List<Shrinker>();
		private List<iGUIElement> nonShrinkers = new List<iGUIElement>();
		/// <summary>
		/// Every request sets this and Rearange clears it, so several requests in one frame cost
		/// one layout, and requests made while the container is hidden wait until it shows.
		/// </summary>
		private bool doesNeedToRearange;

		private void Awake()
		{
			Holder = GetComponent<iGUIContainer>();
			Holder.layout = iGUI.iGUILayout.LDown;
		}

		private IEnumerator Start()
		{
			Initialize();

			yield return new WaitForSecondsRealtime(0.5f);

			FireRequestToRearange();
		}

		private void Initialize()
		{
			shrinkers.Clear();
			nonShrinkers.Clear();

			// The split is a snapshot: children added later stay unsorted until Initialize runs
			// again.
			foreach (iGUIElement item in Holder.items)
			{
				Shrinker s = item.GetComponent<Shrinker>();

				if (s != null)
				{
					shrinkers.Add(s);
				}
				else
				{
					nonShrinkers.Add(item);
				}
			}
		}

		private void OnEnable()
		{
			if (!Application.isEditor || Application.isPlaying)
			{
				Events.Subscribe<ResolutionChange>(HandlerResolutionWasChanged);
				Localization.LocalizationImpl.Instance.OnLanguageWasChanged += FireRequestToRearange;

				RetinaSupport.OnUiDPIScaleWasChanged += FireRequestToRearange;
			}
		}

		private void OnDisable()
		{
			if (!Application.isEditor || Application.isPlaying)
			{
				Events.Unsubscribe<ResolutionChange>(HandlerResolutionWasChanged);

				if (Localization.LocalizationImpl.Instance != null)
				{
					Localization.LocalizationImpl.Instance.OnLanguageWasChanged -= FireRequestToRearange;
				}

				RetinaSupport.OnUiDPIScaleWasChanged -= FireRequestToRearange;
			}
		}

		private void HandlerResolutionWasChanged(ResolutionChange e)
		{
			FireRequestToRearange();
		}

		private void FireRequestToRearange()
		{
			doesNeedToRearange = true;
		}

		private void Update()
		{
			if (!iGUIHelper.IsVisible(Holder))
			{
				return;
			}

			if (doesNeedToRearange)
			{
				Rearange();
				doesNeedToRearange = false;
			}
		}

		[ContextMenu("Rearange")]
		private void Rearange()
		{
			if (!Application.isEditor || Application.isPlaying)
			{
				Holder.refreshRect();
			}

			if (shrinkers == null || shrinkers.Count == 0)
			{
				return;
			}

			float requiredSize = 0f;

			foreach (Shrinker shrinker in shrinkers)
			{
				requiredSize += shrinker.minimalSize.y;
			}

			float nonShrinkersSize = 0f;

			foreach (iGUIElement item in nonShrinkers)
			{
				nonShrinkersSize += item.positionAndSize.height;
			}

			requiredSize += nonShrinkersSize;

			// Example: container height 500, padding 10 and 10, shrinker minimums 100 and 80,
			// fixed items 120: required is 300, deltaHeight 180 and toAdd 90, so the shrinkers
			// become 190 and 170 tall. With no spare height they stay at their minimal size.
			float deltaHeight = Holder.rect.height - Holder.padding.top - Holder.padding.bottom - requiredSize;

			float toAdd = deltaHeight > 0f ? (deltaHeight / shrinkers.Count) : 0f;

			foreach (Shrinker shrinker in shrinkers)
			{
				Vector2 newSize = shrinker.minimalSize;
				newSize.y += toAdd;

				shrinker.Resize(newSize);
			}

			if (!Application.isEditor || Application.isPlaying)
			{
				Holder.refreshRect();
			}
		}
	
		private void OnValidate()
		{
			if (Holder == null)
			{
				Awake();
			}

			Initialize();

			if (!Application.isPlaying)
			{
				FireRequestToRearange();
			}
		}
	}
}
