/*
 * Room list filter whose candidates are the scene's rooms. A clash matches when any selected
 * room's name equals the clash's room caption.
 */
using System.Collections.Generic;
using System.Linq;

namespace ClashDetection.ResultsPanel
{
	public class RoomCoreFilter : ClashPropCoreFilter<SceneBuilder.RoomData>
	{
		// =======================================================================================
		// IFilter methods
		// =======================================================================================

		public override IEnumerable<SceneBuilder.RoomData> GetAllDatas()
		{
			// With no scene instance the list of candidates is empty.
			if (SceneBuilder.Instance == null)
				return new List<SceneBuilder.RoomData>();
			return SceneBuilder.Instance.Rooms;
		}


		// --------------------------------------------------

		protected override bool CheckIsMatchSelection(ClashDetectionDataWrapper singleClash)
		{
			var name = singleClash.RoomCaption;
			// Matching is by name, so rooms that share a name match together.
			return selectedDatas.Any(x => x.Name == name);
		}
	}
}
