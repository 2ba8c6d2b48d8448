using UnityEngine;
using markup;

/// <summary>
/// Bubit, слобода, улей. Маленькие, блокируют клики. В самом начале их нет, надо создавать драгом.
/// </summary>
public interface ICreatableByDrag
{
		/// <summary>
		/// Gives the handle used to begin the drag that creates the object.
		/// </summary>
		public HandleData GetCreationHandleData();
		public void SetPositionByDragStart(Vector2 start, float imgWidth);
}
