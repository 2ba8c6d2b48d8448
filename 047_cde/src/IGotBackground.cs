/*
 * Lets a caller set a background Color.
 */
using UnityEngine;

public interface IGotBackground
{
    public void SetBackground(Color color);
}
