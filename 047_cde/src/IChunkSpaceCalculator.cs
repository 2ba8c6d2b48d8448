using UnityEngine;

public interface IChunkSpaceCalculator
{
    /// <summary>
    /// Calculate spaces in row to the right and bottom for chuck (for items in chunck) and int  = number of elements in row
    /// </summary>
    /// <returns>spaces and number of elements in row</returns>
    (int[] spaces, int numberOfElementsInRow) CalculateSpacesAndNumberOfElementsInRow(int rawWidth, int itemWidth);
}
