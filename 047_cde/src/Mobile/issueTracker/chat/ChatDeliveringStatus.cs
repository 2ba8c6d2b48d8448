/*
 * Drains a fill image from full down to 0.13 over ten seconds as a delivering indicator. Each
 * OnEnable restarts the coroutine from full, and OnDisable stops it.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

namespace Mobile.issueTracker.chat
{
	public class ChatDeliveringStatus : MonoBehaviour
	{
		private const float duration = 10f;
		private const float startAnimationFrom = 0.13f;

		[SerializeField] private Image fill;

		private Coroutine processCrt;

		private void OnEnable()
		{
			StartAnimation();
		}

		private void OnDisable()
		{
			StopAnimation();
		}

		private void StartAnimation()
		{
			StopAnimation();
			processCrt = StartCoroutine(AnimationCrt());
		}

		private void StopAnimation()
		{
			if (processCrt != null)
			{
				StopCoroutine(processCrt);
			}
		}

		private IEnumerator AnimationCrt()
		{
			float time = 0f;
			float fromValue = 1f;
			float toValue = startAnimationFrom;

			SetFillAmount(fromValue);
			while (time < duration)
			{
				// Progress is elapsed time over duration, e.g. at 5 s the fill is Lerp(1, 0.13,
				// 0.5) = 0.565.
				SetFillAmount(Mathf.Lerp(fromValue, toValue, time / duration));
				yield return null;
				time += Time.deltaTime;
			}

			// The loop can end short of the target between frames, so the final value is set
			// explicitly.
			SetFillAmount(toValue);
			processCrt = null;
		}

		private void SetFillAmount(float perc)
		{
			fill.fillAmount = perc;
		}
	}

}
