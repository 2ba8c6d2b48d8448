/*
 * Space list filter whose candidates are the scene's spaces. A clash matches when any selected
 * space's name equals the clash's space caption.
 */
using System.Collections.Generic;
using System.Linq;

namespace ClashDetection.ResultsPanel
{
	public class SpaceCoreFilter : ClashPropCoreFilter<SceneBuilder.RoomData>
	{
		// =======================================================================================
		// IFilter methods
		// =======================================================================================

		public override IEnumerable<SceneBuilder.RoomData> GetAllDatas()
		{
			// With no scene instance the list of candidates is empty.
			if (SceneBuilder.Instance == null)
				return new List<SceneBuilder.RoomData>();
			return SceneBuilder.Instance.Spaces;
		}


		// --------------------------------------------------

		protected override bool CheckIsMatchSelection(ClashDetectionDataWrapper singleClash)
		{
			var name = singleClash.SpaceCaption;
			// Matching is by name, so spaces that share a name match together.
			return selectedDatas.Any(x => x.Name == name);
		}
	}
}
