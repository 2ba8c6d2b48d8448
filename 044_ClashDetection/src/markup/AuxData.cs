/*
 * Holds the image size and width in points plus the prefabs the iGUI markup layer needs, and
 * spawns snap markers, selection lines and handles as children of one markups container. The
 * container's transform is captured once in the constructor, so every spawned element shares that
 * parent. Ruler snaps are refused with an exception.
 */
using iGUI;
using UnityEngine;

namespace markup
{
	public class AuxData : IUIData
	{
		public MarkupLayerType? layerType { get; set; }
		/// <summary>
		/// initialImgSize and initialWidthPoints read the public fields live, so they change
		/// whenever imgSize or widthPoints is reassigned.
		/// </summary>
		public Vector2 initialImgSize => imgSize;
		public float initialWidthPoints => widthPoints;
		public Vector2 imgSize = Vector2.one;
		public float widthPoints = 1000f;
		private iGUIPanel linePrefab;
		private iGUIPanel snapPrefab;
		private MarkupHandle handlePrefab;
		private Transform markupsContainer;

		public AuxData(iGUIContainer markupsContainer, iGUIPanel linePrefab, MarkupHandle handlePrefab, iGUIPanel snapPrefab)
		{
			this.markupsContainer = markupsContainer.gameObject.transform;
			this.linePrefab = linePrefab;
			this.handlePrefab = handlePrefab;
			this.snapPrefab = snapPrefab;
		}

		public ISnap SpawnSnap()
		{
			return new MarkupSnap(snapPrefab.Spawn(markupsContainer));
		}

		public ISelectionLine SpawnLine()
		{
			return new MarkupSelectionLine(linePrefab.Spawn(markupsContainer));
		}

		public ISelectionHandle SpawnHandle()
		{
			return handlePrefab.Spawn(markupsContainer);
		}

		/// <summary>
		/// The iGUI layer holds no ruler: sheets are measured on the UI5 layer (MarkupUIData5).
		/// </summary>
		public SnappingSheetHandle5 SpawnRulerSnap()
		{
			throw new System.NotSupportedException("the iGUI markup layer has no ruler snap");
		}
	}
}
