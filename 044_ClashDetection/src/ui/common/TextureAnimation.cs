/*
 * Flips an Element's normal background through a texture list at a fixed frame rate while it is
 * playing, visible and active.
 */
namespace ui.common
{
	using System;
	using System.ComponentModel;
	using UnityEngine;

	[RequireComponent(typeof(Element))]
	public class TextureAnimation : MonoBehaviour
	{
		[SerializeField]
		protected Texture2D[] textures = null;
		[SerializeField]
		protected float framesPerSecond = 24;
		[SerializeField]
		protected int currentIndex = 0;
		[SerializeField]
		protected bool autoStart = false;

		private Element holder = null;

		[DefaultValue(false)]
		public bool Active { get; private set; }

		public void Play()
		{
			currentIndex = 0;
			Active = true;
		}

		public void Stop()
		{
			Active = false;
			currentIndex = 0;
		}

		protected virtual void Awake()
		{
			holder = GetComponent<Element>();
		}

		protected virtual void Start()
		{
			if (autoStart)
			{
				Play();
			}
		}

		protected virtual void Update()
		{
			if (!Active || !iGUIHelper.IsVisible(holder) || !holder.Active)
			{
				return;
			}

			// The frame comes from the global Time.time, not from when Play was called, so Play
			// starts on whatever frame the clock points to, and instances with equal rate and
			// texture count stay in step.
			int index = Index;

			// Textures are written only when the frame number changes, not on every Update.
			if (currentIndex != index)
			{
				currentIndex = index;
				setTexture(currentIndex);
			}
		}

		private void setTexture(int index)
		{
			if (index < textures.Length)
			{
				holder.Style.normal.background = textures[index];
			}
		}

		protected virtual int Index
		{
			get
			{
				// Example: 5 textures at 24 fps after 0.5 s repeats 12 over 5, giving 2. The value
				// is floored, so every frame, the first and the last too, gets a whole step.
				int index = Mathf.FloorToInt(
					Mathf.Repeat(
						Time.time * framesPerSecond,
						textures.Length
					)
				);

				return index;
			}
		}
	}
}
