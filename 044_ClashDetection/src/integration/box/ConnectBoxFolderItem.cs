/*
 * Acts as one row in the Box folder list. It passes single and double clicks from its button on as
 * its own events, and on Refresh it shows a title and turns the selected background on or off.
 */
using System;
using UnityEngine;
using ui.groups_list;
using ui6;
using amazon.lib;

namespace integration.box
{
  public class ConnectBoxFolderItem : BaseView5, IClickable, IDoubleClickable
  {
    public event Action OnClick;
    public event Action OnDoubleClick;

    /// <summary>
    /// The presenter reads this value as the row height when it is constructed.
    /// </summary>
    [SerializeField] public float height;
    [SerializeField] DoubleClickButton thisDCButton;
    [SerializeField] GameObject selectedBG;
    [SerializeField] ZText folderNameLabel;

    public void Start()
    {
      thisDCButton.onClick.AddListener(HandleClick);
      thisDCButton.onDoubleClick.AddListener(HandleDoubleClick);
    }

    public void Refresh(string title, bool isSelected)
    {
      folderNameLabel.text = title;
      selectedBG.SetActive(isSelected);
    }

    void HandleClick()
    {
      OnClick?.Invoke();
    }

    void HandleDoubleClick()
    {
      OnDoubleClick?.Invoke();
    }
  }
}
