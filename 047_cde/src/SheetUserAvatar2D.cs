/*
 * Shows a user marker on a sheet by pinning a RectTransform to a normalized sheet point, then
 * turning and scaling a sector child to show a direction.
 */
using UnityEngine;

public sealed class SheetUserAvatar2D: MonoBehaviour
{
    [SerializeField] private RectTransform root, sector;
    [SerializeField] private float minSectorScale;

    public bool IsVisible{ set{ root.gameObject.SetActive(value); } }
    public Vector2 SheetPos{ get{ return root.anchorMax; } }

    public void SetPosition(in Vector2 sheetPos)
    {
        // Both anchors are set to the same point, so the marker sits exactly there, and SheetPos
        // can read it back from anchorMax.
        root.anchorMin = root.anchorMax = sheetPos;
    }
    public void SetDirection(ref Vector2 sheetDirection)
    {
        sector.up = sheetDirection;
        // Mathf.Lerp clamps its t value, so lengths of 1 or more give full scale. For a length of
        // 0.25, the square root is 0.5, which gives a scale halfway between minSectorScale and 1.
        sector.localScale = Mathf.Lerp(minSectorScale, 1f, Mathf.Sqrt(sheetDirection.magnitude)) * Vector3.one;
    }
}
