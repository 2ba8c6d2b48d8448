/*
 * A layout element whose GameObject is shown only while both its own flag and the layout's flag
 * are true. Only changes to its own flag raise OnActiveChanged, which lets a layout recompute
 * which elements fit.
 */
using System;
using UnityEngine;

namespace issueTracker
{
  public class IconLayoutElementBase : MonoBehaviour
  {
    public bool IsActive { get; private set; } = true;
    public bool IsActiveByLayout { get; private set; } = false;

    public event Action OnActiveChanged;

    public void SetIsActiveByLayout(bool value)
    {
      if (IsActiveByLayout == value) return;
      IsActiveByLayout = value;
      RefreshGameObjectActive();
    }

    public void SetIsActive(bool value)
    {
      if (IsActive == value) return;
      IsActive = value;
      RefreshGameObjectActive();
      OnActiveChanged?.Invoke();
    }

    private void RefreshGameObjectActive()
    {
      gameObject.SetActive(IsActive && IsActiveByLayout);
    }
  }
}
