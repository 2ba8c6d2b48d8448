/*
 * Cycles a label through zero to three dots, advancing one step each time a countdown of duration
 * seconds runs out.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Mobile.ui
{
	public sealed class EllipsesAnimation : UIBehaviour
	{
		[SerializeField] private float duration = 0.5f;

		[Space]
		[SerializeField] private Text ellipsesLabel;

		private float _currentTime;
		private int _ellipsesCount;

		protected override void Start()
		{
			_currentTime = duration;
		}

		private void Update()
		{
			_currentTime -= Time.deltaTime;

			if (_currentTime < 0)
			{
				_currentTime = duration;
				Animate();
			}
		}

		private void Animate()
		{
			// The count goes 1, 2, 3 and then wraps to 0, which Repaint shows as an empty label.
			if (++_ellipsesCount > 3)
			{
				_ellipsesCount = 0;
			}

			Repaint();
		}

		private void Repaint()
		{
			ellipsesLabel.text = _ellipsesCount > 0 ? new string('.', _ellipsesCount) : string.Empty;
		}
	}

}
