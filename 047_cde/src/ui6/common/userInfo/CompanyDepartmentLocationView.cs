/*
 * Shows up to three captions in a row with a delimiter between each visible pair, and splits the
 * row width so short captions keep their measured width while longer ones share what remains.
 * Awake builds the caption and delimiter arrays and starts a coroutine that holds layout back
 * until the container has a nonzero width. Refresh hides everything, fills captions left to right
 * while skipping empty strings, and then lays them out. IsEmpty stays true until some caption is
 * shown.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using ui6.common;
using UnityEngine;
using UnityEngine.Pool;
using UnityEngine.UI;

namespace ui6.common.userInfo
{
	public class CompanyDepartmentLocationView : MonoBehaviour
	{
		public bool IsEmpty { get; private set; }

		private void Awake()
		{
			container = transform as RectTransform;
			Initialize();
			// The coroutine runs on DummyCoroutineHolder, so it belongs to that object rather than
			// this one.
			DummyCoroutineHolder.Instance.StartCoroutine(WaitForLayoutInited());
		}
		#region Initialize

		private void Initialize()
		{
			// A non-null captions array means setup is done; Refresh calls this too in case Awake
			// has not run yet.
			if (captions != null) { return; }
			captions = new CaptionElement[]
			{
				this.firstText,
				this.secondText,
				this.thirdText
			};
			delimiters = new GameObject[]
			{
				firstDelimeter.gameObject,
				secondDelimeter.gameObject
			};
			// The first delimiter's minWidth stands in for both delimiters.
			delimiterWidth = firstDelimeter.minWidth;
		}
		#endregion
		#region Public

		public void Refresh(string company, string department, string location)
		{
			Initialize();
			Clear();
			AddCaption(company);
			AddCaption(department);
			AddCaption(location);
			RefreshLayout();
		}
		public void Clear()
		{
			foreach (var item in captions)
			{
				item.SetActive(false);
			}
			foreach (var item in delimiters)
			{
				item.SetActive(false);
			}
			IsEmpty = true;
		}
		#endregion
		private void AddCaption(string text)
		{
			// Empty values are skipped, so captions pack to the left: Refresh(null, "test", null)
			// fills only the first slot and shows no delimiter.
			if (string.IsNullOrEmpty(text)) { return; }
			for (int i = 0; i < captions.Length; ++i)
			{
				var capt = captions[i];
				if (!capt.IsActive)
				{
					if (i > 0)
					{
						// Delimiter i-1 sits before caption i, so the second caption turns on the
						// first delimiter.
						delimiters[i - 1].SetActive(true);
					}
					capt.SetText(text);
					capt.SetActive(true);
					IsEmpty = false;
					return;
				}
			}
		}

		[ContextMenu("Action/Refresh layout")]
		private void RefreshLayout()
		{
			// Before the container has a width, the call is skipped; the coroutine calls again
			// once it has one.
			if (!layoutInited) { return; }

			int count = captions.Count(c => c.IsActive);
			if (count == 0) { return; }

			// Example: row 300, delimiter 10, preferred widths 40, 200, 200 give width 280 and
			// average 93.3; 40 keeps its width, leaving 240 over 2 = 120, then each 200 gets 120,
			// so 40 + 120 + 120 = 280.
			float width = ((RectTransform)transform).rect.width - delimiterWidth * (count - 1);
			float average = width / count;

			using (CollectionPool<List<CaptionElement>, CaptionElement>.Get(out var sortedList))
			{
				sortedList.AddRange(captions.Where(c => c.IsActive));
				sortedList.Sort((a, b) => (a.PreferredWidth.CompareTo(b.PreferredWidth)));
				for (int i = 0; i < sortedList.Count; ++i)
				{
					var item = sortedList[i];
					if (!item.IsActive) { continue; }

					if (item.PreferredWidth < average)
					{
						width -= item.PreferredWidth;
						item.RefreshLayoutWithWidth(item.PreferredWidth);
						// Only active captions are in the list, so count - 1 - i is the number of
						// captions still to place. When it reaches 0, the average is left as it was.
						var restCount = count - 1 - i;
						if (restCount > 0)
						{
							average = width / restCount;
						}
					}
					else
					{
						width -= average;
						item.RefreshLayoutWithWidth(average);
					}
				}
			}
		}
		#region LayoutWaiter

		/// <summary>
		/// The coroutine's first step sets this false as soon as Awake starts it, so layout waits
		/// for a measured width.
		/// </summary>
		private bool layoutInited = true;

		private IEnumerator WaitForLayoutInited()
		{
			layoutInited = false;
			// Checked once per frame until the container has been laid out.
			while (container.rect.width == 0)
			{
				yield return null;
			}
			layoutInited = true;
			RefreshLayout();
		}
		#endregion
		#region Test

		[ContextMenu("Test/One caption")]
		private void TestOneCaption()
		{
			Refresh(null, "test", null);
		}


		[ContextMenu("Test/Two captions")]
		private void TestTwoCaption()
		{
			Refresh(null, "test", "another test");
		}

		[ContextMenu("Test/Three caption")]
		private void TestThreeCaption()
		{
			Refresh("company", "dep", "location");
		}

		[ContextMenu("Test/Long caption")]
		private void TestLongCaption()
		{
			Refresh("company-HSGKJFdkjghkdjhglkdfglkdfghklHSGKJFdkjghkdjhglkdfglkHghkdjhglkdfglkdfghklfdfghklff", "department-HSGKJFdkjghkdjhglkdfglkdfghklHSGKJFdkjghkdjhglkdfglkHghkdjhglkdfglkdfghklfdfghklff",
				"location-HSGKJFdkjghkdjhglkdfglkdfghklHSGKJFdkjghkdjhglkdfglkHghkdjhglkdfglkdfghklfdfghklff");
		}

		[ContextMenu("Test/One long caption, two normal")]
		private void TestOneLongTwoNormalCaptions()
		{
			Refresh("company-HSGKJFdkjghkdjhglkdfglkdfghklHSGKJFdkjghkdjhglkdfglkHghkdjhglkdfglkdfghklfdfghklff",
				"aaaaaa", "aa");
		}
		#endregion

		[Serializable]
		private class CaptionElement
		{
			[SerializeField]
			private LayoutElement layoutElement;
			[SerializeField]
			private Text text;

			public bool IsActive { get => text.gameObject.activeSelf; }
			public float PreferredWidth { get; private set; }

			public void SetText(string caption)
			{
				// The width is measured for the new caption before the text is assigned.
				PreferredWidth = HelperV5.CalculateCaptionWidth(text, caption);
				text.text = caption;
			}

			public void RefreshLayoutWithWidth(float width)
			{
				// Minimum and preferred widths are set equal and flexible width to 0, so the
				// layout group neither stretches nor shrinks the caption.
				layoutElement.minWidth = width;
				layoutElement.preferredWidth = width;
				layoutElement.flexibleWidth = 0;
			}

			public void SetActive(bool value)
			{
				text.gameObject.SetActive(value);
			}
		}

		[SerializeField]
		private CaptionElement firstText;
		[SerializeField]
		private CaptionElement secondText;
		[SerializeField]
		private CaptionElement thirdText;

		[SerializeField]
		private LayoutElement firstDelimeter;
		[SerializeField]
		private LayoutElement secondDelimeter;

		private RectTransform container;

		private CaptionElement[] captions;
		private GameObject[] delimiters;
		private float delimiterWidth;
	}
}
