/*
 * Wraps a RegexZHypertext, passing its text, color, font and size straight through, and turns
 * clicks on web links and file links in the text into events. Web links go through
 * UIHelperShared.AddHttpToHyperlinks before OnUrlClicked fires, while file links reach
 * OnFileClicked unchanged.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

public class UrlTextComponent : MonoBehaviour
{
	private const string urlRegex = "(?<hyperLink>\\b((http|https)://|www\\.)[^ |^\\n]+\\b)";

	private const string fileRegex = "(?<hyperLink>\\b((file)://)[^ |^\\n]+\\b)";

	private const string fileInDoubleQuatesRegex = "\"file://.*?\"";

	[SerializeField]
	private RegexZHypertext hyperText;

	public string text
	{
		get
		{
			return hyperText.text;
		}
		set
		{
			hyperText.text = value;
		}
	}

	public Color color
	{
		get
		{
			return hyperText.color;
		}
		set
		{
			hyperText.color = value;
		}
	}

	public Font font
	{
		get
		{
			return hyperText.font;
		}
		set
		{
			hyperText.font = value;
		}
	}

	public int fontSize
	{
		get
		{
			return hyperText.fontSize;
		}
		set
		{
			hyperText.fontSize = value;
		}
	}

	public Text textComponent => hyperText;

	public event Action<string> OnUrlClicked;

	public event Action<string> OnFileClicked;

	public event Action OnClicked;

	private void Awake()
	{
		// The patterns are registered once here; a quoted file link also matches the bare file
		// pattern, so both patterns yield a region over it.
		hyperText.OnClick("(?<hyperLink>\\b((http|https)://|www\\.)[^ |^\\n]+\\b)", Color.blue, UrlClickHandler);
		hyperText.OnClick("\"file://.*?\"", Color.blue, FileClickHandler);
		hyperText.OnClick("(?<hyperLink>\\b((file)://)[^ |^\\n]+\\b)", Color.blue, FileClickHandler);
		// OnClicked is raised for any click reported by onClicked, apart from the link-specific
		// events.
		hyperText.onClicked.AddListener(delegate
		{
			this.OnClicked?.Invoke();
		});
	}

	private void UrlClickHandler(string url)
	{
		url = UIHelperShared.AddHttpToHyperlinks(url);
		this.OnUrlClicked?.Invoke(url);
	}

	private void FileClickHandler(string fileName)
	{
		this.OnFileClicked?.Invoke(fileName);
	}
}
