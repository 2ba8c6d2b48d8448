/*
 * Drives one dropdown list cell for a room, captioned with the room's name. RefreshView does
 * nothing while no view is bound.
 */
using ui6;
using UnityEngine;

namespace ClashDetection
{
	/// <summary>
	///     Элемент списка - драйвер для отдельной ячейки.
	/// </summary>
	public class RoomDataPresenter : ListItemPresenter6<DropdownItemSimple, SceneBuilder.RoomData>
	{
		public RoomDataPresenter(DropdownItemSimple prefab, SceneBuilder.RoomData data, string orderInGroup)
			: base(prefab, data, orderInGroup)
		{
		}

		protected override string GetCaption()
		{
			return data.Name;
		}

		protected override void RefreshView()
		{
			if (View != null)
			{
				View.Refresh(Caption, IsSelected, IsToggled);
			}
		}
	}
}
