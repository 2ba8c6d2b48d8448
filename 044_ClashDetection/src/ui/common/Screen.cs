/*
 * Slides a screen's holder between its resting position and a point just past one screen edge,
 * using the Animatable tween with updateHolderPosition as the per-step callback. Minimized maps
 * onto OriginalState. The start and finish of each animation fire the ViewWill and ViewDid hooks,
 * and an input blocker is held in between. expandedPosition is captured once in Start, while
 * minimizedPosition is recomputed whenever AnimationType changes.
 */
using UnityEngine;
using application.logic;
using System.Collections.Generic;
using System;
using aux;
using System.Linq;
using System.Collections;
using iGUI;
using ui.common;

namespace ui.common
{
	public class Screen : Animatable
	{
		private IDisposable inputBlocker;

		#region Classes

		public enum AnimationEnum
		{
			None,
			Up,
			Down,
			Left,
			Right
		}
		#endregion

		protected event Action<AnimationEnum, AnimationEnum> AnimationTypeChanged;

		#region Methods
		protected virtual System.Collections.IEnumerator MinimizeWithDelay(float delay)
		{
			yield return new WaitForSeconds(delay);
			// AnimationType is switched to None around the assignment so that Animate takes its
			// no-tween branch, then restored. Each switch recomputes minimizedPosition through
			// AnimationTypeChanged.
			AnimationEnum animationType = AnimationType;
			AnimationType = AnimationEnum.None;
			Minimized = true;
			AnimationType = animationType;
		}

		protected override void Awake()
		{
			base.Awake();
			onUpdateName = "updateHolderPosition";
			AnimationStarted += (bool minimized) => 
			{
				if (minimized)
				{
					ViewWillDisappear();
				}
				else
				{
					ViewWillAppear();
				}

				// Only one blocker is held, even when a new animation starts before the previous
				// one has finished.
				if (inputBlocker == null)
				{
					inputBlocker = UIHelperShared.RequestInputBlocker();
				}
			};
			AnimationFinished += (bool minimized) => 
			{
				if (minimized)
				{
					ViewDidDisappear();
				}
				else
				{
					ViewDidAppear();
				}

				inputBlocker?.Dispose();
				inputBlocker = null;
			};
			OriginalStateChanged += (bool minimized) => 
			{
				if (minimized)
				{
					ResetView();
				}
			};
		}

		protected virtual void Start()
		{
			AnimationTypeChanged += (AnimationEnum from, AnimationEnum to) =>
			{
				minimizedPosition = MinimizedPosition;
			};
			// Wherever the holder sits at Start is taken as the expanded position.
			expandedPosition = Holder.positionAndSize.position;
			minimizedPosition = MinimizedPosition;
		}

		protected virtual void ViewWillAppear()
		{
		}

		protected virtual void ViewDidAppear()
		{
		}

		protected virtual void ViewWillDisappear()
		{
		}

		protected virtual void ViewDidDisappear()
		{
		}

		protected virtual void ResetView()
		{
		}

		protected Vector2 FromPosition
		{
			get
			{
				// When Minimized is true, the tween runs from expandedPosition to
				// minimizedPosition; otherwise it runs the other way.
				return Minimized ? expandedPosition : minimizedPosition;
			}
		}

		protected Vector2 TargetPosition
		{
			get
			{
				return !Minimized ? expandedPosition : minimizedPosition;
			}
		}

		protected override object From
		{
			get
			{
				return FromPosition;
			}
		}

		protected override object Target
		{
			get
			{
				return TargetPosition;
			}
		}

		protected override void SetFrom()
		{
			Holder.setPosition(FromPosition);
			// Stores the holder's offset from its base rect so that updateHolderPosition applies
			// only the change at each step.
			previousPosition = Holder.rect.position - Holder.baseRect.position;
		}

		protected override void SetTarget()
		{
			Holder.setPosition(TargetPosition);
		}

		protected Vector2 MinimizedPosition
		{
			get
			{
				switch (AnimationType)
				{
					case AnimationEnum.Up:
						// Example: a 300 by 200 holder at (50,40) minimizes Up to (50,-200), just
						// above the top edge.
						return new Vector2(Holder.rect.x, -Holder.rect.height);
					
					case AnimationEnum.Down:
						return new Vector2(Holder.rect.x, UnityHelpersShared.ui3ScreenHeight);
					
					case AnimationEnum.Left:
						return new Vector2( -Holder.rect.width, Holder.rect.y);
						
					case AnimationEnum.Right:
						return new Vector2(UnityHelpersShared.ui3ScreenWidth, Holder.rect.y);
					
					default:
						// With no animation, the minimized position is wherever the holder
						// currently is.
						return Holder.rect.position;
				}
			}
		}

		protected AnimationEnum AnimationType
		{
			get
			{
				return _animationType;
			}

			set
			{
				if (_animationType == value)
				{
					return;
				}
				AnimationEnum tempValue = _animationType;
				_animationType = value;
				AnimationTypeChanged?.Invoke(tempValue, _animationType);
			}
		}

		protected override void Animate()
		{
			if (AnimationType == AnimationEnum.None)
			{
				AnimationStart();
				AnimationEnd();
			}
			else
			{
				base.Animate();
			}
		}
		
		public void updateHolderPosition(Vector2 position)
		{
			// The tween value becomes a delta from the last recorded offset, and the offset is
			// then read again.
			Holder.updatePositionDiff(position - previousPosition, false);
			previousPosition = Holder.rect.position - Holder.baseRect.position;
		}



		protected override void ProcessStateChanging(ScreensEnum from, ScreensEnum to)
		{
		}
		#endregion

		[SerializeField]
		private AnimationEnum _animationType = AnimationEnum.None;
		#region Constructors

		public Screen()
			: base()
		{
		}
		private Vector2 previousPosition;
		#endregion

		#region New interface
		public void Show(AnimationEnum animationType)
		{
			AnimationType = animationType;
			Show();
		}

		public virtual void Show()
		{
			// Cancels a pending MinimizeWithDelay so that it cannot hide the screen after this
			// show.
			StopAllCoroutines();
			Minimized = false;
		}

		public virtual bool Minimized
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

		protected Vector2 expandedPosition;
		protected Vector2 minimizedPosition;

	}
		#endregion
}
