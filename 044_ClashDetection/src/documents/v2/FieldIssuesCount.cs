/*
 * An issue counter cell that hides its badge when the count is zero or negative. It colours the
 * stroke and fill from one of two serialized schemes, chosen by whether there are notifications,
 * and shows the count as text.
 */
using System;
using ui6.tableView;
using ui7.styles;
using UnityEngine;
using UnityEngine.UI;

namespace documents.v2 {
	public class FieldIssuesCount : TableViewRowFieldBaseMono {
		[SerializeField]
		private GameObject viewContainer;
		[SerializeField]
		private Image stroke;
		[SerializeField]
		private Image fill;
		[SerializeField]
		private UnityEngine.UI.Text countCaption;
		[Space]
		[SerializeField]
		private ColorScheme noNotifScheme;
		[SerializeField]
		private ColorScheme hasNotifScheme;

		public void Refresh(bool hasNotifications, int count) {
			viewContainer.SetActive(count > 0);
			ColorScheme scheme = hasNotifications ? hasNotifScheme : noNotifScheme;
			ApplyScheme(in scheme);
			countCaption.text = count.ToString();
		}

		/// <summary>
		/// Each colour goes through SemanticHelper.GetColorWithFallback, so a scheme stores
		/// semantic links rather than raw colours.
		/// </summary>
		private void ApplyScheme(in ColorScheme scheme) {
			stroke.color = SemanticHelper.GetColorWithFallback(scheme.StrokeColor);
			fill.color = SemanticHelper.GetColorWithFallback(scheme.FillColor);
		}

		[Serializable]
		private struct ColorScheme {
			public SemanticLink StrokeColor;
			public SemanticLink FillColor;
		}
	}
}
