/*
 * Holds the popup's scene references and raises OnTick every frame, but only while its canvas is
 * enabled, so the popup's per-frame logic pauses when hidden.
 */
using System;

using UnityEngine;
using UnityEngine.UI;

using aux;
using ui6;


namespace Measurements2D
{
	public class ChooseSheetsPopupView : MonoBehaviour
	{
		public event Action OnTick;

		public Canvas Canvas;
		public InputField SearchField;
		public ScrollRect Scroll;
		public ChooseSheetsSheetElement SheetElementPrefab;

		public Text DocumentNameCaption;
		public UIDocumentPreview DocumentPreview;
		public GameObject DocumentLockedObject;

		public Button ButtonDone;
		public Button ButtonCancel;

		private void Update()
		{
			if (Canvas.enabled)
				OnTick?.Invoke();
		}
	}
}
