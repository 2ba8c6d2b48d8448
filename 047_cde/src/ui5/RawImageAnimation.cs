/*
 * Plays a flipbook of textures on a RawImage. The Animatable5 base tweens an index from 0 to the
 * last texture in a linear loop, and setTexture shows the texture at each index. The image is
 * visible only while IsActive, and with autoStart, playback follows enabling and disabling.
 */
using UnityEngine;
using UnityEngine.UI;

namespace ui5
{
	[RequireComponent(typeof(RawImage))]
	public sealed class RawImageAnimation : Animatable5
	{
		[SerializeField, Header("Common")] private RawImage holder;

		[SerializeField, Header("Textures data")] private bool autoStart;
		[SerializeField] private Texture2D[] textures;

		protected override void Awake()
		{
			base.Awake();
			if (holder == null)
			{
				holder = GetComponent<RawImage>();
			}

			// The update callback is passed by name, so renaming setTexture must keep this string
			// in step.
			onUpdateName = nameof(setTexture);
			easeType = iTween.EaseType.linear;
			loopType = iTween.LoopType.loop;
		}

		private void Start()
		{
			Repaint();
		}

		private void OnEnable()
		{
			if (autoStart)
			{
				Play();
			}
		}

		private void OnDisable()
		{
			if (autoStart)
			{
				Stop();
			}
		}

		public override bool IsActive
		{
			get => base.IsActive;
			set
			{
				if (IsActive == value)
				{
					return;
				}
				base.IsActive = value;
				Repaint();
			}
		}

		public void Play()
		{
			IsActive = true;
		}

		public void Stop()
		{
			IsActive = false;
		}

		private int FromIndex => 0;
		/// <summary>
		/// With 4 textures the tween runs from 0 to 3.
		/// </summary>
		private int TargetIndex => textures.Length - 1;

		protected override object From => FromIndex;
		protected override object Target => TargetIndex;

		protected override void SetFrom()
		{
		}

		protected override void SetTarget()
		{
		}

		private void setTexture(int index)
		{
			// An index past the end of the array is ignored.
			if (index < textures.Length)
			{
				holder.texture = textures[index];
			}
		}

		private void Repaint()
		{
			holder.enabled = IsActive;
		}
	}
}
