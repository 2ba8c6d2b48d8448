/*
 * Wraps a Box folder or item for the list and takes its name as Title; only the Folder constructor
 * sets Folder, so it stays null for item-built models.
 */
using UnityEngine;
using static amazon.lib.Box;

namespace integration.box
{
  public class ConnectBoxFolderItemModel
  {
    public string Title { get; private set; }
    public ItemShort Item { get; private set; }
    public Folder Folder { get; private set; }

    public ConnectBoxFolderItemModel(Folder folder)
    {
      Folder = folder;
      Item = folder;
      Title = folder.name;
    }

    public ConnectBoxFolderItemModel(ItemShort item)
    {
      Item = item;
      Title = item.name;
    }
  }
}
