/*
 * A row view for one DeviceDescriptor. It fills name, OS, location, IP and activity labels from
 * the model, shows a placeholder for missing or "- ()" names, and raises OnDeleteItem with its
 * model when the delete element is left-clicked.
 */
using System;
using ui5;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace login
{
  public sealed class DeviceView : BaseItem5<DeviceDescriptor>
  {
    [Header("Device info")]
    [SerializeField] private Text deviceRoleElement = null;

    [Space]
    [SerializeField] private Text osElement = null;

    [Space]
    [SerializeField] private Text locationElement = null;
    [SerializeField] private Text ipElement = null;

    [Space]
    [SerializeField] private Text activityElement = null;

    [Space]
    [SerializeField] private Area5 deleteElement = null;

    public event Action<DeviceDescriptor> OnDeleteItem;

    protected override string Name => Model?.DeviceName;

    protected override void Start()
    {
      base.Start();

      // Only the left button raises the delete event. Other buttons are ignored.
      deleteElement.onPointerClickWasOccurred += data =>
                                                 {
                                                   if (data.button == PointerEventData.InputButton.Left)
                                                   {
                                                     OnDeleteItem?.Invoke(Model);
                                                   }
                                                 };
    }

    /// <summary>
    /// This overload sets the five labels directly from the caller's strings, without the
    /// AdoptTitle substitution used when painting from the model.
    /// </summary>
    public void Repaint(string role, string os, string location, string ip, string activity, bool isPasive)
    {
      deviceRoleElement.text = role;
      osElement.text = os;
      locationElement.text = location;
      ipElement.text = ip;
      activityElement.text = activity;
    }

    public override void Release()
    {
      base.Release();

      // Delete subscribers are cleared after the base release.
      OnDeleteItem = null;
    }

    protected override void Repaint(DeviceDescriptor model)
    {
      deviceRoleElement.text = AdoptTitle(model?.DeviceName);

      osElement.text       = AdoptTitle(model?.OperationSystem);
      locationElement.text = model?.Location ?? string.Empty;
      ipElement.text       = model?.IP ?? string.Empty;

      activityElement.text = model?.Activity ?? string.Empty;

      // Delete is enabled only when the model allows interaction. A null model disables it.
      deleteElement.interactable = model?.Interactable ?? false;
    }

    /// <summary>
    /// Null, empty, or a case-insensitive match for "- ()" returns UserText.Unknown. Example: "-
    /// ()" becomes Unknown, while "Windows" is returned unchanged.
    /// </summary>
    private static string AdoptTitle(string title)
    {
      return string.IsNullOrEmpty(title) || string.Compare("- ()", title, true) == 0 ? aux.UserText.Unknown : title;
    }
  }
}
