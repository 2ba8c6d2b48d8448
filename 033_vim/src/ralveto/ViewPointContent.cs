/*
 * Maps the items of a ViewPointLocation to files stored under the ".view" subfolder of the content
 * storage. Every index-based accessor goes through getPart, which checks the index, so an
 * out-of-range index gives a null path, and IsEmpty returns true for it.
 */
using System.IO;

using vim;

namespace ralveto
{
  public partial class Project
  {
    public partial class ViewPointContent : Content
    {
      #region Folders

      public const string sub_folder = ".view";

      #endregion Folders

      #region Private Fields

      private ViewPointLocation location;

      #endregion Private Fields

      #region Public Properties

      public ViewPointLocation Location
      {
        get
        {
          return location;
        }
      }

      #endregion Public Properties

      #region Private Methods

      /// <summary>
      /// A valid index lies between 0 and Pathes() - 1. When location or its items are null,
      /// Pathes() is 0, so any index is logged and yields null.
      /// </summary>
      private ItemLocation getPart(int indx)
      {
        int pathes = Pathes();
        if (indx < 0 || indx >= pathes)
        {
          amazon.lib.Log.Write("ViewPointContent.getPart : indx {0} not in range [0,{1}]", indx, pathes);
          return null;
        }
        return location.items[indx];
      }

      #endregion Private Methods

      #region Public Methods

      public override int Pathes()
      {
        return location != null && location.items != null ? location.items.Count : 0;
      }

      protected override string localPath(string path, string branchFolder = null)
      {
        if (path is null)
          return null;

        // The subfolder is prefixed before the base class resolves the path; for example, file
        // name "a.png" becomes ".view/a.png" combined by Path.Combine.
        return base.localPath(System.IO.Path.Combine(sub_folder, path), branchFolder);
      }

      public override string LocalPathByIndex(int indx, string branchFolder = null)
      {
        ItemLocation item = getPart(indx);
        if (item == null) return null;

        return localPath(item.file_name, branchFolder);
      }

      public override string FullLocalPathByIndex(int indx, string branchFolder = null)
      {
        return fullLocalPath(LocalPathByIndex(indx, branchFolder));
      }

      public override bool IsLocalExistByIndex(int indx, string branchFolder = null)
      {
        return isLocalExist(FullLocalPathByIndex(indx, branchFolder));
      }

      public override Stream GetStreamByIndex(int indx, string branchFolder = null)
      {
        return getStream(FullLocalPathByIndex(indx, branchFolder));
      }

      public override string CloudPathByIndex(int indx)
      {
        // The cloud path passes an explicit empty branch folder instead of the default null.
        return LocalPathByIndex(indx, string.Empty);
      }

      public override ItemLocation GetLocation(int indx)
      {
        return getPart(indx);
      }

      /// <summary>
      /// Returns true both for an index outside the item range and for an item whose file_name is
      /// null or empty.
      /// </summary>
      public override bool IsEmpty(int indx)
      {
        ItemLocation item = GetLocation(indx);
        if (item == null)
          return true;
        return string.IsNullOrEmpty(item.file_name);
      }

      #endregion Public Methods
    }
  }
}
