/*
 * Shows one labelled text field of an issue and tints it by style. The shared base refresh handles
 * mode and inheritance first, then the value text and colours are set. The label colours found at
 * the first styling are kept as the normal colours, so Red styling is undone by any later non-Red
 * style.
 */
using System;
using Localization;
using UnityEngine;
using UnityEngine.Assertions;
using UnityEngine.UI;
using UnityEngine.Pool;
using aux;
using ui6;
using Object = UnityEngine.Object;

// ReSharper disable InconsistentNaming

namespace info {
	public class CommonEditableInfoView : BaseMultiModeEditableInfoView, IInfoFieldView<IssueInfoData.CommonInfo> {

		[Header("CommonEditableInfo")]
		[SerializeField] ZText headerLabel;
		[SerializeField] protected ZText valueLabel;

		/// <summary>
		/// Overwritten from the label on the first RefreshStyle call, before any code in this class
		/// reads it.
		/// </summary>
		Color baseHeaderColor = ColorsDef.gb_dis;//default value by the prefab 
		protected Color baseValueColor = ColorsDef.gb_dark_gray;//default value by the prefab

		/// <summary>
		/// Makes sure the normal colours are captured once, before any style recolours the labels.
		/// Capturing them later could save a red colour as the normal one.
		/// </summary>
		bool isInitedBaseColors = false;

		public virtual void Refresh(IssueInfoData.CommonInfo refreshData) {
			Refresh(refreshData.baseData, refreshData.mode, refreshData.isInherited);
			valueLabel.text = refreshData.text;
			RefreshStyle(refreshData.style);
		}

		void RefreshStyle(IssueInfoData.CommonInfo.Style style) {
			if (!isInitedBaseColors) {
				InitBaseColors();
			}

			// Styles other than Red and Blue leave the background white.
			var bgColor = Color.white;
			switch (style) {
				case IssueInfoData.CommonInfo.Style.Red:
					bgColor = ColorsDef.lightRedInfo;
					break;
				case IssueInfoData.CommonInfo.Style.Blue:
					bgColor = ColorsDef.lightBlueInfo;
					break;
			}

			bg.color = bgColor;
			// Only Red changes the text colours; every other style restores the captured normal
			// colours.
			headerLabel.color = style == IssueInfoData.CommonInfo.Style.Red ? UnityEngine.Color.black : baseHeaderColor;
			valueLabel.color = style == IssueInfoData.CommonInfo.Style.Red ? ColorsDef.redDeadlineText : baseValueColor;
		}

		void InitBaseColors() {
			baseHeaderColor = headerLabel.color;
			baseValueColor = valueLabel.color;
			isInitedBaseColors = true;
		}
	}
}
