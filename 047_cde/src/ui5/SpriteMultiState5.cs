/*
 * Shows the sprite whose index matches the current state on the required Image.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace ui5
{
	[RequireComponent(typeof(Image))]
	public sealed class SpriteMultiState5 : MultiState5
	{
		private Image image;

		[SerializeField] private List<Sprite> sprites;

		protected override void Awake()
		{
			base.Awake();
			image = GetComponent<Image>();
		}

		protected override void OnValidate()
		{
			base.OnValidate();
			if (image == null)
			{
				image = GetComponent<Image>();
			}

			// Refreshes again after the base call, because the base's RefreshView returns early
			// while image is still unset.
			RefreshView();
		}
		
		protected override void RefreshView()
		{
			if (image == null)
			{
				return;
			}
			// A state outside the list keeps the current sprite; with three sprites, state 3
			// changes nothing.
			if (State >= 0 && State < sprites.Count)
			{
				image.sprite = sprites[State];
			}
		}
	}
}
