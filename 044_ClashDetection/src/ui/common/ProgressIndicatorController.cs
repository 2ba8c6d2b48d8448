/*
 * Serializable view-model for a progress bar that shows an operation title, a detail line, a
 * percentage and an interruption color. Each property setter raises OnChanged only when the value
 * differs, with floats compared approximately. RefreshModel writes all four fields at once and
 * raises nothing. Repaint pushes the stored state into the elements, so nothing appears on screen
 * until it runs.
 */
using System;
using UnityEngine;
using iGUI;
using async;

namespace ui.common
{
	[Serializable]
	public sealed class ProgressIndicatorController
	{
		[SerializeField] Element background = null;
		[SerializeField] Element thumb = null;
		[SerializeField] Element operationTitleElement = null;
		[SerializeField] Element percentElement = null;
		[SerializeField] Element detailInformationElement = null;

		IconTypeEnum? _interruptionType;
		float _progress;
		string _operationTitle;
		string _detailInformation;

		public event Action OnChanged;

		public void Repaint()
		{
            // The background color comes from the interruption type; null is passed through as
            // well.
            background.backgroundColor = UIHelper.InterraptionType2color(InterruptionType);

			// The thumb is shown only above 1%, and its width is the progress clamped to 0..1. For
			// example, 0.37 gives width 0.37, while 0.005 hides the thumb.
			if (Progress > 0.01f)
			{
				thumb.enabled = true;

				var thumbWidth = Mathf.Clamp(Progress, 0f, 1f);

				if (Mathf.Approximately(thumbWidth, 0f))
					thumbWidth = 4f;

				thumb.setWidth(thumbWidth);
			}
			else
			{
				thumb.setEnabled(false);
			}

			var degress = Mathf.Clamp01(Progress);
			// CeilToInt rounds up: 0.371 shows "38 %", and 1.5 is clamped to "100 %".
			percentElement.Title = string.Format("{0} %", Mathf.CeilToInt(degress * 100f));
			operationTitleElement.Title = OperationTitle;
			detailInformationElement.Title = DetailInformation;
		}

		/// <summary>
		/// Bypasses the setters, so no OnChanged fires; call Repaint afterwards.
		/// </summary>
		public void RefreshModel(
			string operationTitle, 
			string detailInformation, 
			float progress, 
			IconTypeEnum? doesErrorHappen)
		{
			_operationTitle = operationTitle;
			_detailInformation = detailInformation;
			_progress = progress;
			_interruptionType = doesErrorHappen;
		}
		
		public IconTypeEnum? InterruptionType
		{
			get { return _interruptionType; }
			set
			{
				if (_interruptionType == value)
					return;

				_interruptionType = value;
				OnChanged?.Invoke();
			}
		}

		public float Progress
		{
			get { return _progress; }
			set
			{
				if(Mathf.Approximately(_progress, value))
					return;

				_progress = value;
				OnChanged?.Invoke();
			}
		}

		public string OperationTitle
		{
			get { return _operationTitle; }
			set
			{
				if(_operationTitle == value)
					return;

				_operationTitle = value;
				OnChanged?.Invoke();
			}
		}

		public string DetailInformation
		{
			get { return _detailInformation; }
			set
			{
				if(_detailInformation == value)
					return;

				_detailInformation = value;
				OnChanged?.Invoke();
			}
		}
	}
}
