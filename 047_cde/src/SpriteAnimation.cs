/*
 * Cycles an Image through a sprite list at a set frame rate while animating, and shows a fixed
 * idle sprite otherwise. Start and Stop flip the animating flag, and Update advances frames using
 * scaled game time.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class SpriteAnimation : MonoBehaviour
{
	[SerializeField]
	private int fps = 24;

	[SerializeField]
	private Image image;

	[SerializeField]
	private Sprite spriteWhenNotAnimating;

	[SerializeField]
	private List<Sprite> animationList;

	[SerializeField]
	private bool autoStartAnimation;

	[NonSerialized]
	private bool animating;

	[NonSerialized]
	private float lastImageSetTime;

	[NonSerialized]
	private int currentIndex = -1;

	[Header("editor tools")]
	[SerializeField]
	private bool startAnimationEditor;

	[SerializeField]
	private bool stopAnimationEditor;

	private void Awake()
	{
		if (animationList.Count == 0)
		{
			Debug.LogError("empty animations list");
		}
		if (autoStartAnimation)
		{
			StartAnimation();
		}
	}

	public void ToggleAnimation(bool active)
	{
		if (active)
		{
			StartAnimation();
		}
		else
		{
			StopAnimation();
		}
	}

	public bool IsAnimating()
	{
		return animating;
	}

	public void StartAnimation()
	{
		if (!animating)
		{
			animating = true;
			// Resetting to -1 makes the immediate SetNextImage call show the first sprite, so each
			// start begins at frame 0.
			currentIndex = -1;
			SetNextImage();
		}
	}

	public void StopAnimation()
	{
		if (animating)
		{
			animating = false;
			image.sprite = spriteWhenNotAnimating;
		}
	}

	public void SetSpriteWhenNotAnimating(Sprite sprite)
	{
		spriteWhenNotAnimating = sprite;
		if (!animating)
		{
			image.sprite = spriteWhenNotAnimating;
		}
	}

	private void Update()
	{
		UpdateEditorTools();
		// At fps 24 a frame lasts about 0.042 s; at most one frame advances per Update, so a lower
		// render rate slows the animation.
		if (animating && Time.time - lastImageSetTime > 1f / (float)fps)
		{
			SetNextImage();
		}
	}

	private void SetNextImage()
	{
		// An empty list leaves the current sprite untouched; Awake has already logged an error for
		// that case.
		if (animationList.Count != 0)
		{
			lastImageSetTime = Time.time;
			currentIndex++;
			if (currentIndex < 0 || currentIndex > animationList.Count - 1)
			{
				currentIndex = 0;
			}
			image.sprite = animationList[currentIndex];
		}
	}

	private void UpdateEditorTools()
	{
	}
}
