/*
 * Inspector models for markup shapes: each model raises a change event and saves shape props. The
 * arrow model holds line and arrowhead settings, the callout model extends it with text and
 * background, and the primitive model holds fill and border.
 */
using System;

namespace markup {

	public interface IInspectorModel {
		event Action OnModelWasChanged;
		void SaveShapeProps ();
	}

	public interface IArrowInspectorModel : IInspectorModel {
		bool isLine { get; }
		vim.ColorTypeEnum LineColor { get; set; }
		int LineWeight { get; set; }
		LineTypeEnum LineType { get; set; }
		ArrowheadTypeEnum StartArrowheadType { get; set; }
		ArrowheadTypeEnum EndArrowheadType { get; set; }
		int ArrowheadSize { get; set; }
		/// <summary>
		/// The Change methods take a float modifier while the matching properties are int.
		/// </summary>
		void ChangeLineWeight (float modifier);
		void ChangeArrowheadSize (float modifier);
	}

	public interface ICalloutInspectorModel : IArrowInspectorModel {
		vim.ColorTypeEnum TextColor { get; set; }
		int TextSize { get; set; }
		TextAlignmentEnum TextAlignment { get; set; }
		vim.ColorTypeEnum BackgroundColor { get; set; }
		OpacityTypeEnum BackgroundOpacity { get; set; }
		bool HasCalloutBorder { get; set; }
		void ChangeTextSize (float modifier);
	}

	public interface IPrimitiveInspectorModel : IInspectorModel {
		vim.ColorTypeEnum BackgroundColor { get; set; }
		OpacityTypeEnum BackgroundOpacity { get; set; }
		vim.ColorTypeEnum BorderColor { get; set; }
		int BorderWeight { get; set; }
		LineTypeEnum BorderLineType { get; set; }
		void ChangeBorderWeight (float modifier);
	}
}
