/*
 * A dynamic collection of DeviceView rows over DeviceDescriptor models. Each row's delete event is
 * raised again as the collection's own event, followed by a repaint request. A change to the
 * Interactable property also triggers a repaint, and the session text is set by the owner.
 */
using System;
using ui5;
using UnityEngine;
using UnityEngine.UI;

namespace login
{
  public sealed class DevicesCollectionController : BaseDynamicItemCollection5<DeviceDescriptor, DeviceView>
  {
    [Header("Top group")]
    [SerializeField] private Text sessionsCountElement = null;

    public readonly             IEventedProperty<bool> Interactable = new EventedProperty<bool>();

    protected override void Start()
    {
      base.Start();

      Interactable.OnChanged += data => FireRepaintRequest();
    }

    public void                             RepaintSessionText(string text)
    {
      sessionsCountElement.text = text;
    }

    protected override void                 InitializeItem(DeviceView item)
    {
      base.InitializeItem(item);

      // Each initialized row passes its delete to the collection's subscribers first and then
      // marks the collection for repaint.
      item.OnDeleteItem += (model) =>
                           {
                             OnDeleteItem?.Invoke(model);
                             FireRepaintRequest();
                           };
    }

    public event Action<DeviceDescriptor>   OnDeleteItem;
  }
}
