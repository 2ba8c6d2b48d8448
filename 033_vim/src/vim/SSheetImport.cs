using System.IO;

namespace vim {
  public sealed class SSheetImport : SSheet {
    public string OwningFilename {
      get;
      set;
      } = null;

    public string RevitFilename {
      get;
      set;
      } = null;

    public SSheetImport() : base(null, 0) {
    }

    /// <summary>
    /// Null or empty names are returned as given; otherwise directory and extension are dropped, so
    /// "a/b.rvt" gives "b".
    /// </summary>
    public static string FolderName(string name) {
      return !string.IsNullOrEmpty(name) ? Path.GetFileNameWithoutExtension(name) : name;
    }
    /// <summary>
    /// Falls back to defaultName only when OwningFilename is null or empty.
    /// </summary>
    public string GetFolderName( string defaultName) {
      return string.IsNullOrEmpty(this.OwningFilename) ? defaultName : FolderName(this.OwningFilename);
    }
  }

}
