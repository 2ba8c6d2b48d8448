/*
 * Animates a height between a collapsed and an expanded value through Animatable, with the
 * collapsed flag serving as Animatable's OriginalState.
 */
namespace ui.screens.gallery
{
	using System;
	using UnityEngine;
	using iGUI;
	using application.logic;
	using ui.common;

	public abstract class Expandable : Animatable
	{
		protected override bool HideInOriginalState => false;

		/// <summary>
		/// Not serialized, so every instance starts collapsed.
		/// </summary>
		[NonSerialized]
		private bool _collapsed = true;
		protected override bool _originalState
		{
			get
			{
				return _collapsed;
			}
			set
			{
				_collapsed = value;
			}
		}

		public bool Collapsed
		{
			get
			{
				return OriginalState;
			}
			set
			{
				OriginalState = value;
			}
		}

		private float collapsedHeight = 48;

		private float expandedHeight = 48;
		/// <summary>
		/// The target height is stored before Collapsed changes, so any animation started by that
		/// change uses the new value.
		/// </summary>
		public virtual void Expand(float height)
		{
			expandedHeight = height;
			Collapsed = false;
		}

		/// <summary>
		/// From and Target swap on Collapsed. When collapsing, From is expandedHeight and Target is
		/// collapsedHeight.
		/// </summary>
		protected float FromHeight => Collapsed ? expandedHeight : collapsedHeight;

		protected float TargetHeight => !Collapsed ? expandedHeight : collapsedHeight;

		protected override object From => FromHeight;

		protected override object Target => TargetHeight;

		protected override void ProcessStateChanging(ScreensEnum from, ScreensEnum to)
		{
			if (to != ScreensEnum.MODAL_BOX)
			{

			}
		}
	}
}
