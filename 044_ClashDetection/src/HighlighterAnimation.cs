/*
 * Flashes a sibling IHighlighter on and off while enabled. Setting Active to true sets the
 * remaining time to duration and the interval to 1/frameRate (4 gives 0.25 s). Update toggles the
 * highlight at each interval and, once the time runs out, disables itself and restores the
 * highlight. When loop is set, the time never runs out.
 */
using aux;
using iGUI;
using UnityEngine;

[RequireComponent(typeof(IHighlighter))]
public class HighlighterAnimation : MonoBehaviour
{
	IHighlighter highlighter;
	public float duration = 5.0f;
	public float frameRate = 4.0f;

	public bool Active
	{
		get { return enabled; }
		set
		{
			if (enabled == value) return;

			if (value)
			{
				totalTime = duration;
				flashTime = 1.0f / frameRate;
			}
			else
			{
				highlighter.Restore();
			}

			enabled = value;
		}
	}

	public bool loop;

	float flashTime;
	float totalTime;

	void Awake()
	{
		highlighter = GetComponent<IHighlighter>();
		enabled = false;
	}

	void Update()
	{
		if (flashTime < 0f)
		{
			if (highlighter.Hightlighted)
				highlighter.Restore();
			else
				highlighter.HighLight();

			flashTime = 1.0f / frameRate;
		}

		Active = totalTime > 0f;

		flashTime -= Time.deltaTime;

		if (!loop)
			totalTime -= Time.deltaTime;
	}
}
